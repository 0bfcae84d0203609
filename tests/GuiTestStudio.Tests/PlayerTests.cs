using GuiTestStudio.Models;
using GuiTestStudio.Services;
using Xunit;

namespace GuiTestStudio.Tests;

public class PlayerTests
{
    [Fact]
    public async Task FailedStepIsRetriedOnceStopsTheRunAndLandsInResultAndReport()
    {
        var store = new ProjectStore();
        store.Settings.ProjectsPath = TestEnvironment.NewTempDir();
        store.Settings.StopOnError = true;
        string logFile = Path.Combine(TestEnvironment.NewTempDir(), "app.log");
        File.WriteAllText(logFile, "Start\n");
        var testCase = new TestCase
        {
            Name = "Ablauf",
            Steps =
            {
                new TestStep { Type = StepType.MouseClick, Name = "Klick <OK> & weiter", RetryCount = 1 },
                new TestStep { Type = StepType.Wait, Name = "Nie ausgeführt" },
            },
        };
        var project = new TestProject { Name = "Wiedergabe", LogDirectory = Path.GetDirectoryName(logFile)!, TestCases = { testCase } };

        var player = new Player(store, new AiService(store));
        var completed = new List<StepResult>();
        player.StepCompleted += (_, r) =>
        {
            completed.Add(r);
            // The target app logs an error while the run goes on.
            if (r.State == StepState.Retried)
                File.AppendAllText(logFile, "ERROR Verbindung verloren\n");
        };

        RunResult run = await player.RunAsync(project, testCase, 0, null, CancellationToken.None);

        StepResult retried = Assert.Single(completed, r => r.State == StepState.Retried);
        Assert.StartsWith("Zielfenster nicht gefunden.", retried.Message);
        StepResult first = Assert.Single(run.Steps, r => r.StepName == testCase.Steps[0].Name);
        Assert.Equal(StepState.Failed, first.State);
        Assert.Equal("Zielfenster nicht gefunden.", first.Message);
        Assert.DoesNotContain(completed, r => r.StepName == "Nie ausgeführt");
        StepResult log = Assert.Single(run.Steps, r => r.StepType == StepType.LogEvent);
        Assert.Equal(StepState.Failed, log.State);
        Assert.Contains("Verbindung verloren", log.Message);

        string reportPath = completed.Single(r => r.StepName == "Bericht").Message["HTML-Bericht: ".Length..];
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(reportPath)!, "result.json")));
        string html = File.ReadAllText(reportPath);
        Assert.Contains("Klick &lt;OK&gt; &amp; weiter", html);
        Assert.DoesNotContain("<OK>", html);
    }
}
