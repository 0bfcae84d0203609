using GuiTestStudio.Native;

namespace GuiTestStudio.Services;

/// <summary>
/// Meldet das Öffnen und Schließen sichtbarer Top-Level-Fenster des Zielprozesses und seiner
/// Unterprozesse – per Polling über EnumWindows.
/// </summary>
public sealed class WindowLifecycleTracker
{
    private readonly int _rootPid;

    // Handle → title at the previous poll; null until the first poll has taken note of the
    // windows already open.
    private Dictionary<IntPtr, string>? _known;

    public WindowLifecycleTracker(int rootPid) => _rootPid = rootPid;

    /// <summary>
    /// Changes since the previous poll: (true, title) for a new window, (false, its last title) for
    /// a vanished one. The first poll only records the windows already open and returns nothing.
    /// </summary>
    public List<(bool Opened, string Title)> Poll()
    {
        var pids = ProcessTree.GetDescendantPids(_rootPid);
        pids.Add(_rootPid);

        var current = new Dictionary<IntPtr, string>();
        NativeMethods.EnumWindows((hWnd, _) =>
        {
            if (NativeMethods.IsWindowVisible(hWnd))
            {
                NativeMethods.GetWindowThreadProcessId(hWnd, out var pid);
                if (pids.Contains((int)pid))
                    current[hWnd] = WindowTracker.GetWindowTitle(hWnd);
            }
            return true;
        }, IntPtr.Zero);

        var changes = new List<(bool Opened, string Title)>();
        if (_known != null)
        {
            // Closings first: a dialog replaced by another within one poll keeps the indent level.
            foreach (var (hWnd, title) in _known)
                if (!current.ContainsKey(hWnd)) changes.Add((false, title));
            foreach (var (hWnd, title) in current)
                if (!_known.ContainsKey(hWnd)) changes.Add((true, title));
        }
        _known = current;
        return changes;
    }
}
