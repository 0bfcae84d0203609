/*
 * Backs the main window of a GUI test tool. It lists projects, test cases, steps and the open
 * top-level windows, and it records and replays steps against the chosen target window. It also
 * shows live process metrics and diagnostics for that window's process. Choosing a project, test
 * case or window runs a chain of property setters: LoadProject, RebuildSteps and the metrics,
 * diagnostics and overlay restarts. Recording and playback set IsRecording or IsPlaying, and
 * IsIdle gates most commands. Callbacks from recorder, player and monitor threads are passed back
 * to the UI thread through RunOnUi before they touch any bound collection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using GuiTestStudio.Models;
using GuiTestStudio.Native;
using GuiTestStudio.Services;
using GuiTestStudio.Views;

namespace GuiTestStudio.ViewModels;

/// <summary>
/// ViewModel für die Autonome GUI-Testumgebung:
/// - RAM-Anzeige im Zielfenster-Bereich, farblich vom Schwellenwert abhängig.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Single store shared with the AI service, the player and every StepViewModel. It is created
    /// in the constructor before them, because both services take it as a constructor argument.
    /// </summary>
    private readonly ProjectStore _store;
    private readonly AiService _ai;
    private readonly Player _player;
    /// <summary>
    /// Source of the remaining trial days and the restricted flag. StartRecording and PlayAsync
    /// check that flag before doing any work.
    /// </summary>
    private readonly TrialService _trial = new();
    /// <summary>
    /// Holds a recorder only between StartRecording and StopRecording. Elsewhere it is null, and
    /// the checkpoint and AI methods use that to tell whether Suspend/Resume and AddStep apply.
    /// </summary>
    private Recorder? _recorder;
    /// <summary>
    /// Exists only while a playback runs. StopCommand and the Escape hook cancel it, and the
    /// finally block in PlayAsync disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _playCts;
    /// <summary>
    /// Global keyboard hook, installed only for the length of a playback so that Escape can cancel
    /// it.
    /// </summary>
    private InputHook? _escapeHook;

    // --- Projekt- und Testfall-Auswahl ---------------------------------------
    public ObservableCollection<string> Projects { get; } = new();
    /// <summary>
    /// The editor's Steps list holds one StepViewModel per TestStep of the selected test case, in
    /// the same order. MoveStep, DeleteStep and InsertStep change both lists at the same index to
    /// keep them aligned.
    /// </summary>
    public ObservableCollection<TestCase> TestCases { get; } = new();
    public ObservableCollection<StepViewModel> Steps { get; } = new();
    public ObservableCollection<TargetWindow> Windows { get; } = new();
    public ObservableCollection<StepResult> RunLog { get; } = new();
    public ObservableCollection<DiagnosticEntry> Diagnostics { get; } = new();

    /// <summary>
    /// Exposed so the views can reach the same store instance, for example for settings and project
    /// dialogs.
    /// </summary>
    public ProjectStore Store => _store;

    /// <summary>14-Tage-Testzeitraum (ohne Lizenzcode) – noch verfügbare Tage,
    /// 0 ab Ablauf (dann eingeschränkter Modus: keine Aufnahme/Wiedergabe).</summary>
    public int TrialDaysRemaining => _trial.DaysRemaining;

    /// <summary>True, wenn Aufnahme/Wiedergabe wegen abgelaufenem Testzeitraum
    /// gesperrt sind.</summary>
    public bool IsTrialRestricted => _trial.IsRestricted;

    // --- Exception-Tab (DotNetException-Einträge) ----------------------------
    private ICollectionView? _exceptionEntriesView;
    /// <summary>
    /// Created lazily on first access and then reused. It is a filtered view over Diagnostics that
    /// shows only .NET exception entries, so it updates as AddDiagnostic inserts or trims entries.
    /// </summary>
    public ICollectionView ExceptionEntries =>
        _exceptionEntriesView ??= new ListCollectionView(Diagnostics)
        {
            Filter = o => o is DiagnosticEntry e && e.Source == DiagnosticEntrySource.DotNetException,
        };

    /// <summary>
    /// Counts exception entries as they are added. Trimming old entries in AddDiagnostic does not
    /// lower it; only ClearDiagnostics and StartRecording reset it to 0.
    /// </summary>
    private int _exceptionCount;
    /// <summary>Anzahl der .NET-Ausnahmen der laufenden Aufnahme.</summary>
    public int ExceptionCount { get => _exceptionCount; private set => Set(ref _exceptionCount, value); }

    private string? _selectedProjectName;
    public string? SelectedProjectName
    {
        get => _selectedProjectName;
        // LoadProject runs only when Set reports a changed value, so choosing the same name again
        // does not reload the project.
        set { if (Set(ref _selectedProjectName, value)) LoadProject(value); }
    }

    private TestProject? _currentProject;
    public TestProject? CurrentProject { get => _currentProject; private set => Set(ref _currentProject, value); }

    private TestCase? _selectedTestCase;
    public TestCase? SelectedTestCase
    {
        get => _selectedTestCase;
        // Changing the test case rebuilds the editor step list from the new case's steps.
        set { if (Set(ref _selectedTestCase, value)) RebuildSteps(); }
    }

    private StepViewModel? _selectedStep;
    public StepViewModel? SelectedStep { get => _selectedStep; set => Set(ref _selectedStep, value); }

    private TargetWindow? _selectedWindow;
    public TargetWindow? SelectedWindow
    {
        get => _selectedWindow;
        set
        {
            // The same three restarts run again at the end of LoadProject, for the case where the
            // window stays the same.
            if (Set(ref _selectedWindow, value))
            {
                RestartMetricsSampling();
                RestartDiagnostics();
                RestartMetricsOverlay();
            }
        }
    }

    // --- RAM-Anzeige ----------------------------------------------------------
    private string _targetMetricsPrefix = "";
    /// <summary>
    /// The metrics line is split into prefix, RAM text and suffix, so that only the RAM part can be
    /// coloured by TargetRamOverThreshold.
    /// </summary>
    public string TargetMetricsPrefix { get => _targetMetricsPrefix; set => Set(ref _targetMetricsPrefix, value); }

    private string _targetRamText = "";
    public string TargetRamText { get => _targetRamText; set => Set(ref _targetRamText, value); }

    private bool _targetRamOverThreshold;
    /// <summary>True, wenn der RAM-Wert über dem plattformspezifischen
    /// Schwellenwert des Testfalls liegt (Anzeige-Label wird farblich abgesetzt).</summary>
    public bool TargetRamOverThreshold { get => _targetRamOverThreshold; set => Set(ref _targetRamOverThreshold, value); }

    private string _targetMetricsSuffix = "";
    public string TargetMetricsSuffix { get => _targetMetricsSuffix; set => Set(ref _targetMetricsSuffix, value); }

    private bool _hasTargetMetrics;
    public bool HasTargetMetrics { get => _hasTargetMetrics; set => Set(ref _hasTargetMetrics, value); }

    // Verlauf der letzten Metrik-Stichproben
    private const int MaxMetricsHistorySamples = 120;
    /// <summary>
    /// Newest sample last. UpdateTargetMetrics removes from the front once more than 120 samples
    /// exist, which at the one-second timer covers about the last two minutes.
    /// </summary>
    public ObservableCollection<ProcessMetricSample> MetricsHistory { get; } = new();

    private bool _enableDebuggerAttach;
    public bool EnableDebuggerAttach
    {
        get => _enableDebuggerAttach;
        // Toggling the debugger option rebuilds the diagnostics monitor, because the option is
        // passed only to its constructor.
        set { if (Set(ref _enableDebuggerAttach, value)) RestartDiagnostics(); }
    }

    private bool _enableMetricsOverlay;
    public bool EnableMetricsOverlay
    {
        get => _enableMetricsOverlay;
        // Toggling the overlay closes any existing overlay window and opens a new one only if the
        // option is on.
        set { if (Set(ref _enableMetricsOverlay, value)) RestartMetricsOverlay(); }
    }

    // --- Status ---------------------------------------------------------------
    private bool _isRecording;
    public bool IsRecording
    {
        get => _isRecording;
        // IsIdle is computed from both flags, so each flag's setter also raises the change
        // notification for IsIdle.
        private set { Set(ref _isRecording, value); OnPropertyChanged(nameof(IsIdle)); }
    }

    private bool _isPlaying;
    public bool IsPlaying
    {
        get => _isPlaying;
        private set { Set(ref _isPlaying, value); OnPropertyChanged(nameof(IsIdle)); }
    }

    /// <summary>
    /// True only when neither a recording nor a playback is running. Most commands use it in their
    /// CanExecute.
    /// </summary>
    public bool IsIdle => !IsRecording && !IsPlaying;

    private string _statusText = "Bereit.";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    private double _progressValue;
    public double ProgressValue { get => _progressValue; set => Set(ref _progressValue, value); }

    private string _recordingInfo = "";
    public string RecordingInfo { get => _recordingInfo; set => Set(ref _recordingInfo, value); }

    /// <summary>
    /// Reads and writes straight through to the store settings and saves them on every change, so
    /// the value persists without a separate save command.
    /// </summary>
    public bool StopOnError
    {
        get => _store.Settings.StopOnError;
        set { _store.Settings.StopOnError = value; _store.SaveSettings(); OnPropertyChanged(); }
    }

    // --- Befehle --------------------------------------------------------------
    public RelayCommand NewProjectCommand => new(NewProject, () => IsIdle);
    public RelayCommand DeleteProjectCommand => new(DeleteProject, () => IsIdle && CurrentProject != null);
    public RelayCommand CloseProjectCommand => new(() => SelectedProjectName = null, () => IsIdle && CurrentProject != null);
    public RelayCommand RefreshWindowsCommand => new(RefreshWindows);
    public RelayCommand NewTestCaseCommand => new(NewTestCase, () => IsIdle && CurrentProject != null);
    public RelayCommand RenameTestCaseCommand => new(RenameTestCase, () => IsIdle && SelectedTestCase != null);
    public RelayCommand DeleteTestCaseCommand => new(DeleteTestCase, () => IsIdle && SelectedTestCase != null);
    public RelayCommand RecordCommand => new(StartRecording, () => IsIdle && SelectedTestCase != null && SelectedWindow != null);
    public RelayCommand StopRecordingCommand => new(StopRecording, () => IsRecording);
    /// <summary>
    /// The returned task is discarded. PlayAsync reports its own errors through Notify and
    /// StatusText.
    /// </summary>
    public RelayCommand PlayCommand => new(() => _ = PlayAsync(0),
        () => IsIdle && SelectedTestCase?.Steps.Count > 0 && SelectedWindow != null);
    public RelayCommand PlayFromHereCommand => new(() => _ = PlayAsync(SelectedIndex()),
        () => IsIdle && SelectedStep != null && SelectedWindow != null);
    /// <summary>
    /// Cancelling only signals the token passed to the player. PlayAsync's finally block handles
    /// the cleanup.
    /// </summary>
    public RelayCommand StopCommand => new(() => _playCts?.Cancel(), () => IsPlaying);
    public RelayCommand StepUpCommand => new(() => MoveStep(-1), () => IsIdle && SelectedStep != null);
    public RelayCommand StepDownCommand => new(() => MoveStep(1), () => IsIdle && SelectedStep != null);
    public RelayCommand StepDeleteCommand => new(DeleteStep, () => IsIdle && SelectedStep != null);
    public RelayCommand AddWaitStepCommand => new(AddWaitStep, () => IsIdle && SelectedTestCase != null);
    /// <summary>
    /// Unlike most commands, checkpoint and AI-check insertion are not gated by IsIdle, so they
    /// also work during a recording. There the step goes to the recorder instead of the editor.
    /// </summary>
    public RelayCommand AddCheckpointCommand => new(() => AddCheckpointInteractive(), () => SelectedTestCase != null && SelectedWindow != null);
    public RelayCommand AddAiCheckCommand => new(() => AddAiCheckInteractive(), () => SelectedTestCase != null && SelectedWindow != null);
    public RelayCommand SaveCommand => new(SaveCurrentProject, () => IsIdle && CurrentProject != null);
    public RelayCommand OpenReportCommand => new(OpenNewestReport, () => CurrentProject != null);
    public RelayCommand OpenSettingsCommand => new(() => OpenSettingsDialog?.Invoke(), () => IsIdle);
    public RelayCommand ProjectPropertiesCommand => new(() => OpenProjectPropertiesDialog?.Invoke(), () => IsIdle && CurrentProject != null);
    public RelayCommand OpenHelpCommand => new(() => OpenHelpDialog?.Invoke());
    public RelayCommand CheckpointHotkeyCommand => new(() => AddCheckpointInteractive(), () => IsRecording);
    public RelayCommand AiHotkeyCommand => new(() => AddAiCheckInteractive(), () => IsRecording);
    public RelayCommand SaveDiagnosticsCommand => new(SaveDiagnostics, () => Diagnostics.Count > 0);
    public RelayCommand ClearDiagnosticsCommand => new(ClearDiagnostics, () => Diagnostics.Count > 0);

    // --- Diagnoseprotokoll ----------------------------------------------------
    private const int MaxDiagnosticEntries = 500;
    /// <summary>
    /// Inserts at index 0 so the newest entry is shown first. Once there are more than 500 entries,
    /// the oldest are removed from the end. Example: adding entry 501 removes the last one and
    /// leaves 500.
    /// </summary>
    private void AddDiagnostic(DiagnosticEntry entry)
    {
        if (entry.Source == DiagnosticEntrySource.DotNetException)
            ExceptionCount++;
        Diagnostics.Insert(0, entry);
        while (Diagnostics.Count > MaxDiagnosticEntries)
            Diagnostics.RemoveAt(Diagnostics.Count - 1);
    }

    // --- Callbacks für Dialoge (vom MainWindow gesetzt) -----------------------
    public Func<string, string, string?>? PromptText;
    /// <summary>
    /// All of these delegates are set by the view. A null delegate means the call is skipped
    /// through the null-conditional invoke. If PromptText is null the prompt yields null, so
    /// NewProject, NewTestCase, RenameTestCase and AddAiCheckInteractive return early. If
    /// SelectRegion is null, AddCheckpointInteractive returns early.
    /// </summary>
    public Func<nint, Rectangle?>? SelectRegion;
    public Action<string, bool>? Notify; // (message, isError)
    public Action? HideMainWindow;
    public Action? ShowMainWindow;
    public Action? MinimizeMainWindow;
    public Action? ShowRecordingBar;
    public Action? HideRecordingBar;
    public Func<Rectangle>? RecordingBarRect;
    public Action? OpenSettingsDialog;
    public Action? OpenProjectPropertiesDialog;
    public Action? OpenHelpDialog;
    /// <summary>Liefert das HWND des eigenen Fensters.</summary>
    public Func<nint>? GetOwnWindowHandle;
    /// <summary>Datei-Speicher-Dialog für den Diagnose-Log-Export.</summary>
    public Func<string, string, string?>? ChooseSavePath;

    /// <summary>
    /// Wires the player events and the metrics timer, then fills the project and window lists.
    /// RefreshWindows may already select a window here, which starts the restarts on an empty
    /// project.
    /// </summary>
    public MainViewModel()
    {
        _store = new ProjectStore();
        _ai = new AiService(_store);
        _player = new Player(_store, _ai);
        // Fortschritts-Callbacks kommen vom Wiedergabe-Thread → auf UI-Thread marshallen
        _player.StepCompleted += (_, r) => RunOnUi(() => { AddRunLog(r); UpdateStepResultColor(r); });
        // The percentage is the finished index over the total, for example index 3 of 12 gives 25.
        // Storing the step id here is what lets UpdateStepResultColor find the editor row when the
        // matching StepCompleted arrives.
        _player.Progress += (_, p) => RunOnUi(() =>
        {
            ProgressValue = p.total == 0 ? 0 : 100.0 * p.index / p.total;
            StatusText = $"Schritt {p.index}/{p.total}: {p.step.Name}";
            _currentRunStepId = p.step.Id;
            SetActiveStep(p.step.Id);
        });

        // A dispatcher timer ticks on the UI thread, so UpdateTargetMetrics can write bound
        // properties and MetricsHistory directly.
        _metricsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _metricsTimer.Tick += (_, _) => UpdateTargetMetrics();

        RefreshProjects();
        RefreshWindows();
    }

    private readonly DispatcherTimer _metricsTimer;
    private ProcessMetricsSampler? _metricsSampler;
    private DiagnosticsMonitor? _diagnosticsMonitor;
    private MetricsOverlayWindow? _metricsOverlay;

    // Schritt-Zuordnung für die Ergebnis-Hinterlegung im Editor
    private Guid? _currentRunStepId;
    /// <summary>
    /// Step types that get a green or red result mark in the editor. Steps of any other type keep
    /// their neutral look.
    /// </summary>
    private static readonly HashSet<StepType> RealStepTypes = new()
    {
        StepType.MouseClick, StepType.MouseDoubleClick, StepType.MouseRightClick, StepType.MouseDrag,
        StepType.MouseScroll, StepType.TypeText, StepType.KeyPress, StepType.Wait, StepType.WaitForImage,
        StepType.AssertImage, StepType.AiAssert,
    };

    // --- Projektverwaltung ----------------------------------------------------
    private void RefreshProjects()
    {
        // Rebuilds the name list from the store. It does not change SelectedProjectName.
        Projects.Clear();
        foreach (var n in _store.ListProjects())
            Projects.Add(n);
    }

    /// <summary>
    /// Re-reads the top-level windows and picks the selection in this order: the previously
    /// selected handle if it still exists, then the first window whose process name matches the
    /// project's ProcessName ignoring case, then the first window. With an empty list it is null.
    /// Assigning SelectedWindow restarts metrics, diagnostics and overlay only if the window
    /// actually changed.
    /// </summary>
    public void RefreshWindows()
    {
        var previous = SelectedWindow?.Handle;
        Windows.Clear();
        foreach (var w in WindowTracker.GetTopLevelWindows())
            Windows.Add(w);
        var keep = Windows.FirstOrDefault(w => w.Handle == previous)
                   ?? (CurrentProject != null
                       ? Windows.FirstOrDefault(w => w.ProcessName.Equals(CurrentProject.ProcessName, StringComparison.OrdinalIgnoreCase))
                       : null)
                   ?? Windows.FirstOrDefault();
        SelectedWindow = keep;
    }

    /// <summary>
    /// Always resets the display and history first, so that a missing project, window or process
    /// leaves empty metrics instead of values from the old target.
    /// </summary>
    private void RestartMetricsSampling()
    {
        _metricsTimer.Stop();
        _metricsSampler = null;
        HasTargetMetrics = false;
        TargetRamText = TargetMetricsSuffix = TargetMetricsPrefix = "";
        TargetRamOverThreshold = false;
        MetricsHistory.Clear();

        // A pid of 0 or less means the window's process could not be found, so sampling stays off.
        if (CurrentProject is null || SelectedWindow is null)
            return;
        int pid = WindowTracker.GetProcessId(SelectedWindow.Handle);
        if (pid <= 0)
            return;

        // Takes one sample at once, so the line is filled without waiting for the first one-second
        // tick.
        _metricsSampler = new ProcessMetricsSampler(pid);
        UpdateTargetMetrics();
        _metricsTimer.Start();
    }

    /// <summary>
    /// Called right after a restart and then on every timer tick. A null sample, because there is
    /// no sampler or Sample returned null, clears the whole display, just like
    /// RestartMetricsSampling.
    /// </summary>
    private void UpdateTargetMetrics()
    {
        var sample = _metricsSampler?.Sample();
        if (sample is null)
        {
            HasTargetMetrics = false;
            TargetRamText = TargetMetricsSuffix = TargetMetricsPrefix = "";
            TargetRamOverThreshold = false;
            MetricsHistory.Clear();
            return;
        }

        HasTargetMetrics = true;
        TargetMetricsPrefix = $"  Laufzeit {ProcessMetricsSampler.FormatUptime(sample.Uptime)} · CPU {sample.CpuPercent:0.0} % ·";
        // Working-set bytes are converted to MiB. Example: 2,200,000,000 bytes / 1024 / 1024 ≈
        // 2098 MB.
        double ramMb = sample.WorkingSetBytes / 1024.0 / 1024.0;
        TargetRamText = $"RAM {ramMb:0} MB";
        // The project holds separate thresholds for 32- and 64-bit targets. A threshold of 0, or
        // no project, turns the highlight off. Example: a 64-bit process at 2098 MB with
        // RamThresholdX64Mb 2048 gives TargetRamOverThreshold true.
        int threshold = sample.Is32BitProcess ? CurrentProject?.RamThresholdX86Mb ?? 0 : CurrentProject?.RamThresholdX64Mb ?? 0;
        TargetRamOverThreshold = threshold > 0 && ramMb > threshold;
        TargetMetricsSuffix =
            $"· {sample.ThreadCount} Threads · {sample.HandleCount} Handles · {sample.ModuleCount} Module · {sample.SubProcessCount} Unterprozesse";

        // Appends the new sample and trims from the front, keeping at most 120 samples with the
        // oldest dropped first.
        MetricsHistory.Add(sample);
        while (MetricsHistory.Count > MaxMetricsHistorySamples)
            MetricsHistory.RemoveAt(0);
    }

    /// <summary>
    /// The overlay window gets this view model as its DataContext, so it shows the same metric
    /// properties as the main window.
    /// </summary>
    private void RestartMetricsOverlay()
    {
        _metricsOverlay?.Close();
        _metricsOverlay = null;
        if (!EnableMetricsOverlay || CurrentProject is null || SelectedWindow is null)
            return;

        _metricsOverlay = new MetricsOverlayWindow { DataContext = this };
        _metricsOverlay.Show();
    }

    /// <summary>
    /// Disposes any earlier monitor before creating a new one, so that at most one monitor is tied
    /// to a process at a time. With no project, no window or no pid, diagnostics stay off.
    /// </summary>
    private void RestartDiagnostics()
    {
        _diagnosticsMonitor?.Dispose();
        _diagnosticsMonitor = null;

        if (CurrentProject is null || SelectedWindow is null)
            return;
        int pid = WindowTracker.GetProcessId(SelectedWindow.Handle);
        if (pid <= 0)
            return;

        // .NET exception capture is always requested. Debugger attach follows the
        // EnableDebuggerAttach toggle. Captured entries come back through RunOnUi because
        // Diagnostics is bound to the UI.
        _diagnosticsMonitor = new DiagnosticsMonitor(pid, CurrentProject, enableDotNetExceptions: true, enableDebuggerAttach: EnableDebuggerAttach);
        _diagnosticsMonitor.EntryCaptured += (_, entry) => RunOnUi(() => AddDiagnostic(entry));
    }

    /// <summary>
    /// Writes the entries in list order, newest first. The file name carries the current local
    /// time, and the user picks the final path through ChooseSavePath.
    /// </summary>
    private void SaveDiagnostics()
    {
        if (Diagnostics.Count == 0)
        {
            Notify?.Invoke("Keine Diagnose-Einträge zum Speichern vorhanden.", false);
            return;
        }
        var suggested = $"GuiTestStudio-Diagnose_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log";
        var path = ChooseSavePath?.Invoke("Diagnose-Log speichern", suggested);
        if (string.IsNullOrEmpty(path))
            return;
        // Each entry is indented by two spaces per IndentLevel, for example level 2 gives four
        // spaces. Its Detail, if any, follows after a line break inside the same string.
        var lines = Diagnostics.Select(e => new string(' ', e.IndentLevel * 2)
            + $"[{e.Timestamp:HH:mm:ss}] {e.SourceLabel}: {e.Message}"
            + (e.Detail is null ? "" : Environment.NewLine + e.Detail));
        File.WriteAllLines(path, lines);
        StatusText = "Diagnose-Log gespeichert: " + path;
    }

    private void ClearDiagnostics()
    {
        Diagnostics.Clear();
        ExceptionCount = 0;
    }

    /// <summary>
    /// Clears the lists and the selection first. Setting SelectedTestCase to null also empties the
    /// editor steps through RebuildSteps.
    /// </summary>
    private void LoadProject(string? name)
    {
        TestCases.Clear();
        Steps.Clear();
        CurrentProject = null;
        SelectedTestCase = null;
        // A null or empty name closes the project: it drops the window, run log, diagnostics and
        // progress, and switches metrics and diagnostics off.
        if (string.IsNullOrEmpty(name))
        {
            SelectedWindow = null;
            RunLog.Clear();
            ClearDiagnostics();
            ProgressValue = 0;
            StatusText = "Bereit.";
            RestartMetricsSampling();
            RestartDiagnostics();
            return;
        }
        // If the store returns null, the method stops here with the lists empty and CurrentProject
        // null.
        var project = _store.LoadProject(name);
        if (project is null)
            return;
        CurrentProject = project;
        foreach (var tc in project.TestCases)
            TestCases.Add(tc);
        SelectedTestCase = TestCases.FirstOrDefault();

        // Prefers a window of the project's saved process. If none matches, the current
        // SelectedWindow stays as it is.
        if (!string.IsNullOrEmpty(project.ProcessName))
        {
            var win = Windows.FirstOrDefault(w => w.ProcessName.Equals(project.ProcessName, StringComparison.OrdinalIgnoreCase));
            if (win != null)
                SelectedWindow = win;
        }

        // The restarts run again here because the SelectedWindow setter only restarts when the
        // window changes. With an unchanged window, the monitors and the overlay would otherwise
        // still reflect the old or missing project.
        RestartMetricsSampling();
        RestartDiagnostics();
        RestartMetricsOverlay();
        StatusText = $"Projekt „{name}“ geladen ({project.TestCases.Count} Testfälle).";
    }

    private void NewProject()
    {
        var name = PromptText?.Invoke("Name des neuen Projekts", "Neues Projekt");
        if (string.IsNullOrWhiteSpace(name))
            return;
        if (Projects.Contains(name!))
        {
            Notify?.Invoke("Ein Projekt mit diesem Namen existiert bereits.", true);
            return;
        }
        var settings = _store.Settings;
        var project = new TestProject
        {
            Name = name!.Trim(),
            // Standardwerte des Projektdialogs aus den Einstellungen vorbesetzen
            LogDirectory = settings.DefaultLogDirectory,
            LogFilePattern = settings.DefaultLogFilePattern,
            LogRecursive = settings.DefaultLogRecursive,
            LogCustomKeywords = settings.DefaultLogCustomKeywords,
            Fullscreen = settings.DefaultFullscreen,
            WindowWidth = settings.DefaultWindowWidth,
            WindowHeight = settings.DefaultWindowHeight,
            RamThresholdX86Mb = settings.DefaultRamThresholdX86Mb,
            RamThresholdX64Mb = settings.DefaultRamThresholdX64Mb,
        };
        if (SelectedWindow != null)
            project.ProcessName = SelectedWindow.ProcessName;

        // Ziel-Bildschirm des Tests = Bildschirm dieser Anwendung beim Anlegen
        var ownHandle = GetOwnWindowHandle?.Invoke() ?? nint.Zero;
        // The project's target monitor is the one showing this app's own window at creation time,
        // or an empty string if it cannot be found. StartRecording later uses it to position the
        // target window.
        project.MonitorDeviceName = WindowTracker.GetMonitorDeviceNameForWindow(ownHandle) ?? string.Empty;

        project.TestCases.Add(new TestCase { Name = "Testfall 1" });
        _store.SaveProject(project);
        RefreshProjects();
        // Setting the name triggers LoadProject through the property setter, which loads the saved
        // project and selects its first test case.
        SelectedProjectName = project.Name;
    }

    /// <summary>
    /// Writes the backing field instead of the property, so the list is refreshed and the binding
    /// updated without running LoadProject again.
    /// </summary>
    public void RefreshProjectsKeepingSelection(string? selectedName)
    {
        RefreshProjects();
        _selectedProjectName = selectedName;
        OnPropertyChanged(nameof(SelectedProjectName));
    }

    /// <summary>
    /// Needs a Yes in the confirmation box. Afterwards the first remaining project is selected and
    /// loaded, or with none left the view is reset through LoadProject(null).
    /// </summary>
    private void DeleteProject()
    {
        if (CurrentProject is null)
            return;
        if (MessageBox.Show($"Projekt „{CurrentProject.Name}“ mit allen Aufnahmen und Berichten löschen?",
                "Löschen bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        _store.DeleteProject(CurrentProject.Name);
        RefreshProjects();
        SelectedProjectName = Projects.FirstOrDefault();
    }

    /// <summary>
    /// The suggested name counts from the current number of cases, for example "Testfall 3" when
    /// two exist. The case is added to both the project model and the bound list before saving.
    /// </summary>
    private void NewTestCase()
    {
        if (CurrentProject is null)
            return;
        var name = PromptText?.Invoke("Name des Testfalls", $"Testfall {CurrentProject.TestCases.Count + 1}");
        if (string.IsNullOrWhiteSpace(name))
            return;
        var tc = new TestCase { Name = name!.Trim() };
        CurrentProject.TestCases.Add(tc);
        TestCases.Add(tc);
        SelectedTestCase = tc;
        SaveCurrentProject();
    }

    private void RenameTestCase()
    {
        if (SelectedTestCase is null)
            return;
        var name = PromptText?.Invoke("Testfall umbenennen", SelectedTestCase.Name);
        if (string.IsNullOrWhiteSpace(name))
            return;
        SelectedTestCase.Name = name!.Trim();
        // UI-Rahmen der ListBox neu binden, damit der Name sichtbar wird
        var tc = SelectedTestCase;
        // Removing and re-inserting at the same index makes the list show the new name. The
        // selection is then assigned again and the project saved.
        var index = TestCases.IndexOf(tc);
        TestCases.RemoveAt(index);
        TestCases.Insert(index, tc);
        SelectedTestCase = tc;
        SaveCurrentProject();
    }

    /// <summary>
    /// Removes the case from model and list and selects the first remaining case, or null. Assets
    /// are cleaned up only after the save, so the cleanup works on the stored state without the
    /// deleted case.
    /// </summary>
    private void DeleteTestCase()
    {
        if (CurrentProject is null || SelectedTestCase is null)
            return;
        if (MessageBox.Show($"Testfall „{SelectedTestCase.Name}“ löschen?", "Löschen bestätigen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        CurrentProject.TestCases.Remove(SelectedTestCase);
        TestCases.Remove(SelectedTestCase);
        SelectedTestCase = TestCases.FirstOrDefault();
        SaveCurrentProject();
        _store.CleanupAssets(CurrentProject);
    }

    /// <summary>
    /// Stores the selected window's process name in the project, so LoadProject and RefreshWindows
    /// can find a matching window next time.
    /// </summary>
    private void SaveCurrentProject()
    {
        if (CurrentProject is null)
            return;
        if (SelectedWindow != null)
            CurrentProject.ProcessName = SelectedWindow.ProcessName;
        _store.SaveProject(CurrentProject);
        StatusText = "Gespeichert.";
    }

    /// <summary>
    /// Wraps each TestStep in a StepViewModel in model order. This sets up the index alignment that
    /// the step-editing methods rely on, and the first step is selected.
    /// </summary>
    private void RebuildSteps()
    {
        Steps.Clear();
        if (SelectedTestCase is null || CurrentProject is null)
            return;
        foreach (var s in SelectedTestCase.Steps)
            Steps.Add(new StepViewModel(s, _store, CurrentProject.Name));
        SelectedStep = Steps.FirstOrDefault();
    }

    /// <summary>
    /// Returns 0 both when nothing is selected and when the selection is not found, since IndexOf
    /// returns -1 and Math.Max lifts it to 0.
    /// </summary>
    private int SelectedIndex() => SelectedStep is null ? 0 : Math.Max(0, Steps.IndexOf(SelectedStep));

    /// <summary>
    /// Marks at most the one step whose model id matches. Passing null clears the mark on all
    /// steps.
    /// </summary>
    private void SetActiveStep(Guid? stepId)
    {
        foreach (var s in Steps)
            s.IsActive = stepId.HasValue && s.Model.Id == stepId.Value;
    }

    /// <summary>Hinterlegt einen erfolgreich/fehlerhaft abgeschlossenen Schritt im
    /// Editor mit Grün/Rot; Hilfsschritte bleiben neutral.</summary>
    private void UpdateStepResultColor(StepResult result)
    {
        // Colours the row of the step last reported by Progress, not a row looked up from the
        // result itself. Results of non-real step types are skipped.
        if (_currentRunStepId is null || !RealStepTypes.Contains(result.StepType))
            return;
        var step = Steps.FirstOrDefault(s => s.Model.Id == _currentRunStepId.Value);
        if (step is not null)
            step.LastState = result.State;
    }

    /// <summary>
    /// Moves the step by delta positions in both lists. Example: i = 2 and delta = -1 give j = 1. A
    /// move past either end does nothing.
    /// </summary>
    private void MoveStep(int delta)
    {
        if (SelectedTestCase is null || SelectedStep is null)
            return;
        int i = Steps.IndexOf(SelectedStep);
        int j = i + delta;
        if (j < 0 || j >= Steps.Count)
            return;
        var sel = SelectedStep;
        Steps.Move(i, j);
        // The model list is changed with RemoveAt and Insert at the same positions as Steps.Move,
        // which keeps both lists in the same order.
        SelectedTestCase.Steps.RemoveAt(i);
        SelectedTestCase.Steps.Insert(j, sel.Model);
        SelectedStep = sel;
        SaveCurrentProject();
    }

    /// <summary>
    /// After the delete, the selection stays at the same position or moves to the new last step.
    /// Example: deleting index 4 of 5 leaves 4 steps and selects index Min(4, 3) = 3. An empty list
    /// gives null.
    /// </summary>
    private void DeleteStep()
    {
        if (SelectedTestCase is null || SelectedStep is null)
            return;
        int i = Steps.IndexOf(SelectedStep);
        SelectedTestCase.Steps.Remove(SelectedStep.Model);
        Steps.Remove(SelectedStep);
        SelectedStep = Steps.Count > 0 ? Steps[Math.Min(i, Steps.Count - 1)] : null;
        SaveCurrentProject();
    }

    private void AddWaitStep()
    {
        if (SelectedTestCase is null || CurrentProject is null)
            return;
        var step = new TestStep { Type = StepType.Wait, WaitAfterMs = 1000, Name = "Warten" };
        InsertStep(step);
    }

    /// <summary>
    /// Inserts right after the selected step, or at the end when nothing is selected. The same
    /// index is used in the model and the view list, and the new step becomes the selection before
    /// saving.
    /// </summary>
    private void InsertStep(TestStep step)
    {
        if (SelectedTestCase is null || CurrentProject is null)
            return;
        int pos = SelectedStep != null ? Steps.IndexOf(SelectedStep) + 1 : Steps.Count;
        SelectedTestCase.Steps.Insert(pos, step);
        var vm = new StepViewModel(step, _store, CurrentProject.Name);
        Steps.Insert(pos, vm);
        SelectedStep = vm;
        SaveCurrentProject();
    }

    // --- Haupt-Einfügen-Optionen: Warten / Checkpoint / KI-Prüfung -----------
    private void AddCheckpointInteractive()
    {
        // Whether a recording is running is read once at the start. This decides whether the new
        // step goes to the recorder or into the editor.
        if (CurrentProject is null || SelectedWindow is null || SelectRegion is null)
            return;
        bool recording = IsRecording;
        // The recorder is paused while the region dialog is open and resumed in finally, which
        // also runs on every early return.
        _recorder?.Suspend();
        try
        {
            var selected = SelectRegion(SelectedWindow.Handle);
            // Selections 4 pixels wide or high or smaller count as no choice and add no step.
            if (selected is null || selected.Value.Width <= 4 || selected.Value.Height <= 4)
                return; // kein gültiger Ausschnitt gewählt
            var rect = selected.Value;
            if (!WindowTracker.TryGetRect(SelectedWindow.Handle, out var wr))
                return;
            // The baseline is captured in screen coordinates and saved as a project asset. The
            // step keeps the relative asset path the store returns.
            using var bmp = ScreenCapture.CaptureRegion(rect.X, rect.Y, rect.Width, rect.Height);
            var rel = _store.SaveAsset(CurrentProject.Name, bmp);
            // The region is stored relative to the window's top-left corner. Example: a selection
            // at X 500 in a window whose left edge is at 300 gives RegionX 200.
            var step = new TestStep
            {
                Type = StepType.AssertImage,
                Name = $"Checkpoint {DateTime.Now:HH:mm:ss}",
                RegionX = rect.X - wr.Left,
                RegionY = rect.Y - wr.Top,
                RegionW = rect.Width,
                RegionH = rect.Height,
                BaselineImage = rel,
                TolerancePercent = 2.0,
            };
            if (recording && _recorder != null)
                _recorder.AddStep(step);
            else
                InsertStep(step);
            StatusText = "Bild-Checkpoint hinzugefügt.";
        }
        finally
        {
            _recorder?.Resume();
        }
    }

    /// <summary>
    /// Same pause/resume and routing as the image checkpoint, but the region is optional and the
    /// check text is required. An empty prompt adds nothing.
    /// </summary>
    private void AddAiCheckInteractive()
    {
        if (CurrentProject is null || SelectedWindow is null)
            return;
        bool recording = IsRecording;
        _recorder?.Suspend();
        try
        {
            var rect = SelectRegion?.Invoke(SelectedWindow.Handle);
            var prompt = PromptText?.Invoke("KI-Prüfanweisung (was soll auf dem Bildschirm zu sehen sein?)",
                "Der Dialog zeigt keine Fehlermeldung und alle Pflichtfelder sind ausgefüllt.");
            if (string.IsNullOrWhiteSpace(prompt))
                return;
            var step = new TestStep
            {
                Type = StepType.AiAssert,
                Name = $"KI-Prüfung {DateTime.Now:HH:mm:ss}",
                Text = prompt!.Trim(),
            };
            // A region is set only if it is larger than 4 by 4 pixels and the window rectangle can
            // be read. Otherwise the step keeps the TestStep defaults for the region fields.
            if (rect != null && rect.Value.Width > 4 && rect.Value.Height > 4
                && WindowTracker.TryGetRect(SelectedWindow.Handle, out var wr))
            {
                step.RegionX = rect.Value.X - wr.Left;
                step.RegionY = rect.Value.Y - wr.Top;
                step.RegionW = rect.Value.Width;
                step.RegionH = rect.Value.Height;
            }
            if (recording && _recorder != null)
                _recorder.AddStep(step);
            else
                InsertStep(step);
            StatusText = "KI-Prüfschritt hinzugefügt.";
        }
        finally
        {
            _recorder?.Resume();
        }
    }

    // --- Aufnahme -------------------------------------------------------------
    private void StartRecording()
    {
        // Aborts in restricted trial mode. If the case already has steps, a No to the append
        // prompt also aborts before anything changes.
        if (CurrentProject is null || SelectedTestCase is null || SelectedWindow is null)
            return;
        if (IsTrialRestricted)
        {
            Notify?.Invoke("Der 14-tägige Testzeitraum ist abgelaufen. Aufnahme ist im eingeschränkten Modus nicht mehr möglich – bitte Lizenz erwerben.", true);
            return;
        }
        if (SelectedTestCase.Steps.Count > 0
            && MessageBox.Show("Der Testfall enthält bereits Schritte. Neue Aufnahme wird angehängt. Fortfahren?",
                "Aufnahme", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Zielfenster auf das im Projekt gewählte Ziel-Display verschieben
        // und positionieren/vergrößern
        WindowTracker.PositionOnTarget(SelectedWindow.Handle,
            CurrentProject.MonitorDeviceName, CurrentProject.Fullscreen,
            CurrentProject.WindowWidth, CurrentProject.WindowHeight);

        // Creates a new recorder for each recording. The excluded-area delegate is evaluated
        // lazily, so the recording bar's rectangle is read at the moment of each check.
        _recorder = new Recorder(_store);
        // Die Aufzeichnung ignoriert die eigenen Steuerelemente: die Statusleiste
        // darf nicht als Ziel-Klick aufgezeichnet werden.
        _recorder.ExcludedAreas = () =>
        {
            var list = new List<Rectangle>();
            if (RecordingBarRect != null)
                list.Add(RecordingBarRect());
            return list;
        };
        // Recorder events are passed back to the UI thread. Stop, checkpoint and AI requests call
        // the same methods as the buttons and hotkeys.
        _recorder.StepRecorded += (_, s) => RunOnUi(() => RecordingInfo = $"{_recorder!.RecordedSteps.Count} Schritte – zuletzt: {s.Summary}");
        _recorder.StopRequested += (_, _) => RunOnUi(StopRecording);
        _recorder.CheckpointRequested += (_, _) => RunOnUi(AddCheckpointInteractive);
        _recorder.AiCheckRequested += (_, _) => RunOnUi(AddAiCheckInteractive);

        RecordingInfo = "0 Schritte";
        ExceptionCount = 0;
        // The flags and the info text are set before the main window is hidden and the recorder
        // started, so the command states and the recording bar are correct from the start.
        IsRecording = true;
        HideMainWindow?.Invoke();
        ShowRecordingBar?.Invoke();
        _recorder.Start(CurrentProject.Name, SelectedWindow.Handle);
        StatusText = "Aufnahme läuft… (ESC = Stopp, F8 = Checkpoint, F9 = KI-Prüfung)";
    }

    /// <summary>
    /// Public so the view can stop a recording too. The guard makes a second call, for example from
    /// the button and from StopRequested, do nothing.
    /// </summary>
    public void StopRecording()
    {
        if (_recorder is null || !IsRecording)
            return;
        _recorder.Stop();
        // The recorded steps are copied into a list before Dispose, so they stay usable after the
        // recorder is released.
        var recorded = _recorder.RecordedSteps.ToList();
        _recorder.Dispose();
        _recorder = null;
        IsRecording = false;
        HideRecordingBar?.Invoke();
        ShowMainWindow?.Invoke();

        if (SelectedTestCase != null && CurrentProject != null && recorded.Count > 0)
        {
            // New steps are appended to the end of the case and saved. The editor is rebuilt and
            // the last step, the newest recorded one, is selected.
            SelectedTestCase.Steps.AddRange(recorded);
            SaveCurrentProject();
            RebuildSteps();
            SelectedStep = Steps.LastOrDefault();
        }
        StatusText = $"Aufnahme beendet – {recorded.Count} Schritte übernommen.";
    }

    // --- Wiedergabe -----------------------------------------------------------
    private Task PlayAsync(int fromIndex)
    {
        // Delegates to a local async function and returns its task. Callers only start it.
        return PlayAsyncCore();

        async Task PlayAsyncCore()
        {
            if (CurrentProject is null || SelectedTestCase is null || SelectedWindow is null)
                return;
            if (IsTrialRestricted)
            {
                Notify?.Invoke("Der 14-tägige Testzeitraum ist abgelaufen. Wiedergabe ist im eingeschränkten Modus nicht mehr möglich – bitte Lizenz erwerben.", true);
                return;
            }
            if (!WindowTracker.TryGetRect(SelectedWindow.Handle, out _))
            {
                Notify?.Invoke("Das Zielfenster existiert nicht mehr. Bitte Fensterliste aktualisieren.", true);
                RefreshWindows();
                return;
            }
            // Only the steps from fromIndex on are replayed. An index past the end gives an empty
            // list and nothing happens.
            var stepsToRun = SelectedTestCase.Steps.Skip(fromIndex).ToList();
            if (stepsToRun.Count == 0)
                return;

            // Clears the log and the green/red marks of the previous run before the new run
            // starts.
            RunLog.Clear();
            // Ergebnis-Hinterlegung des vorherigen Laufs zurücksetzen
            foreach (var s in Steps)
                s.LastState = null;
            ProgressValue = 0;
            IsPlaying = true;
            // A new token source and Escape hook are created for each run. The finally block
            // disposes both whatever the run's outcome.
            _playCts = new CancellationTokenSource();

            // Escape = Stopp – während der Wiedergabe global
            _escapeHook = new InputHook();
            // Only a key-down of the Escape key code cancels. Other keys and key-up events are
            // ignored.
            _escapeHook.KeyEvent += (_, e) =>
            {
                if (e.IsDown && e.VkCode == 0x1B)
                    _playCts?.Cancel();
            };
            _escapeHook.Install(keyboard: true);

            // Hauptfenster minimieren, wenn es auf demselben Monitor wie
            // das Zielfenster liegt (damit es weder verdeckt noch verschoben wird).
            var own = GetOwnWindowHandle?.Invoke() ?? nint.Zero;
            var ownMonitor = WindowTracker.GetMonitorDeviceNameForWindow(own);
            var targetMonitor = WindowTracker.GetMonitorDeviceNameForWindow(SelectedWindow.Handle);
            bool sameMonitor = ownMonitor != null && targetMonitor != null
                && string.Equals(ownMonitor, targetMonitor, StringComparison.OrdinalIgnoreCase);
            // The main window is minimized only when both windows report the same monitor,
            // ignoring case. The 300 ms pause gives the minimize time before the first step runs.
            if (sameMonitor)
            {
                MinimizeMainWindow?.Invoke();
                await Task.Delay(300);
            }

            // A partial run uses a temporary case holding only the copied steps, named after the
            // start step counted from 1. Example: fromIndex 2 gives "(ab Schritt 3)". Player
            // progress then counts from that partial list.
            var partialCase = fromIndex == 0
                ? SelectedTestCase
                : new TestCase { Name = SelectedTestCase.Name + $" (ab Schritt {fromIndex + 1})", Steps = stepsToRun };

            RunResult? run = null;
            try
            {
                // Wiedergabe im Hintergrund-Task (UI-Thread darf nie blockiert werden)
                run = await Task.Run(() => _player.RunAsync(CurrentProject, partialCase, SelectedWindow.Handle, _diagnosticsMonitor, _playCts.Token));
            }
            catch (Exception ex)
            {
                Notify?.Invoke("Wiedergabefehler: " + ex.Message, true);
            }
            finally
            {
                // This cleanup runs after success, cancellation or exception. It drops the
                // active-step mark and shows the main window again only if it was minimized above.
                _escapeHook?.Dispose();
                _escapeHook = null;
                _playCts?.Dispose();
                _playCts = null;
                IsPlaying = false;
                SetActiveStep(null);
                if (sameMonitor)
                    ShowMainWindow?.Invoke();
            }
            // When the run threw, run is null and the status is left as it was. Otherwise the
            // status shows cancellation, the pass duration in whole seconds, or the number of
            // failed steps.
            if (run != null)
            {
                var failed = run.Steps.Count(s => s.State == StepState.Failed);
                StatusText = run.Cancelled ? "Wiedergabe abgebrochen."
                    : failed == 0 ? $"Testlauf BESTANDEN – {run.Steps.Count} Schritte in {(run.Finished - run.Started)?.TotalSeconds:0}s."
                    : $"Testlauf FEHLGESCHLAGEN – {failed} Fehler.";
                ProgressValue = 100;
            }
        }
    }

    /// <summary>
    /// The newest result goes to the top of the run log.
    /// </summary>
    private void AddRunLog(StepResult r)
    {
        RunLog.Insert(0, r);
    }

    /// <summary>
    /// Looks for the newest run folder that contains a report.html. Folders are compared by name in
    /// descending text order, not by file time.
    /// </summary>
    private void OpenNewestReport()
    {
        if (CurrentProject is null)
            return;
        var dir = _store.RunsDir(CurrentProject.Name);
        if (!Directory.Exists(dir))
        {
            Notify?.Invoke("Noch keine Testläufe vorhanden.", false);
            return;
        }
        var report = Directory.GetDirectories(dir).OrderByDescending(d => d)
            .Select(d => Path.Combine(d, "report.html"))
            .FirstOrDefault(File.Exists);
        if (report is null)
        {
            Notify?.Invoke("Kein Bericht gefunden.", false);
            return;
        }
        // Opens the report through the shell, so the system's default handler for .html files
        // shows it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(report) { UseShellExecute = true });
    }

    /// <summary>
    /// Runs the action at once on the UI thread, or when there is no application dispatcher.
    /// Otherwise it waits synchronously in Dispatcher.Invoke, so the calling background thread is
    /// blocked until the UI has run the action.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.Invoke(action, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Stops the timer and releases the monitor, overlay, recorder and Escape hook, then cancels a
    /// running playback.
    /// </summary>
    public void Shutdown()
    {
        _metricsTimer.Stop();
        _diagnosticsMonitor?.Dispose();
        _metricsOverlay?.Close();
        _recorder?.Dispose();
        _escapeHook?.Dispose();
        _playCts?.Cancel();
    }
}
