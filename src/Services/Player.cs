/*
 * Runs the enabled steps of a test case against a target window and gathers the outcomes into a
 * RunResult, which is saved together with an HTML report in a new run directory. RunAsync
 * positions the window, starts a log watch session and a background resource sampler, and can
 * subscribe to a diagnostics monitor. Each step then goes through ExecuteWithRetriesAsync and
 * ExecuteAsync, which hand off to input simulation or to image and AI checks. The step loop, the
 * sampler and the diagnostics handler all append to run.Steps under one shared lock and announce
 * each entry through StepCompleted. After the loop come a final log scan, cancelling and awaiting
 * the sampler, and detaching the handler, and only then is the result saved.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GuiTestStudio.Models;
using GuiTestStudio.Native;

namespace GuiTestStudio.Services;

public class Player
{
    /// <summary>
    /// Supplies settings, asset bitmaps and paths, run directories and result persistence; the
    /// settings are read at every decision point rather than cached, so they apply as they stand
    /// when each step runs.
    /// </summary>
    private readonly ProjectStore _store;
    /// <summary>
    /// Used only by AiAssert steps and by the optional failure analysis of AssertImage; both first
    /// check IsConfigured.
    /// </summary>
    private readonly AiService _ai;

    /// <summary>
    /// Raised for every reported entry: final step results, each retried attempt, log findings,
    /// diagnostics, resource samples and the report notice. Resource samples are raised from the
    /// sampler task, so handlers can run concurrently with the step loop.
    /// </summary>
    public event EventHandler<StepResult>? StepCompleted;
    /// <summary>
    /// Index is 1-based and counts only enabled steps; with five steps of which two are disabled,
    /// the reports run 1/3, 2/3, 3/3.
    /// </summary>
    public event EventHandler<(int index, int total, TestStep step)>? Progress;

    public Player(ProjectStore store, AiService ai)
    {
        _store = store;
        _ai = ai;
    }

    public async Task<RunResult> RunAsync(TestProject project, TestCase testCase, nint targetWindow,
        DiagnosticsMonitor? diagnostics, CancellationToken ct)
    {
        // The run directory is created before anything else, so it exists even if the method later
        // throws or the run is cancelled.
        var run = new RunResult { ProjectName = project.Name, TestCaseName = testCase.Name };
        string runDir = _store.CreateRunDir(project.Name, testCase.Name);

        // Zielfenster vorbereiten
        WindowTracker.PositionOnTarget(targetWindow, project.MonitorDeviceName,
            project.Fullscreen, project.WindowWidth, project.WindowHeight);
        // Gives the window time to settle after repositioning. Unlike SafeDelay, this Task.Delay
        // throws OperationCanceledException if the token fires during the wait, which ends
        // RunAsync at this point.
        await Task.Delay(400, ct);

        // Log-Monitor relativ zum Start des Zielprozesses
        int rootPid = WindowTracker.GetProcessId(targetWindow);
        // A null session means no log monitoring; every later log scan checks for it. The root
        // process id ties the log findings to the target process.
        LogWatchSession? logSession = LogMonitorService.Start(
            project.LogDirectory, project.LogFilePattern, project.LogRecursive,
            project.LogCustomKeywords, rootPid);

        // run.Steps is appended from three places that can overlap in time (this method's loop,
        // the metrics task and the diagnostics handler), so every append takes this lock.
        var stepsGate = new object();

        // Laufzeit- und Ressourcen-Sampling des Zielprojekts – unabhängig davon, ob ein
        // Log-Verzeichnis konfiguriert ist.
        using var metricsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source lets the sampler be stopped on its own after the steps finish, while
        // it still stops at once if the caller cancels.
        Task metricsTask = SampleMetricsLoopAsync(run, rootPid, stepsGate, metricsCts.Token);

        // Diagnose-Aufzeichnung des Zielprojekts läuft parallel – Einträge erscheinen
        // live im Listing (chronologisch einsortiert) und landen im Ergebnis.
        EventHandler<DiagnosticEntry>? onDiagnostic = null;
        if (diagnostics != null)
        {
            // The handler is kept in a variable so the same delegate instance can be removed again
            // after the steps finish.
            onDiagnostic = (_, entry) =>
            {
                if (entry.Source == DiagnosticEntrySource.Log)
                    return; // Roh-Logzeilen nur für die Anzeige (kommen aus dem Log-Monitor)
                // Any source not listed maps to RuntimeException. A diagnostic becomes Failed only
                // when it is an error and FailOnLogErrors is set, but it never sets logBlocked, so
                // it cannot trigger StopOnError.
                var step = new StepResult
                {
                    Timestamp = entry.Timestamp,
                    StepName = entry.SourceLabel,
                    StepType = entry.Source switch
                    {
                        DiagnosticEntrySource.Navigation => StepType.Navigation,
                        DiagnosticEntrySource.FocusedControl => StepType.FocusedControl,
                        DiagnosticEntrySource.WindowLifecycle => StepType.WindowLifecycle,
                        _ => StepType.RuntimeException,
                    },
                    State = entry.IsError && _store.Settings.FailOnLogErrors
                        ? StepState.Failed : StepState.Info,
                    Message = entry.Detail != null
                        ? entry.Message + "\n\n" + entry.Detail : entry.Message,
                };
                lock (stepsGate)
                {
                    // The raw entry and its step are added under the same lock so that Diagnostics
                    // and Steps stay in step with each other.
                    run.Diagnostics.Add(entry);
                    run.Steps.Add(step);
                }
                StepCompleted?.Invoke(this, step);
            };
            diagnostics.EntryCaptured += onDiagnostic;
        }

        // Filtering first makes steps.Count the total that Progress reports, and disabled steps
        // leave no trace in the run.
        List<TestStep> steps = testCase.Steps.Where(s => s.Enabled).ToList();

        for (int i = 0; i < steps.Count; i++)
        {
            // Checked before each step so that a cancellation arriving between steps starts no
            // further input.
            if (ct.IsCancellationRequested)
            {
                run.Cancelled = true;
                break;
            }

            var step = steps[i];
            Progress?.Invoke(this, (i + 1, steps.Count, step));

            // Only the final attempt is added to run.Steps; earlier failed attempts are only
            // announced through StepCompleted.
            StepResult result = await ExecuteWithRetriesAsync(project, step, targetWindow, runDir, ct);
            lock (stepsGate)
                run.Steps.Add(result);
            StepCompleted?.Invoke(this, result);

            // Runtime-Ereignisse aus dieser Schrittspanne melden (sofort sichtbar).
            bool logBlocked = false;
            // Draining the log session after every step attributes new log lines to the step that
            // just ran, and the context text names that step in each finding.
            if (logSession != null)
                foreach (var f in ScanLogFindings(logSession, $"nach Schritt „{step.Name}“"))
                {
                    lock (stepsGate)
                        run.Steps.Add(f);
                    StepCompleted?.Invoke(this, f);
                    // A failing log finding stops the run under StopOnError just as a failed step
                    // does, even if the step itself passed.
                    if (f.State == StepState.Failed)
                        logBlocked = true;
                }

            if (ct.IsCancellationRequested)
            {
                run.Cancelled = true;
                break;
            }
            // Without StopOnError the loop continues past failures and the run records every step.
            if ((result.State == StepState.Failed || logBlocked) && _store.Settings.StopOnError)
                break;
        }

        // Log-Schlussrunde: Ereignisse zwischen letztem Schritt und Testende
        if (logSession != null && !ct.IsCancellationRequested)
            foreach (var f in ScanLogFindings(logSession, "nach Testende"))
            {
                // Findings that appear between the last step and the end of the run are added
                // here. This scan is skipped after cancellation.
                lock (stepsGate)
                    run.Steps.Add(f);
                StepCompleted?.Invoke(this, f);
            }

        // Ressourcen-Loop sauber beenden
        metricsCts.Cancel();
        // SafeDelay already swallows cancellation inside the loop; this catch covers any
        // OperationCanceledException that still escapes, so stopping the sampler never fails the
        // run.
        try { await metricsTask; } catch (OperationCanceledException) { }

        // The handler is detached before saving, so no further diagnostics are appended to a run
        // that is about to be written.
        if (diagnostics != null && onDiagnostic != null)
            diagnostics.EntryCaptured -= onDiagnostic;

        run.Finished = DateTime.Now;
        // The OR keeps a Cancelled flag already set by the loop and also records a cancellation
        // that arrived after the loop ended normally.
        run.Cancelled |= ct.IsCancellationRequested;
        // Saved before the report is written, so a failing report cannot lose the results.
        _store.SaveRunResult(runDir, run);

        // Bericht (HTML) neben den Testergebnissen ablegen
        try
        {
            string reportPath = ReportService.WriteHtmlReport(runDir, run);
            // Bericht melden, damit er im Log erscheint
            var reportStep = new StepResult
            {
                StepName = "Bericht", State = StepState.Info,
                Message = "HTML-Bericht: " + reportPath, ScreenshotPath = null
            };
            // The report notice is only raised as an event and is never added to run.Steps, which
            // were already saved above.
            StepCompleted?.Invoke(this, reportStep);
        }
        catch { /* Bericht ist Zusatz – darf den Lauf nicht scheitern lassen */ }

        return run;
    }

    /// <summary>
    /// Misst – unabhängig vom Log-Verzeichnis – in einer kurzen Schleife CPU/RAM/
    /// Threads/Handles/Module des Zielprozesses samt Anzahl der Unterprozesse.
    /// Wird als ResourceMetric-<see cref="StepResult"/> ins Log gemeldet.
    /// </summary>
    private async Task SampleMetricsLoopAsync(RunResult run, int rootPid, object stepsGate, CancellationToken ct)
    {
        // Without a valid process id there is nothing to sample, and the task completes at once.
        if (rootPid <= 0)
            return;
        var sampler = new ProcessMetricsSampler(rootPid);
        // Samples about every 2 s; because SafeDelay swallows cancellation, the token is checked
        // again after each delay so that no sample is taken after stopping.
        while (!ct.IsCancellationRequested)
        {
            await SafeDelay(2000, ct);
            if (ct.IsCancellationRequested)
                break;
            var sample = sampler.Sample();
            // A null sample is skipped and the loop waits for the next interval.
            if (sample == null)
                continue;
            run.Metrics.Add(sample);
            var step = new StepResult
            {
                StepName = "Ressourcen",
                StepType = StepType.ResourceMetric,
                State = StepState.Info,
                Message = $"Laufzeit {ProcessMetricsSampler.FormatUptime(sample.Uptime)} · " +
                          $"CPU {sample.CpuPercent:0.0} % · " +
                          $"RAM {sample.WorkingSetBytes / 1024.0 / 1024.0:0} MB · " +
                          $"{sample.ThreadCount} Threads · {sample.HandleCount} Handles · " +
                          $"{sample.ModuleCount} Module · {sample.SubProcessCount} Unterprozesse",
            };
            // Shares the lock with the step loop because this runs on its own task.
            lock (stepsGate)
                run.Steps.Add(step);
            StepCompleted?.Invoke(this, step);
        }
    }

    /// <summary>Liest im – eigenen – Log-Monitor aufgelaufene Log-Ereignisse (Laufzeitfehler) als Schritte.</summary>
    private IEnumerable<StepResult> ScanLogFindings(LogWatchSession session, string context)
    {
        // This method is a lazy iterator, so ScanNew runs only when the caller enumerates the
        // result, which happens at each call site in RunAsync.
        foreach (LogFindingInfo f in LogMonitorService.ScanNew(session))
        {
            // For example, an excerpt "X" with a note "Y" gives "X\n\nY"; without a note the
            // excerpt stands alone.
            string findingMessage = f.Excerpt + (f.Note != null ? "\n\n" + f.Note : "");
            // Log errors fail the step only when FailOnLogErrors is set; otherwise every finding
            // is informational.
            bool blocks = f.IsError && _store.Settings.FailOnLogErrors;
            yield return new StepResult
            {
                Timestamp = f.When,
                StepName = "Log: " + Path.GetFileName(f.FilePath),
                StepType = StepType.LogEvent,
                State = blocks ? StepState.Failed : StepState.Info,
                Message = "Erkannt " + context + ":\n" + findingMessage,
                LogFilePath = f.FilePath,
            };
        }
    }

    private async Task<StepResult> ExecuteWithRetriesAsync(TestProject project, TestStep step,
        nint targetWindow, string runDir, CancellationToken ct)
    {
        StepResult? result = null;
        // RetryCount 2 gives three attempts; a negative RetryCount is clamped to a single attempt.
        int attempts = Math.Max(1, step.RetryCount + 1);
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            // Each attempt calls ExecuteAsync anew and so gets a fresh StepResult and stopwatch; a
            // retried result is never reused.
            result = await ExecuteAsync(project, step, targetWindow, runDir, ct);
            // Passed, Skipped or Cancelled results end the loop at once, and so does a failure
            // once cancellation has been requested.
            if (result.State != StepState.Failed || ct.IsCancellationRequested)
                break;
            if (attempt < attempts)
            {
                // Failed attempts other than the last are relabelled Retried; for example, with
                // RetryCount 2 the messages read "1/2" and "2/2", and a third failure is returned
                // as Failed.
                result.State = StepState.Retried;
                result.Message += $" – Wiederholung {attempt}/{step.RetryCount}";
                StepCompleted?.Invoke(this, result);
                await SafeDelay(500, ct);
            }
        }
        // attempts is at least 1, so the loop runs at least once and result is set.
        return result!;
    }

    private async Task<StepResult> ExecuteAsync(TestProject project, TestStep step, nint targetWindow,
        string runDir, CancellationToken ct)
    {
        // The duration covers WaitBeforeMs, the action and WaitAfterMs.
        var sw = Stopwatch.StartNew();
        var result = new StepResult { StepName = step.Name, StepType = step.Type };

        try
        {
            if (step.WaitBeforeMs > 0)
                await SafeDelay(step.WaitBeforeMs, ct);
            if (ct.IsCancellationRequested)
            {
                result.State = StepState.Cancelled;
                return result;
            }

            // Step coordinates are offsets from the top-left corner of this rectangle, so the
            // window is looked up again before each step in case it has moved.
            if (!WindowTracker.TryGetRect(targetWindow, out Rectangle rect))
            {
                result.State = StepState.Failed;
                result.Message = "Zielfenster nicht gefunden.";
                return result;
            }

            switch (step.Type)
            {
                case StepType.MouseClick:
                case StepType.MouseDoubleClick:
                case StepType.MouseRightClick:
                {
                    // The anchor search may move the point away from the recorded coordinates;
                    // info records which path was taken.
                    var (cx, cy, info) = ResolveClickPoint(project, step, targetWindow, rect);
                    result.Message = info;
                    if (step.Type == StepType.MouseClick)
                        InputSimulator.LeftClick(cx, cy);
                    else if (step.Type == StepType.MouseDoubleClick)
                        InputSimulator.DoubleClick(cx, cy);
                    else
                        InputSimulator.RightClick(cx, cy);
                    result.State = StepState.Passed;
                    break;
                }
                case StepType.MouseDrag:
                {
                    var (sx, sy, info) = ResolveClickPoint(project, step, targetWindow, rect);
                    // Only the start point can come from the anchor; the end point is always X2/Y2
                    // relative to the window.
                    InputSimulator.Drag(sx, sy, rect.Left + step.X2, rect.Top + step.Y2);
                    result.Message = info;
                    result.State = StepState.Passed;
                    break;
                }
                case StepType.MouseScroll:
                    // Scrolling uses the plain coordinates and never the anchor search.
                    InputSimulator.Scroll(rect.Left + step.X, rect.Top + step.Y, step.ScrollDelta);
                    result.State = StepState.Passed;
                    break;
                case StepType.TypeText:
                    InputSimulator.TypeText(ReplacePlaceholders(step.Text));
                    result.State = StepState.Passed;
                    break;
                case StepType.KeyPress:
                    InputSimulator.PressKey(step.Key);
                    result.State = StepState.Passed;
                    break;
                case StepType.Wait:
                    // A Wait step uses WaitAfterMs as its length (at least 1 ms) and returns here,
                    // so the delay after the switch is not added a second time.
                    await SafeDelay(Math.Max(step.WaitAfterMs, 1), ct);
                    result.State = ct.IsCancellationRequested ? StepState.Cancelled : StepState.Passed;
                    return FinishNow(result, sw);

                case StepType.WaitForImage:
                    await ExecuteWaitForImage(project, step, targetWindow, runDir, result, ct);
                    break;

                case StepType.AssertImage:
                    await ExecuteAssertImage(project, step, targetWindow, runDir, result, ct);
                    break;

                case StepType.AiAssert:
                    await ExecuteAiAssert(step, targetWindow, runDir, result, ct);
                    break;
            }

            // The pause after the action is skipped once cancellation is requested.
            if (step.WaitAfterMs > 0 && !ct.IsCancellationRequested)
                await SafeDelay(step.WaitAfterMs, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from awaited calls that do throw (such as the AI calls, which get the
            // token) ends up here.
            result.State = StepState.Cancelled;
            result.Message = "Abgebrochen.";
        }
        catch (Exception ex)
        {
            // Any other exception from input, capture or AI calls becomes a failed step with the
            // exception text, so one step cannot end the run.
            result.State = StepState.Failed;
            result.Message = ex.Message;
        }

        return FinishNow(result, sw);
    }

    private static StepResult FinishNow(StepResult result, Stopwatch sw)
    {
        sw.Stop();
        result.Duration = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Bestimmt die Klickposition: bevorzugt über die Anker-Bildsuche (robust gegen
    /// Positionsverschiebungen im Zielprüfling), sonst Koordinaten-Fallback.
    /// </summary>
    private (int X, int Y, string Info) ResolveClickPoint(TestProject project, TestStep step,
        nint targetWindow, Rectangle rect)
    {
        int fallbackX = rect.Left + step.X;
        int fallbackY = rect.Top + step.Y;

        // The anchor search runs only when it is enabled globally and the step has an anchor
        // image; otherwise the recorded coordinates are used.
        if (!_store.Settings.UseAnchorSearch || string.IsNullOrEmpty(step.AnchorImage))
            return (fallbackX, fallbackY, "Koordinaten");

        using Bitmap? anchor = _store.LoadAsset(project.Name, step.AnchorImage);
        if (anchor == null)
            return (fallbackX, fallbackY, "Koordinaten (Anker fehlt)");

        using Bitmap? screen = ScreenCapture.CaptureWindow(targetWindow);
        if (screen == null)
            return (fallbackX, fallbackY, "Koordinaten (kein Screenshot)");

        double minScore = _store.Settings.AnchorMinScore;

        // 1. Suche in der Umgebung der erwarteten Position (schnell + präzise)
        int expX = step.X - step.AnchorOffsetX;
        int expY = step.Y - step.AnchorOffsetY;
        // Searches a margin of 160 px on each side of the expected anchor. For example, with expX
        // 280 and an anchor 40 px wide, the region spans x 120 to 480.
        var around = new Rectangle(expX - 160, expY - 160,
            anchor.Width + 320, anchor.Height + 320);
        MatchResult m = ImageMatcher.FindTemplate(screen, anchor, minScore, around);

        // 2. Fallback: gesamtes Zielfenster
        if (!m.Found)
            m = ImageMatcher.FindTemplate(screen, anchor, minScore);

        // For example, rect.Left 100, match X 290 and offset 20 click at 410, compared with a
        // fallback of 400.
        if (m.Found)
            return (rect.Left + m.X + step.AnchorOffsetX, rect.Top + m.Y + step.AnchorOffsetY,
                $"Anker gefunden (Score {m.Score:0.00})");
        return (fallbackX, fallbackY, $"Anker nicht gefunden (best {m.Score:0.00}) – Koordinaten-Fallback");
    }

    private async Task ExecuteWaitForImage(TestProject project, TestStep step, nint targetWindow,
        string runDir, StepResult result, CancellationToken ct)
    {
        using Bitmap? baseline = _store.LoadAsset(project.Name, step.BaselineImage);
        if (baseline == null)
        {
            result.State = StepState.Failed;
            result.Message = "Referenzbild fehlt.";
            return;
        }

        // The wait lasts at least 500 ms; with TimeoutMs 200 the region is still polled for 500
        // ms.
        DateTime deadline = DateTime.Now.AddMilliseconds(Math.Max(step.TimeoutMs, 500));
        // If no capture ever succeeds, the timeout message reports a difference of 100.
        double lastDiff = 100;

        while (DateTime.Now < deadline && !ct.IsCancellationRequested)
        {
            using Bitmap? actual = ScreenCapture.CaptureWindowRegion(targetWindow,
                step.RegionX, step.RegionY, step.RegionW, step.RegionH);
            if (actual != null)
            {
                var r = ImageMatcher.CompareRegion(baseline, actual);
                lastDiff = r.DiffPercent;
                if (r.Matches(step.TolerancePercent))
                {
                    result.State = StepState.Passed;
                    result.Message = $"Bildzustand erreicht (Abweichung {r.DiffPercent:0.0}%).";
                    result.ScreenshotPath = SaveShot(runDir, step, actual);
                    return;
                }
            }
            // The region is polled about every 250 ms until it matches, the deadline passes or the
            // run is cancelled.
            await SafeDelay(250, ct);
        }

        // On timeout a fresh capture is taken so that the result shows the last state of the
        // region.
        result.State = ct.IsCancellationRequested ? StepState.Cancelled : StepState.Failed;
        result.Message = $"Timeout nach {step.TimeoutMs} ms (letzte Abweichung {lastDiff:0.0}%).";
        using Bitmap? last = ScreenCapture.CaptureWindowRegion(targetWindow,
            step.RegionX, step.RegionY, step.RegionW, step.RegionH);
        if (last != null)
            result.ScreenshotPath = SaveShot(runDir, step, last);
    }

    private async Task ExecuteAssertImage(TestProject project, TestStep step, nint targetWindow,
        string runDir, StepResult result, CancellationToken ct)
    {
        using Bitmap? baseline = _store.LoadAsset(project.Name, step.BaselineImage);
        if (baseline == null)
        {
            result.State = StepState.Failed;
            result.Message = "Referenzbild fehlt.";
            return;
        }

        using Bitmap? actual = ScreenCapture.CaptureWindowRegion(targetWindow,
            step.RegionX, step.RegionY, step.RegionW, step.RegionH);
        if (actual == null)
        {
            result.State = StepState.Failed;
            result.Message = "Screenshot fehlgeschlagen.";
            return;
        }

        // createDiffImage produces DiffImage. It is disposed on both branches below; on failure it is
        // saved first.
        var cmp = ImageMatcher.CompareRegion(baseline, actual, createDiffImage: true);
        // The actual capture is always saved, whether the comparison passes or fails.
        result.ScreenshotPath = SaveShot(runDir, step, actual);
        result.BaselinePath = _store.AssetPath(project.Name, step.BaselineImage);

        if (cmp.Matches(step.TolerancePercent))
        {
            result.State = StepState.Passed;
            result.Message = $"Übereinstimmung (Abweichung {cmp.DiffPercent:0.00}% ≤ {step.TolerancePercent}%).";
            cmp.DiffImage?.Dispose();
        }
        else
        {
            result.State = StepState.Failed;
            result.Message = $"Abweichung {cmp.DiffPercent:0.00}% > Toleranz {step.TolerancePercent}%.";
            if (cmp.DiffImage != null)
            {
                // Unlike screenshots, the diff file name has no time part.
                string diffPath = Path.Combine(runDir, $"{Sanitize(step.Name)}_diff.png");
                cmp.DiffImage.Save(diffPath, System.Drawing.Imaging.ImageFormat.Png);
                cmp.DiffImage.Dispose();
                result.DiffImagePath = diffPath;
            }

            // KI-Ursachenanalyse nur bei Abweichung (eigener Schalter).
            if (_store.Settings.AiFailureAnalysis && _ai.IsConfigured && !ct.IsCancellationRequested)
            {
                // Exceptions from the analysis, cancellation included, are caught and stored as
                // text; the step stays Failed rather than becoming Cancelled.
                try
                {
                    result.AiAnalysis = await _ai.AnalyzeFailureAsync(baseline, actual, step.Name, ct);
                }
                catch (Exception ex)
                {
                    result.AiAnalysis = "KI-Analyse fehlgeschlagen: " + ex.Message;
                }
            }
        }
    }

    private async Task ExecuteAiAssert(TestStep step, nint targetWindow, string runDir,
        StepResult result, CancellationToken ct)
    {
        // A missing AI configuration skips the step rather than failing it.
        if (!_ai.IsConfigured)
        {
            result.State = StepState.Skipped;
            result.Message = "Übersprungen – kein API-Key konfiguriert.";
            return;
        }

        using Bitmap? shot = step.RegionW > 0 && step.RegionH > 0
            ? ScreenCapture.CaptureWindowRegion(targetWindow, step.RegionX, step.RegionY, step.RegionW, step.RegionH)
            : ScreenCapture.CaptureWindow(targetWindow);
        if (shot == null)
        {
            result.State = StepState.Failed;
            result.Message = "Screenshot fehlgeschlagen.";
            return;
        }

        result.ScreenshotPath = SaveShot(runDir, step, shot);
        // step.Text holds the statement to check. Exceptions from VerifyAsync are not caught here
        // and reach ExecuteAsync, which marks the step Failed.
        AiVerdict verdict = await _ai.VerifyAsync(shot, step.Text, ct);
        result.State = verdict.Passed ? StepState.Passed : StepState.Failed;
        result.Message = verdict.Reason;
    }

    private static string SaveShot(string runDir, TestStep step, Bitmap bmp)
    {
        // _fff behält den Millisekunden-Anteil – sonst würden zwei Assert-Schritte,
        // die innerhalb derselben Sekunde einen Screenshot erzeugen, denselben
        // Dateinamen bekommen und die erste Aufnahme mit der zweiten überschreiben.
        string name = $"{Sanitize(step.Name)}_{DateTime.Now:HHmmss_fff}.png";
        string path = Path.Combine(runDir, name);
        // Saved into runDir as PNG; the returned path is what results store.
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    private static string ReplacePlaceholders(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        // DateTime.Now is read separately for each placeholder, while the single GUID makes every
        // #RNDID# in one value the same 10 hex characters.
        return value
            .Replace("#DATETIME#", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
            .Replace("#DATE#", DateTime.Now.ToString("dd.MM.yyyy"))
            .Replace("#TIME#", DateTime.Now.ToString("HH:mm:ss"))
            .Replace("#RNDID#", Guid.NewGuid().ToString("N").Substring(0, 10));
    }

    private static async Task SafeDelay(int ms, CancellationToken ct)
    {
        // Swallows cancellation and simply returns early, so callers must check the token
        // themselves afterwards.
        try { await Task.Delay(ms, ct); }
        catch (OperationCanceledException) { }
    }

    private static string Sanitize(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Replaces each invalid character with an underscore and keeps the length; for example,
        // "A/B" becomes "A_B".
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
