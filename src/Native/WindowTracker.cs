/*
 * Finds windows of other processes and moves, sizes and raises them through Win32 calls.
 * GetTopLevelWindows builds the candidate list from the process table, and FindByProcessName
 * searches that list. PositionOnTarget uses GetMonitors to pick a monitor before moving the
 * window. No state is kept between calls: each one queries the current windows and monitors
 * afresh. A zero handle yields an empty, zero, false or null result, or no action at all.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace GuiTestStudio.Native;

/// <summary>
/// ToString gives "process — title" text.
/// </summary>
public sealed record TargetWindow(IntPtr Handle, string ProcessName, string Title)
{
    public override string ToString() => $"{ProcessName} — {Title}";
}

public sealed record MonitorInfo(string DeviceName, Rectangle Bounds, bool IsPrimary);

/// <summary>Ermittelt sichtbare Top-Level-Fenster und positioniert ein Zielfenster.</summary>
public static class WindowTracker
{
    /// <summary>Alle sichtbaren Top-Level-Windows mit Prozessnamen und Titel.</summary>
    public static List<TargetWindow> GetTopLevelWindows()
    {
        var list = new List<TargetWindow>();
        // Sorting by process name, ignoring case, fixes the order of the list and so decides which
        // window FindByProcessName returns first. Each process adds at most its main window.
        foreach (var p in Process.GetProcesses().OrderBy(x => x.ProcessName, StringComparer.OrdinalIgnoreCase))
        {
            // Reading the properties of a process that has exited or cannot be accessed can throw;
            // such a process is skipped rather than ending the listing.
            try
            {
                if (p.MainWindowHandle == IntPtr.Zero || string.IsNullOrWhiteSpace(p.MainWindowTitle))
                {
                    continue;
                }

                if (p.Id == Environment.ProcessId) continue;   // GuiTestStudio selbst nicht als Ziel anbieten

                list.Add(new TargetWindow(p.MainWindowHandle, p.ProcessName, p.MainWindowTitle));
            }
            catch
            {
                // Prozess ist nicht (mehr) zugreifbar
            }
        }

        return list;
    }

    /// <summary>
    /// Returns the first window, in GetTopLevelWindows order, whose process name equals the given
    /// one ignoring case. A null or empty titleContains accepts any title; otherwise the title must
    /// contain it ignoring case, e.g. "editor" matches "Text Editor". Returns null when nothing
    /// matches.
    /// </summary>
    public static TargetWindow? FindByProcessName(string processName, string? titleContains = null) =>
        GetTopLevelWindows().FirstOrDefault(w => w.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)
                                                && (string.IsNullOrEmpty(titleContains)
                                                    || w.Title.Contains(titleContains, StringComparison.OrdinalIgnoreCase)));

    public static int GetProcessId(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero)
        {
            return 0;
        }

        NativeMethods.GetWindowThreadProcessId(hWnd, out var pid);
        return (int)pid;
    }

    public static string GetWindowTitle(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero || !NativeMethods.IsWindow(hWnd))
        {
            return string.Empty;
        }

        var len = NativeMethods.GetWindowTextLength(hWnd);
        if (len <= 0)
        {
            return string.Empty;
        }

        // One extra character leaves room for the terminating null, and the capacity is passed as
        // the buffer size.
        var sb = new StringBuilder(len + 1);
        NativeMethods.GetWindowText(hWnd, sb, sb.Capacity);
        return sb.ToString();
    }

    public static bool TryGetRect(IntPtr hWnd, out Rectangle rect)
    {
        rect = default;
        if (hWnd == IntPtr.Zero || !NativeMethods.IsWindow(hWnd) || !NativeMethods.GetWindowRect(hWnd, out var r))
        {
            return false;
        }

        // RECT holds right and bottom edges, so width and height are differences. A window of zero
        // size still fills rect but returns false.
        rect = new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        return rect.Width > 0 && rect.Height > 0;
    }

    /// <summary>
    /// Holt das Zielfenster nach vorne.
    /// <paramref name="width"/>/<paramref name="height"/> &gt; 0 → Fenster wird an seiner aktuellen
    /// Position auf diese Größe gebracht. Bei 0/0 oder fehlenden Werten bleibt die
    /// Ausgangsgröße des Fensters erhalten. Minimierte Fenster werden wiederhergestellt.
    /// </summary>
    public static void Activate(IntPtr hWnd, int? width = null, int? height = null)
    {
        if (hWnd == IntPtr.Zero || !NativeMethods.IsWindow(hWnd))
        {
            return;
        }

        if (NativeMethods.IsIconic(hWnd))
        {
            NativeMethods.ShowWindow(hWnd, NativeMethods.SW_RESTORE);
        }

        // Both values must be above zero; null or zero in either one keeps the current size. The
        // top-left corner stays where it is.
        if (width is > 0 && height is > 0)
        {
            // Sicher wiederherstellen (maximiertes Fenster ließe sich sonst nicht verkleinern).
            NativeMethods.ShowWindow(hWnd, NativeMethods.SW_SHOWNORMAL);

            if (NativeMethods.GetWindowRect(hWnd, out var r))
            {
                NativeMethods.MoveWindow(hWnd, r.Left, r.Top, width.Value, height.Value, true);
            }
        }

        NativeMethods.SetForegroundWindow(hWnd);
    }

    /// <summary>Verfügbare Bildschirme (virtuelle Desktop-Koordinaten).</summary>
    public static List<MonitorInfo> GetMonitors()
    {
        var result = new List<MonitorInfo>();

        // Called once per monitor by EnumDisplayMonitors. cbSize must be set before
        // GetMonitorInfo, a monitor whose info cannot be read is skipped, and returning true
        // continues the enumeration.
        bool Callback(IntPtr hMonitor, IntPtr _, ref NativeMethods.RECT rect, IntPtr __)
        {
            var mi = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
            if (NativeMethods.GetMonitorInfo(hMonitor, ref mi))
            {
                result.Add(new MonitorInfo(
                    mi.szDevice,
                    new Rectangle(mi.rcMonitor.Left, mi.rcMonitor.Top,
                        mi.rcMonitor.Right - mi.rcMonitor.Left, mi.rcMonitor.Bottom - mi.rcMonitor.Top),
                    (mi.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0));
            }

            return true;
        }

        // Zero for both the device context and the clip rectangle enumerates all monitors. The
        // callback runs before the call returns, so result is complete here.
        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, Callback, IntPtr.Zero);
        return result;
    }

    /// <summary>Gerätename des Monitors, auf dem das Fenster gerade liegt (oder null).</summary>
    public static string? GetMonitorDeviceNameForWindow(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero)
        {
            return null;
        }

        // MONITOR_DEFAULTTONEAREST returns the nearest monitor even for a window that lies off
        // every screen.
        var hMon = NativeMethods.MonitorFromWindow(hWnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
        if (hMon == IntPtr.Zero)
        {
            return null;
        }

        var mi = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
        return NativeMethods.GetMonitorInfo(hMon, ref mi) ? mi.szDevice : null;
    }

    /// <summary>
    /// Bringt ein Fenster auf dem gewählten Monitor in den Vordergrund. Maximierte Fenster werden
    /// zuerst wiederhergestellt, da sonst <c>MoveWindow</c> ignoriert wird.
    /// </summary>
    public static void PositionOnTarget(IntPtr hWnd, string? monitorDeviceName, bool fullscreen, int width, int height)
    {
        if (hWnd == IntPtr.Zero || !NativeMethods.IsWindow(hWnd))
        {
            return;
        }

        if (NativeMethods.IsIconic(hWnd))
        {
            NativeMethods.ShowWindow(hWnd, NativeMethods.SW_RESTORE);
        }

        // Without a monitor name, the window is only restored if minimized and then raised;
        // fullscreen, width and height are ignored.
        if (string.IsNullOrEmpty(monitorDeviceName))
        {
            NativeMethods.SetForegroundWindow(hWnd);
            return;
        }

        // Erst wiederherstellen, sonst lassen sich maximierte Fenster nicht verschieben.
        NativeMethods.ShowWindow(hWnd, NativeMethods.SW_SHOWNORMAL);

        var monitors = GetMonitors();
        // The name must match exactly, case included; otherwise the primary monitor, then the
        // first one listed, is used. Target is null only when no monitor was enumerated, and then
        // the window is just raised.
        var target = monitors.FirstOrDefault(m => m.DeviceName == monitorDeviceName)
                     ?? monitors.FirstOrDefault(m => m.IsPrimary)
                     ?? monitors.FirstOrDefault();
        if (target != null)
        {
            if (fullscreen)
            {
                NativeMethods.MoveWindow(hWnd, target.Bounds.Left, target.Bounds.Top,
                    target.Bounds.Width, target.Bounds.Height, true);
            }
            else if (width > 0 && height > 0)
            {
                // Centers the window: on a monitor at Left 1920 with Width 1920, a window 1280
                // wide gets x = 1920 + 320 = 2240. Math.Max places a window larger than the
                // monitor at the monitor's edge.
                var x = target.Bounds.Left + Math.Max(0, (target.Bounds.Width - width) / 2);
                var y = target.Bounds.Top + Math.Max(0, (target.Bounds.Height - height) / 2);
                NativeMethods.MoveWindow(hWnd, x, y, width, height, true);
            }
            else
            {
                // Nur auf den Zielmonitor ziehen, Größe behalten.
                if (NativeMethods.GetWindowRect(hWnd, out var r))
                {
                    // Moves the top-left corner onto the monitor's origin and keeps the size read
                    // just before.
                    NativeMethods.MoveWindow(hWnd, target.Bounds.Left, target.Bounds.Top,
                        r.Right - r.Left, r.Bottom - r.Top, true);
                }
            }
        }

        NativeMethods.SetForegroundWindow(hWnd);
    }
}
