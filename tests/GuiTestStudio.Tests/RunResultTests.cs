using GuiTestStudio.Models;
using Xunit;

namespace GuiTestStudio.Tests;

public class RunResultTests
{
    private static RunResult Run(params StepState[] states) =>
        new() { Steps = states.Select(s => new StepResult { State = s }).ToList() };

    [Fact]
    public void Passed_FailsOnCancelOrFailedStep_OnlyThen()
    {
        // An empty run passes; Skipped, Retried and Info steps don't fail one.
        Assert.True(Run().Passed);
        Assert.True(Run(StepState.Passed, StepState.Skipped, StepState.Retried, StepState.Info).Passed);
        Assert.False(Run(StepState.Passed, StepState.Failed).Passed);
        var cancelled = Run(StepState.Passed);
        // Cancelling alone fails an all-passed run.
        cancelled.Cancelled = true;
        Assert.False(cancelled.Passed);
    }
}
