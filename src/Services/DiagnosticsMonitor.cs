/*
 * Monitors one process, identified by its pid, with one-shot timers for responsiveness,
 * navigation, focus and window lifecycle, plus a log timer when the project has a log directory.
 * Each timer callback runs its poll through SafePoll, and the poll schedules its own next run in a
 * finally block, so a poll never overlaps itself. An optional ETW session on a background task
 * turns the process's CLR exception events into entries, with stacks read through ClrMD; an
 * optional debugger attach reports native exceptions. Every source goes through Raise, which keeps
 * a shared window depth and fires EntryCaptured. Dispose sets _disposed first, so callbacks still
 * running stop rescheduling, and then releases the timers, the ETW session and the debugger.
 */
using System.Diagnostics;
using GuiTestStudio.Models;
using GuiTestStudio.Native;
using Microsoft.Diagnostics.Runtime;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace GuiTestStudio.Services;

/// <summary>
/// Überwacht Liveness, Navigation, Fokus und Fenster des zu prüfenden Prozesses sowie native
/// und verwaltete Exceptions. .NET-Exceptions erfasst eine Echtzeit-ETW-Session; ein
/// Debugger wird nur angebunden, wenn der Nutzer ihn explizit zulässt. Log-Abdeckung
/// übernimmt der vorhandene LogWatchSession.
/// </summary>
public sealed class DiagnosticsMonitor : IDisposable
{
    private readonly int _rootPid;
    private readonly LogWatchSession? _logSession;
    private readonly Timer _runtimeTimer;
    private readonly Timer? _logTimer;
    private readonly Timer _navTimer;
    private readonly NavigationTracker _navTracker;
    private readonly Timer _focusTimer;
    private readonly FocusedControlTracker _focusTracker = new();
    private readonly Timer _windowTimer;
    private readonly WindowLifecycleTracker _windowTracker;
    /// <summary>
    /// Written by the ETW task once the session exists and read by Dispose, which disposes the
    /// session to stop its blocking Process loop; it stays null if ETW was never started.
    /// </summary>
    private TraceEventSession? _etwSession;
    private Task? _etwTask;
    /// <summary>
    /// Makes sure a failing ETW task produces at most one error entry.
    /// </summary>
    private bool _etwFailureReported;
    private DebuggerAttach? _debugger;

    // Verhindert, dass ein nach Dispose noch laufender Callback seinen Timer neu einplant.
    private bool _disposed;

    /// <summary>
    /// Subscribers are invoked from timer thread-pool threads, from the ETW processing thread and
    /// from the debugger's callbacks, not from the thread that created the monitor.
    /// </summary>
    public event EventHandler<DiagnosticEntry>? EntryCaptured;

    // Verschachtelungstiefe geöffneter Fenster für die Einrückung der Einträge.
    private int _windowDepth;

    /// <summary>
    /// Null until the first check; after that it holds the cached result, including the false that
    /// is stored when the check failed.
    /// </summary>
    private bool? _archMismatch;

    public DiagnosticsMonitor(int rootPid, TestProject? project, bool enableDotNetExceptions, bool enableDebuggerAttach)
    {
        _rootPid = rootPid;

        // Periodisch statt in einer Dauerschleife: Jeder Durchlauf reiht den
        // nächsten erst ein, wenn er wirklich abgeschlossen ist.
        _runtimeTimer = new Timer(_ => SafePoll(PollRuntime), null, 0, Timeout.Infinite);
        // The timer was created with a zero due time. If its first callback has not started yet,
        // this Change replaces that due time, so the first poll runs either at once or after five
        // seconds.
        RearmRuntimeTimer();

        // Navigation des Zielprozesses in ein anderes Fenster.
        _navTracker = new NavigationTracker(rootPid);
        _navTimer = new Timer(_ => SafePoll(PollNavigation), null, 0, Timeout.Infinite);
        RearmNavTimer();

        // Fokus-Wechsel innerhalb des Zielfensters.
        _focusTimer = new Timer(_ => SafePoll(PollFocusedControl), null, 0, Timeout.Infinite);
        RearmFocusTimer();

        // Öffnen/Schließen von Fenstern des Zielprozesses.
        _windowTracker = new WindowLifecycleTracker(rootPid);
        _windowTimer = new Timer(_ => SafePoll(PollWindowLifecycle), null, 0, Timeout.Infinite);
        RearmWindowTimer();

        // A blank or missing log directory leaves _logSession and _logTimer null, so PollLog is
        // never scheduled.
        if (project != null && !string.IsNullOrWhiteSpace(project.LogDirectory))
        {
            _logSession = LogMonitorService.Start(
                project.LogDirectory,
                project.LogFilePattern,
                project.LogRecursive,
                project.LogCustomKeywords,
                rootPid);
        }

        if (_logSession != null)
        {
            _logTimer = new Timer(_ => SafePoll(PollLog), null, 0, Timeout.Infinite);
            RearmLogTimer();
        }

        if (enableDotNetExceptions)
        {
            StartEtw();
        }

        if (enableDebuggerAttach)
        {
            StartDebugger();
        }
    }

    /// <summary>Ein Poll-Fehler darf keinen Thread-Pool-Thread töten.</summary>
    private void SafePoll(Action poll)
    {
        try { poll(); }
        catch { /* Diagnose ist nachrangig */ }
    }

    /// <summary>Plant den nächsten Runtime-Lauf ein.</summary>
    private void RearmRuntimeTimer()
    {
        // The period is infinite, so the next run starts five seconds after the previous poll
        // finished, not at a fixed rate; log polling uses two seconds, and navigation, focus and
        // window polling use one.
        if (!_disposed)
            _runtimeTimer.Change(5_000, Timeout.Infinite);
    }

    private void RearmLogTimer()
    {
        if (!_disposed)
            _logTimer?.Change(2_000, Timeout.Infinite);
    }

    private void RearmNavTimer()
    {
        if (!_disposed)
            _navTimer.Change(1_000, Timeout.Infinite);
    }

    private void RearmFocusTimer()
    {
        if (!_disposed)
            _focusTimer.Change(1_000, Timeout.Infinite);
    }

    private void RearmWindowTimer()
    {
        if (!_disposed)
            _windowTimer.Change(1_000, Timeout.Infinite);
    }

    /// <summary>
    /// Worked example of the depth: with a depth of 0, an open event is logged at level 0 and
    /// raises the depth to 1, so later entries are logged at 1. The matching close event lowers the
    /// depth back to 0 first, so it is logged at the same level as its open event. Math.Max keeps a
    /// close without a matching open from making the depth negative.
    /// </summary>
    private void Raise(DiagnosticEntrySource source, string message, string? detail = null, bool isError = false, bool? windowOpened = null)
    {
        // Geöffnete-Fenster-Gruppen: Das öffnende Ereignis gehört noch zum alten Fenster.
        if (windowOpened == false) _windowDepth = Math.Max(0, _windowDepth - 1);
        var level = _windowDepth;
        if (windowOpened == true) _windowDepth++;

        EntryCaptured?.Invoke(this, new DiagnosticEntry
        {
            Source = source,
            Message = message,
            Detail = detail,
            IsError = isError,
            IndentLevel = level
        });
    }

    private void PollRuntime()
    {
        try
        {
            // GetProcessById throws ArgumentException when no process with this pid is running, so
            // the "ended" entry is raised again every five seconds for as long as the process is
            // gone.
            using var process = Process.GetProcessById(_rootPid);
            process.Refresh();
            if (!process.Responding)
                Raise(DiagnosticEntrySource.Runtime, "Zielprozess reagiert nicht.", isError: true);
        }
        catch (ArgumentException)
        {
            Raise(DiagnosticEntrySource.Runtime, "Zielprozess ist beendet.", isError: true);
        }
        finally
        {
            RearmRuntimeTimer();
        }
    }

    private void PollNavigation()
    {
        try
        {
            // A null result means nothing changed, while an empty string means the process moved
            // to a window without a title; that is why the two cases produce different messages.
            var navigation = _navTracker.Poll();
            if (navigation != null)
            {
                Raise(DiagnosticEntrySource.Navigation,
                    string.IsNullOrEmpty(navigation)
                        ? "Navigiert zu einem Fenster ohne Titel."
                        : $"Navigiert zu: „{navigation}“");
            }
        }
        finally
        {
            RearmNavTimer();
        }
    }

    private void PollFocusedControl()
    {
        try
        {
            // Stammfenster jedes Mal neu holen: Das Hauptfenster ist ein Prozess-Attribut
            // und kann sich im Lauf der Navigation ändern.
            IntPtr rootWindow;
            try
            {
                using var process = Process.GetProcessById(_rootPid);
                rootWindow = process.MainWindowHandle;
            }
            catch (ArgumentException)
            {
                // When the process is gone, the poll returns without asking the tracker, but the
                // finally block still reschedules it.
                return;
            }

            // MainWindowHandle can be zero when the process has no main window, and Poll returns
            // null for a zero handle.
            var focus = _focusTracker.Poll(rootWindow);
            if (focus != null)
                Raise(DiagnosticEntrySource.FocusedControl, $"Fokus: {focus.Value.Message}", focus.Value.Detail);
        }
        finally
        {
            RearmFocusTimer();
        }
    }

    private void PollWindowLifecycle()
    {
        try
        {
            // The opened flag is passed to Raise as windowOpened, which drives the indentation of
            // every entry that follows.
            foreach (var (opened, title) in _windowTracker.Poll())
            {
                Raise(
                    DiagnosticEntrySource.WindowLifecycle,
                    opened ? $"Fenster geöffnet: „{title}“" : $"Fenster geschlossen: „{title}“",
                    windowOpened: opened);
            }
        }
        finally
        {
            RearmWindowTimer();
        }
    }

    private void PollLog()
    {
        try
        {
            if (_logSession == null)
                return;

            // ScanNew works with the state held in the session, and each finding becomes one
            // entry; a note is appended to the excerpt after a blank line.
            foreach (var finding in LogMonitorService.ScanNew(_logSession))
            {
                // Hinweis im Detail sichtbar machen.
                var detail = finding.Note != null
                    ? finding.Excerpt + "\n\n" + finding.Note
                    : finding.Excerpt;
                Raise(
                    DiagnosticEntrySource.Log,
                    $"Log: {Path.GetFileName(finding.FilePath)}",
                    detail,
                    finding.IsError);
            }
        }
        finally
        {
            RearmLogTimer();
        }
    }

    private void StartEtw()
    {
        // The work runs on a thread-pool task because Source.Process blocks until the session is
        // stopped.
        _etwTask = Task.Run(() =>
        {
            try
            {
                // Eindeutiger Sitzungsname (Pid allein kollidiert bei zwei parallelen Testläufen).
                var session = new TraceEventSession($"GuiTestStudio-Diag-{_rootPid}-{Guid.NewGuid():N}");
                // With this flag set, disposing the session also stops the ETW session in the
                // system, whether that dispose comes from the using block or from Dispose.
                session.StopOnDispose = true;
                using (session)
                {
                    // Published before Process() blocks so Dispose can stop the session from
                    // another thread and end the loop. A Dispose that ran before this line did not
                    // see the session, so it is stopped here instead.
                    Interlocked.Exchange(ref _etwSession, session);
                    if (_disposed)
                        return;
                    // „Exceptions“ steckt im .NET-CLR-Provider am Keyword 0x8000.
                    session.EnableProvider(ClrTraceEventParser.ProviderGuid,
                        Microsoft.Diagnostics.Tracing.TraceEventLevel.Informational,
                        (ulong)ClrTraceEventParser.Keywords.Exception);

                    // The session receives exception events from every process on the machine, so
                    // this handler filters on the pid. Events arrive after the exception was
                    // thrown, and the target keeps running in the meantime, so the ClrMD read here
                    // can find the exception already handled. The read runs on the processing
                    // thread, so later events wait until it finishes.
                    session.Source.Clr.ExceptionStart += data =>
                    {
                        if (data.ProcessID != _rootPid)
                            return;

                        // Stacktrace nur möglich, wenn gleiche Prozessarchitektur.
                        var stackTrace = IsArchitectureMismatch()
                            ? "(kein Stacktrace: GuiTestStudio laeuft als 64-Bit-Prozess, der ueberwachte Prozess als 32-Bit – ClrMD kann Speicher nur bei gleicher Prozessarchitektur lesen)"
                            : TryCaptureManagedStackTrace(_rootPid, data.ThreadID);

                        Raise(
                            DiagnosticEntrySource.DotNetException,
                            $".NET-Exception: {data.ExceptionType}",
                            $"{data.ExceptionType}: {data.ExceptionMessage}\n\n{stackTrace}");
                    };

                    session.Source.Process(); // blockiert bis zum Stoppen der Session
                }
            }
            catch (Exception ex)
            {
                // ETW-Fehler (meist fehlende Administratorrechte) einmalig melden, alles
                // andere (Logs, Debugger, Prüfschritt-Ausnahmen) bleibt davon unberührt.
                if (!_etwFailureReported)
                {
                    // The flag is set before Raise, and this catch also covers failures in
                    // EnableProvider and inside the Process loop.
                    _etwFailureReported = true;
                    Raise(
                        DiagnosticEntrySource.DotNetException,
                        "ETW-Erfassung von .NET-Exceptions konnte nicht gestartet werden.",
                        "Vermutlich fehlende Administratorrechte oder .NET-Runtime-Events sind nicht verfuegbar: " + ex.Message);
                }
            }
        });
    }

    /// <summary>True, wenn GuiTestStudio (64-Bit) und der Zielprozess unterschiedliche Architekturen haben.</summary>
    private bool IsArchitectureMismatch()
    {
        // Only the first call opens the process, and later calls return the cached value.
        if (_archMismatch != null)
            return _archMismatch.Value;

        bool result;
        try
        {
            using var process = Process.GetProcessById(_rootPid);
            // The result is true only when this process is 64-bit and the target runs under WOW64,
            // meaning it is a 32-bit process; a failed native call yields false.
            result = Environment.Is64BitProcess && NativeMethods.IsWow64Process(process.Handle, out var isWow) && isWow;
        }
        catch
        {
            result = false;
        }
        _archMismatch = result;
        return result;
    }

    private static string TryCaptureManagedStackTrace(int pid, int osThreadId)
    {
        try
        {
            // Attaching with suspend pauses the target while the runtime is read, and disposing
            // the data target at the end of the method releases it.
            using var dataTarget = DataTarget.AttachToProcess(pid, suspend: true);
            var clrInfo = dataTarget.ClrVersions.FirstOrDefault();
            if (clrInfo == null)
                return "(kein Stacktrace: keine .NET-Runtime im Zielprozess gefunden)";

            var runtime = clrInfo.CreateRuntime();
            // The thread is first looked up by the OS thread id from the event. If that thread is
            // no longer alive, the first live thread that holds any exception is used instead, and
            // that can belong to a different throw.
            var thread = runtime.Threads.FirstOrDefault(t => t.IsAlive && t.OSThreadId == osThreadId)
                          ?? runtime.Threads.FirstOrDefault(t => t.IsAlive && t.CurrentException != null);
            if (thread == null)
                return "(kein Stacktrace: auslösender Thread nicht mehr auffindbar)";

            var managedException = thread.CurrentException;
            if (managedException == null)
                return "(kein Stacktrace: Exception wurde bereits behandelt, bevor sie gelesen werden konnte)";

            // Frames without a resolved method, such as runtime stub frames, fall back to their
            // frame name, or to "<unbekannt>" when that is missing.
            var frames = managedException.StackTrace
                .Select(f => f.Method != null
                    ? $"   bei {f.Method.Type?.Name}.{f.Method.Name}"
                    : $"   bei {f.FrameName ?? "<unbekannt>"}")
                .ToList();
            if (frames.Count == 0)
                return $"{managedException.Type?.Name}: {managedException.Message}\n(kein Stacktrace: Exception-Objekt enthielt keine Frames)";

            return $"{managedException.Type?.Name}: {managedException.Message}\n{string.Join("\n", frames)}";
        }
        catch (Exception ex)
        {
            // Every failure is turned into text, so the caller always gets a string to show in the
            // entry detail.
            return "(kein Stacktrace: ClrMD-Zugriff fehlgeschlagen – " + ex.Message + ")";
        }
    }

    private void StartDebugger()
    {
        try
        {
            // Errors thrown by the constructor or by Start end in the catch block below, while
            // failures reported later arrive through AttachFailed; both produce the same message.
            _debugger = new DebuggerAttach(_rootPid);
            // Only second-chance exceptions mark the entry as an error. The code is printed as
            // eight hex digits, so a code of 255 appears as 0x000000FF.
            _debugger.ExceptionCaptured += (_, info) => Raise(
                DiagnosticEntrySource.Debugger,
                $"Native Exception: 0x{info.ExceptionCode:X8} @ 0x{info.Address:X}",
                info.FirstChance
                    ? "First-Chance-Exception (moeglicherweise vom Zielprozess selbst abgefangen)."
                    : "Second-Chance-Exception (im Zielprozess NICHT abgefangen).",
                !info.FirstChance);
            _debugger.AttachFailed += (_, message) => Raise(
                DiagnosticEntrySource.Debugger,
                "Debugger-Attach fehlgeschlagen.",
                message);
            _debugger.Start();
        }
        catch (Exception ex)
        {
            Raise(DiagnosticEntrySource.Debugger, "Debugger-Attach fehlgeschlagen.", ex.Message);
        }
    }

    public void Dispose()
    {
        // Set first, so a callback that is running now sees the flag and does not reschedule a
        // timer that is about to be disposed.
        _disposed = true;
        _runtimeTimer.Dispose();
        _logTimer?.Dispose();
        _navTimer.Dispose();
        _focusTimer.Dispose();
        _windowTimer.Dispose();
        // Disposing the session stops it and ends the blocking Process call, so the ETW task can
        // finish; any exception from stopping it is ignored.
        try { _etwSession?.Dispose(); } catch { }
        _debugger?.Dispose();
    }
}
