/*
 * Holds the outcome of one run. A RunResult names the project and the test case, and gathers step
 * results, timed process metric samples and diagnostic entries. Whether the run passed is derived
 * from the step states rather than stored. Timestamps default to the local DateTime.Now at object
 * creation; a value read from JSON replaces it.
 */
using System.Text.Json.Serialization;

namespace GuiTestStudio.Models;

/// <summary>Status eines ausgeführten Schritts.</summary>
public enum StepState { Passed, Failed, Skipped, Retried, Cancelled, Info }

/// <summary>Ergebnis eines einzelnen Schritts.</summary>
public class StepResult
{
    public StepType StepType { get; set; }
    public string StepName { get; set; } = string.Empty;
    public StepState State { get; set; }
    public string Message { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string? ScreenshotPath { get; set; }
    public string? DiffImagePath { get; set; }
    public string? BaselinePath { get; set; }
    public string? AiAnalysis { get; set; }
    public string? LogFilePath { get; set; }
}

/// <summary>Ergebnis eines kompletten Testlaufs.</summary>
public class RunResult
{
    public string ProjectName { get; set; } = string.Empty;
    public string TestCaseName { get; set; } = string.Empty;
    public DateTime Started { get; set; } = DateTime.Now;
    /// <summary>
    /// Stays null until set, while Started is already filled when the RunResult is created.
    /// </summary>
    public DateTime? Finished { get; set; }
    public bool Cancelled { get; set; }
    public List<StepResult> Steps { get; set; } = new();
    public List<ProcessMetricSample> Metrics { get; set; } = new();
    public List<DiagnosticEntry> Diagnostics { get; set; } = new();
    /// <summary>
    /// A cancelled run never passes. Otherwise only a Failed step makes the run fail, so Skipped,
    /// Retried, Info and even Cancelled step states still count as passing. A run with no steps
    /// passes, because All is true on an empty list.
    /// </summary>
    public bool Passed => !Cancelled && Steps.All(s => s.State != StepState.Failed);
}

/// <summary>Quelle eines Eintrags im Laufzeit-Diagnoseprotokoll.</summary>
public enum DiagnosticEntrySource { Runtime, Log, DotNetException, Debugger, Navigation, FocusedControl, WindowLifecycle }

/// <summary>Ein Eintrag im Laufzeit-Diagnoseprotokoll eines ausgeführten Testschritts.</summary>
public class DiagnosticEntry
{
    public DiagnosticEntrySource Source { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Message { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public bool IsError { get; set; }

    /// <summary>0 = Haupteintrag, 1 = eingerueckte Detailzeile (z. B. Stack-Trace-Zeile).</summary>
    public int IndentLevel { get; set; }

    /// <summary>
    /// Gives a German display label for each source, computed on read and not written to JSON. A
    /// value outside the named members, such as a number cast to the enum, shows its numeric name.
    /// </summary>
    [JsonIgnore]
    public string SourceLabel => Source switch
    {
        DiagnosticEntrySource.Runtime => "Laufzeit",
        DiagnosticEntrySource.Log => "Log",
        DiagnosticEntrySource.DotNetException => ".NET-Exception",
        DiagnosticEntrySource.Debugger => "Debugger",
        DiagnosticEntrySource.Navigation => "Navigation",
        DiagnosticEntrySource.FocusedControl => "Steuerelement",
        DiagnosticEntrySource.WindowLifecycle => "Fenster",
        _ => Source.ToString()
    };
}

/// <summary>Ein Messwert des Zielprozesses fuer einen Zeitpunkt.</summary>
public class ProcessMetricSample
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public double CpuPercent { get; set; }
    public long WorkingSetBytes { get; set; }
    public int SubProcessCount { get; set; }
    public int ThreadCount { get; set; }
    public int HandleCount { get; set; }
    public int ModuleCount { get; set; }
    public TimeSpan Uptime { get; set; }
    public bool Is32BitProcess { get; set; }
}
