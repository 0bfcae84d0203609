using System.Drawing;
using System.Text.Json;
using GuiTestStudio.Models;
using GuiTestStudio.Services;
using Xunit;

namespace GuiTestStudio.Tests;

public class ProjectStoreTests
{
    private static ProjectStore NewStore()
    {
        var store = new ProjectStore();
        store.Settings.ProjectsPath = TestEnvironment.NewTempDir();
        return store;
    }

    [Fact]
    public void Project_IsSavedListedLoadedRenamedAndDeleted_WithStepTypesAsNumbers()
    {
        var store = NewStore();
        Directory.CreateDirectory(Path.Combine(store.Settings.ProjectsPath, "Kein Projekt"));
        var project = new TestProject { Name = "Alpha" };
        project.TestCases.Add(new TestCase { Steps = { new TestStep { Type = StepType.KeyPress }, new TestStep { Type = StepType.WindowLifecycle } } });
        store.SaveProject(project);

        Assert.Equal(new[] { "Alpha" }, store.ListProjects());
        string json = File.ReadAllText(Path.Combine(store.Settings.ProjectsPath, "Alpha", "project.json"));
        Assert.Contains("\"Type\": 6", json);
        Assert.Contains("\"Type\": 16", json);
        var loaded = store.LoadProject("Alpha")!;
        Assert.Equal(new[] { StepType.KeyPress, StepType.WindowLifecycle }, loaded.TestCases[0].Steps.Select(s => s.Type));

        store.RenameProject("Alpha", "Beta");
        loaded.Name = "Beta";
        store.SaveProject(loaded);
        Assert.Equal(new[] { "Beta" }, store.ListProjects());
        Assert.Null(store.LoadProject("Alpha"));
        Assert.Equal("Beta", store.LoadProject("Beta")!.Name);

        store.DeleteProject("Beta");
        Assert.Empty(store.ListProjects());
    }

    [Fact]
    public void Asset_IsSavedAndLoaded_CleanupKeepsOnlyNamedOnes()
    {
        var store = NewStore();
        using var bmp = new Bitmap(4, 3);
        bmp.SetPixel(1, 1, Color.Red);
        string anchor = store.SaveAsset("P", bmp);
        string baseline = store.SaveAsset("P", bmp);
        string unnamed = store.SaveAsset("P", bmp);

        using (var loaded = store.LoadAsset("P", anchor)!)
        {
            Assert.Equal(new Size(4, 3), loaded.Size);
            Assert.Equal(Color.Red.ToArgb(), loaded.GetPixel(1, 1).ToArgb());
        }
        Assert.Null(store.LoadAsset("P", null));
        Assert.Null(store.LoadAsset("P", "assets/fehlt.png"));

        var project = new TestProject { Name = "P" };
        project.TestCases.Add(new TestCase { Steps = { new TestStep { AnchorImage = anchor } } });
        project.TestCases.Add(new TestCase { Steps = { new TestStep { BaselineImage = baseline } } });
        store.CleanupAssets(project);

        Assert.True(File.Exists(store.AssetPath("P", anchor)));
        Assert.True(File.Exists(store.AssetPath("P", baseline)));
        Assert.False(File.Exists(store.AssetPath("P", unnamed)));
    }

    [Fact]
    public void RunDir_LaterSortsAfterEarlier_AndHoldsResult()
    {
        var store = NewStore();
        string earlier = store.CreateRunDir("P", "Fall 1/2");
        string later = store.CreateRunDir("P", "Fall 1/2");

        Assert.Equal(store.RunsDir("P"), Path.GetDirectoryName(later));
        // Sorted as MainViewModel.OpenNewestReport sorts them: the newest first.
        Assert.Equal(new[] { later, earlier }, Directory.GetDirectories(store.RunsDir("P")).OrderByDescending(d => d));

        store.SaveRunResult(later, new RunResult { TestCaseName = "Fall 1/2" });
        var result = JsonSerializer.Deserialize<RunResult>(File.ReadAllText(Path.Combine(later, "result.json")))!;
        Assert.Equal("Fall 1/2", result.TestCaseName);
    }
}
