using System.Collections.Concurrent;
using System.Diagnostics;
using GuiTestStudio.Models;
using GuiTestStudio.Services;
using Xunit;

namespace GuiTestStudio.Tests;

public class DiagnosticsMonitorTests
{
    [Fact]
    public void EndedProcessIsReported_AppendedLogErrorComesAsLogEntry()
    {
        using var ended = Process.Start("true")!;
        ended.WaitForExit();
        string dir = TestEnvironment.NewTempDir();
        string log = Path.Combine(dir, "app.log");
        File.WriteAllText(log, "error: schon vorher da\n");

        var entries = new ConcurrentQueue<DiagnosticEntry>();
        using var monitor = new DiagnosticsMonitor(ended.Id, new TestProject { LogDirectory = dir },
            enableDotNetExceptions: true, enableDebuggerAttach: false);
        monitor.EntryCaptured += (_, e) => entries.Enqueue(e);
        File.AppendAllText(log, "error: Verbindung verloren\n");

        // The runtime poll repeats every 5 s, the log poll every 2 s.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline
               && !(entries.Any(e => e.Source == DiagnosticEntrySource.Runtime) && entries.Any(e => e.Source == DiagnosticEntrySource.Log)))
            Thread.Sleep(100);

        Assert.Contains(entries, e => e.Source == DiagnosticEntrySource.Runtime && e.IsError && e.Message == "Zielprozess ist beendet.");
        var logEntry = Assert.Single(entries, e => e.Source == DiagnosticEntrySource.Log);
        Assert.True(logEntry.IsError);
        Assert.Equal("Log: app.log", logEntry.Message);
        Assert.Contains("Verbindung verloren", logEntry.Detail);
    }
}
