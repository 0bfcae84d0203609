using System.Runtime.CompilerServices;

namespace GuiTestStudio.Tests;

/// <summary>
/// Points the user's folders (app data, documents) at a temp folder before any test runs, so
/// settings, projects and the trial start of the tests never touch the real ones.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "GuiTestStudio.Tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives an empty path for a folder that doesn't exist, so both are made here.
        string config = Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    }

    /// <summary>A new empty folder below the test home.</summary>
    public static string NewTempDir()
    {
        string dir = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
