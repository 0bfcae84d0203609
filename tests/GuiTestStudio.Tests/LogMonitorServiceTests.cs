using GuiTestStudio.Services;
using Xunit;

namespace GuiTestStudio.Tests;

public class LogMonitorServiceTests
{
    private static (LogWatchSession Session, string Log) StartOn(string before, string? keywords = null, int pid = 0)
    {
        string dir = TestEnvironment.NewTempDir();
        string log = Path.Combine(dir, "app.log");
        File.WriteAllText(log, before);
        return (LogMonitorService.Start(dir, "*.log", false, keywords, pid)!, log);
    }

    [Fact]
    public void ReportsOnlyAppendedText_ExceptionWithFramesAsOneFinding()
    {
        var (session, log) = StartOn("error: schon vorher da\n");
        File.AppendAllText(log, "info: alles gut\nUnhandled exception: System.InvalidOperationException: kaputt\n   at A.B()\n   at C.D()\ninfo: weiter\n");

        var finding = Assert.Single(LogMonitorService.ScanNew(session));
        Assert.True(finding.IsError);
        Assert.Equal(3, finding.Excerpt.Split(Environment.NewLine).Length);
        Assert.Contains("at C.D()", finding.Excerpt);
        Assert.Empty(LogMonitorService.ScanNew(session));
    }

    [Fact]
    public void OtherPidIsNoError_TargetPidIsError_CustomKeywordFound()
    {
        var (session, log) = StartOn("", keywords: "Timeout;Zeitlimit", pid: 1234);
        File.AppendAllText(log, "error in pid 4242\nerror in pid 1234\nTimeout beim Laden\nnichts Besonderes\n");

        var findings = LogMonitorService.ScanNew(session);
        Assert.Equal(3, findings.Count);
        Assert.False(findings[0].IsError);
        Assert.Contains("4242", findings[0].Note);
        Assert.True(findings[1].IsError);
        Assert.Null(findings[1].Note);
        Assert.True(findings[2].IsError);
        Assert.StartsWith("Timeout", findings[2].Excerpt);
    }

    [Fact]
    public void TruncatedFileIsReread_MoreThan20FindingsAreCapped()
    {
        var (session, log) = StartOn("info: eine lange Zeile ohne Befund, die später gekürzt wird\n");
        File.WriteAllText(log, "fatal: neu\n");
        Assert.Equal("fatal: neu", Assert.Single(LogMonitorService.ScanNew(session)).Excerpt);

        File.AppendAllLines(log, Enumerable.Range(1, 25).Select(i => $"error {i}"));
        var findings = LogMonitorService.ScanNew(session);
        Assert.Equal(21, findings.Count);
        Assert.All(findings.Take(20), f => Assert.True(f.IsError));
        Assert.False(findings[20].IsError);
        Assert.StartsWith("5 weitere", findings[20].Excerpt);
    }
}
