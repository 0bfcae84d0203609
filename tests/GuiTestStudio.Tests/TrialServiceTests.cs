using System.Globalization;
using GuiTestStudio.Services;
using Xunit;

namespace GuiTestStudio.Tests;

/// <summary>Both cases share the first-start file, so they stay in this one class (run in turn).</summary>
public class TrialServiceTests
{
    [Fact]
    public void FirstStart_Gives14Days_NotRestricted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TrialService.FirstStartFile)!);
        // Removing the file makes this a first start; the constructor recreates it and grants the
        // full 14 days.
        File.Delete(TrialService.FirstStartFile);

        var trial = new TrialService();

        Assert.Equal(14, trial.DaysRemaining);
        Assert.False(trial.IsRestricted);
        Assert.True(File.Exists(TrialService.FirstStartFile));
    }

    [Fact]
    public void FirstStartFifteenDaysBack_GivesZeroDays_Restricted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TrialService.FirstStartFile)!);
        // 14 - 15 = -1 days, which must clamp to 0 and restrict the trial.
        File.WriteAllText(TrialService.FirstStartFile, DateTime.Today.AddDays(-15).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        var trial = new TrialService();

        Assert.Equal(0, trial.DaysRemaining);
        Assert.True(trial.IsRestricted);
    }
}
