using System.Windows.Automation;
using GuiTestStudio.Native;

namespace GuiTestStudio.Services;

/// <summary>
/// Watches the foreground window of the monitored process tree and reports navigation/dialog
/// events (title changes). Deliberately not a full readiness/idle detector – those do not exist
/// for arbitrary applications, so we only surface what is unambiguously observable.
/// </summary>
public sealed class NavigationTracker
{
    private readonly int _rootProcessId;
    private string? _lastTitle;

    public NavigationTracker(int rootProcessId) => _rootProcessId = rootProcessId;

    /// <summary>Returns the new title if the foreground window belongs to the monitored tree and visibly changed.</summary>
    public string? Poll()
    {
        // A PID of 0 or less is never polled and always reports nothing.
        if (_rootProcessId <= 0) return null;

        nint hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == nint.Zero) return null;

        NativeMethods.GetWindowThreadProcessId(hwnd, out uint fgPid);
        // Child processes count too, so dialogs opened by helper processes of the application are
        // reported.
        bool ours = fgPid == (uint)_rootProcessId || ProcessTree.GetDescendantPids(_rootProcessId).Contains((int)fgPid);
        if (!ours) return null;

        string title = WindowTracker.GetWindowTitle(hwnd);
        // Only changes are reported; the first poll on one of our windows always returns its title
        // because _lastTitle starts null.
        if (title == _lastTitle) return null;
        _lastTitle = title;
        return title;
    }
}
