using System.Drawing;
using System.Drawing.Imaging;

namespace GuiTestStudio.Native;

/// <summary>Screen-Snapshots aus einem Bildschirmbereich oder aus dem Bereich eines Fensters.</summary>
public static class ScreenCapture
{
    /// <summary>Screen-Snapshot aus einem freien Bildschirmbereich (absolute Desktop-Koordinaten).</summary>
    public static Bitmap CaptureRegion(int x, int y, int width, int height)
    {
        // Clamps to at least 1 pixel because a Bitmap cannot be created with zero or negative
        // size; a 0×0 request yields a 1×1 capture.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        try
        {
            using var g = Graphics.FromImage(bmp);
            // Copies from absolute desktop coordinates, so pixels of any window overlapping the area
            // are captured too, not only the target window.
            g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(width, height), CopyPixelOperation.SourceCopy);
            return bmp;
        }
        catch
        {
            // The screen cannot be copied, e.g. while the workstation is locked: the bitmap is
            // released before the error goes on to the caller.
            bmp.Dispose();
            throw;
        }
    }

    /// <summary>Bildschirmbereich des kompletten Zielfensters aufnehmen.</summary>
    public static Bitmap? CaptureWindow(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hWnd, out var r))
        {
            return null;
        }

        // GetWindowRect gives right/bottom edges, so size is the difference; e.g. Left 100, Right
        // 900 gives width 800.
        var w = r.Right - r.Left;
        var h = r.Bottom - r.Top;
        // A minimized or collapsed window can report an empty rectangle; returns null rather than
        // capturing a clamped 1×1 image.
        if (w <= 0 || h <= 0)
        {
            return null;
        }

        return CaptureRegion(r.Left, r.Top, w, h);
    }

    /// <summary>Ein Bereich RELATIV zum Zielfenster.</summary>
    public static Bitmap? CaptureWindowRegion(IntPtr hWnd, int relX, int relY, int width, int height)
    {
        if (hWnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hWnd, out var r))
        {
            return null;
        }

        // Offsets are added to the window's current top-left, so the captured area follows the
        // window if it moves. Width and height are not checked against the window size.
        return CaptureRegion(r.Left + relX, r.Top + relY, width, height);
    }
}
