/*
 * Creates the main view model and assigns its UI callbacks to this window: prompts, notifications,
 * region selection, window show, hide and minimize, the recording bar, dialogs, the native window
 * handle and the save path picker. The view model then drives all of this UI through those
 * delegates. The recording bar and help window are held in fields so the bar can be measured or
 * closed later, and so that at most one help window is open at a time. Closing the main window
 * closes any open recording bar and then calls the view model's Shutdown.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Interop;
using GuiTestStudio.ViewModels;
using Microsoft.Win32;

namespace GuiTestStudio.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private RecordingBarWindow? _recordingBar;
    private HelpWindow? _helpWindow;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;

        _vm.PromptText = (title, preset) => InputDialog.Show(this, title, preset);
        _vm.SelectRegion = target => RegionSelectorWindow.SelectRegion(target);

        _vm.Notify = (text, isError) =>
            MessageBox.Show(this, text, "GUI Test Studio", MessageBoxButton.OK,
                isError ? MessageBoxImage.Warning : MessageBoxImage.Information);

        // Notify is assigned above this point, so the trial notice can appear during construction;
        // passing true selects the warning icon.
        if (_vm.IsTrialRestricted)
        {
            _vm.Notify(
                "Der 14-tägige Testzeitraum ist abgelaufen. GUI Test Studio läuft im " +
                "eingeschränkten Modus weiter (Projekte ansehen/bearbeiten, Berichte, Einstellungen) – " +
                "Aufnahme und Wiedergabe sind gesperrt, bis eine Lizenz erworben wurde.",
                true);
        }

        _vm.HideMainWindow = () => Hide();
        // Sets the state back to Normal so a minimized window is restored as well as shown, then
        // brings it to the front.
        _vm.ShowMainWindow = () => { Show(); WindowState = WindowState.Normal; Activate(); };
        _vm.MinimizeMainWindow = () => WindowState = WindowState.Minimized;

        _vm.ShowRecordingBar = ShowRecordingBar;
        _vm.HideRecordingBar = () => { _recordingBar?.Close(); _recordingBar = null; };
        // Returns an empty rectangle when no recording bar is open.
        _vm.RecordingBarRect = () => _recordingBar?.GetScreenRect() ?? System.Drawing.Rectangle.Empty;

        _vm.OpenSettingsDialog = () => new SettingsWindow(_vm.Store) { Owner = this }.ShowDialog();
        _vm.OpenHelpDialog = ShowHelp;

        _vm.GetOwnWindowHandle = ()
            => new WindowInteropHelper(this).Handle;

        _vm.OpenProjectPropertiesDialog = () =>
        {
            if (_vm.CurrentProject == null) return;
            // Saves and reloads the project list only when the properties dialog returns true, and
            // reselects the project by its current name.
            if (new ProjectPropertiesWindow(_vm.CurrentProject, _vm.Store) { Owner = this }.ShowDialog() == true)
            {
                _vm.SaveCommand.Execute(null);
                _vm.RefreshProjectsKeepingSelection(_vm.CurrentProject.Name);
            }
        };

        _vm.ChooseSavePath = (title, defaultFileName) =>
        {
            var dlg = new SaveFileDialog
            {
                Title = title,
                FileName = defaultFileName,
                Filter = "Log-Dateien (*.log)|*.log|Alle Dateien (*.*)|*.*",
            };
            return dlg.ShowDialog(this) == true ? dlg.FileName : null;
        };

        Closing += (_, _) => { _recordingBar?.Close(); _vm.Shutdown(); };

        _vm.Diagnostics.CollectionChanged += (_, e) =>
        {
            // On every addition the list scrolls to its first item; the count check keeps Items[0]
            // from being read on an empty list.
            if (e.Action == NotifyCollectionChangedAction.Add && DiagnosticsListBox.Items.Count > 0)
                DiagnosticsListBox.ScrollIntoView(DiagnosticsListBox.Items[0]);
        };
    }

    private void ShowRecordingBar()
    {
        _recordingBar = new RecordingBarWindow { DataContext = _vm };
        _recordingBar.Show();
    }

    private void ShowHelp()
    {
        if (_helpWindow != null)
        {
            _helpWindow.Activate();
            return;
        }

        _helpWindow = new HelpWindow { Owner = this };
        // Clearing the field on close makes the next ShowHelp create a new window instead of
        // activating a closed one.
        _helpWindow.Closed += (_, _) => _helpWindow = null;
        _helpWindow.Show();
    }
}
