/*
 * Edits a TestProject in a modal dialog: the constructor copies the project's name, log-watch
 * settings, monitor, window size and RAM thresholds into the controls, and Save_Click writes them
 * back after checking the name and, if it changed, renaming it in the ProjectStore. Browse and
 * Clear change only the controls, so the project is modified only by Save. Monitor and size
 * choices are private records, so each selected item carries its device name or its width and
 * height along with the label. Save ends by setting DialogResult to true, which closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using GuiTestStudio.Models;
using GuiTestStudio.Native;
using GuiTestStudio.Services;

namespace GuiTestStudio.Views;

/// <summary>
/// Projekteigenschaften: Name, Protokollüberwachung, Zielmonitor, Fenstergröße und RAM-Schwellen des Testobjekts.
/// </summary>
public partial class ProjectPropertiesWindow : Window
{
    private readonly TestProject _project;
    private readonly ProjectStore _store;

    public ProjectPropertiesWindow(TestProject project, ProjectStore store)
    {
        InitializeComponent();
        _project = project;
        _store = store;

        NameBox.Text = project.Name;
        DirectoryBox.Text = project.LogDirectory;
        // An empty or whitespace pattern shows the default *.log;*.txt, the same default that
        // ClearLog_Click and Save_Click use.
        PatternBox.Text = string.IsNullOrWhiteSpace(project.LogFilePattern) ? "*.log;*.txt" : project.LogFilePattern;
        RecursiveBox.IsChecked = project.LogRecursive;
        KeywordsBox.Text = project.LogCustomKeywords;

        var monitors = WindowTracker.GetMonitors()
            .Select((m, i) => new MonitorItem(
                $"Monitor {i + 1} — {m.Bounds.Width}×{m.Bounds.Height}{(m.IsPrimary ? " (primär)" : "")}",
                m.DeviceName))
            .ToList();
        MonitorBox.ItemsSource = monitors;
        // If no monitor has the stored device name, the first monitor is selected instead. If the
        // list is empty, the selection stays null and Save keeps the old device name.
        MonitorBox.SelectedItem = monitors.FirstOrDefault(m => m.DeviceName == project.MonitorDeviceName)
                                  ?? monitors.FirstOrDefault();

        // Entry 0 is the fullscreen choice and carries width and height 0; the fixed resolutions
        // follow it.
        var sizes = new List<SizeItem> { new("Vollbild (Monitor ausfüllen)", true, 0, 0) };
        sizes.AddRange(StandardResolutions.Select(r => new SizeItem($"{r.Width} × {r.Height}", false, r.Width, r.Height)));
        SizeBox.ItemsSource = sizes;
        // A stored size that is not in the list, e.g. 1440×900, falls back to the fullscreen
        // entry.
        SizeBox.SelectedItem = project.Fullscreen
            ? sizes[0]
            : sizes.FirstOrDefault(s => !s.Fullscreen && s.Width == project.WindowWidth && s.Height == project.WindowHeight)
              ?? sizes[0];

        // A threshold of 0 or less shows as an empty box, and ParseThreshold turns an empty box
        // back into 0, so 0 survives an unchanged save.
        RamX86Box.Text = project.RamThresholdX86Mb > 0
            ? project.RamThresholdX86Mb.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "";
        RamX64Box.Text = project.RamThresholdX64Mb > 0
            ? project.RamThresholdX64Mb.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the typed directory only if that directory exists.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Protokollverzeichnis der überwachten Anwendung wählen",
            InitialDirectory = Directory.Exists(DirectoryBox.Text) ? DirectoryBox.Text : string.Empty,
        };
        if (dialog.ShowDialog(this) == true)
            DirectoryBox.Text = dialog.FolderName;
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        // Löschen setzt das Protokoll-Verzeichnis nur zurück — die Testdateien selbst bleiben unberührt.
        // "Leer" = nichts überwachen.
        DirectoryBox.Text = string.Empty;
        // Matches the default the constructor shows for an empty pattern, with recursion switched
        // on.
        PatternBox.Text = "*.log;*.txt";
        RecursiveBox.IsChecked = true;
        KeywordsBox.Text = string.Empty;
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a sign but no group separators. " -5
    /// " clamps to 0, "512" gives 512, and "1,024", empty text or a value beyond int range give 0.
    /// </summary>
    private static int ParseThreshold(string text)
        => int.TryParse(
               text.Trim(),
               System.Globalization.NumberStyles.Integer,
               System.Globalization.CultureInfo.InvariantCulture,
               out var n)
            ? Math.Max(0, n)
            : 0;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var newName = NameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(newName))
        {
            MessageBox.Show(this, "Bitte einen Projektnamen angeben.", "GUI Test Studio",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The comparison is ordinal, so a change only in letter case still counts as a rename.
        if (!string.Equals(newName, _project.Name, StringComparison.Ordinal))
        {
            // Ignores case and skips the project's own current name. Renaming "Demo" to "demo"
            // passes, while renaming it to an existing "other" in any casing is refused.
            if (_store.ListProjects().Any(p => !string.Equals(p, _project.Name, StringComparison.OrdinalIgnoreCase)
                                               && string.Equals(p, newName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, $"Ein Projekt namens „{newName}“ existiert bereits.", "GUI Test Studio",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Dateien bzw. Anlage unter neuem Namen vor Übernahme in das Modell, damit Speichern danach konsistent speichert
            _store.RenameProject(_project.Name, newName);
            _project.Name = newName;
        }

        if (MonitorBox.SelectedItem is MonitorItem mon)
            _project.MonitorDeviceName = mon.DeviceName;
        if (SizeBox.SelectedItem is SizeItem size)
        {
            // Choosing the fullscreen entry also stores width and height 0.
            _project.Fullscreen = size.Fullscreen;
            _project.WindowWidth = size.Width;
            _project.WindowHeight = size.Height;
        }

        _project.LogDirectory = DirectoryBox.Text.Trim();
        _project.LogFilePattern = string.IsNullOrWhiteSpace(PatternBox.Text) ? "*.log;*.txt" : PatternBox.Text.Trim();
        // IsChecked is a nullable bool, and only a definite true counts as recursive.
        _project.LogRecursive = RecursiveBox.IsChecked == true;
        _project.LogCustomKeywords = KeywordsBox.Text.Trim();
        _project.RamThresholdX86Mb = ParseThreshold(RamX86Box.Text);
        _project.RamThresholdX64Mb = ParseThreshold(RamX64Box.Text);

        // Closes the modal window and makes ShowDialog return true. The early returns above leave
        // the window open for correction.
        DialogResult = true;
    }

    private sealed record MonitorItem(string Label, string DeviceName);
    private sealed record SizeItem(string Label, bool Fullscreen, int Width, int Height);

    /// <summary>
    /// Offered below the fullscreen entry in this order.
    /// </summary>
    private static readonly (int Width, int Height)[] StandardResolutions =
    {
        (1920, 1080), (1600, 900), (1366, 768), (1280, 720), (1024, 768),
    };
}
