using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using GuiTestStudio.Native;
using GuiTestStudio.Services;
using WpfPoint = System.Windows.Point;

namespace GuiTestStudio.Views;

/// <summary>
/// Kleine Aufnahmesteuerungs-Palette: wird beim Laden unten mittig im Arbeitsbereich platziert und lässt sich
/// mit der linken Maustaste verschieben.
/// </summary>
public partial class RecordingBarWindow : Window
{
    public RecordingBarWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // The bar is centred horizontally and sits 12 DIPs above the bottom of the work area.
            // ActualWidth and ActualHeight are only known after layout, which is why this runs in
            // Loaded rather than in the constructor.
            Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - ActualWidth) / 2;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight - 12;
        };
        MouseLeftButtonDown += (_, _) =>
        {
            // DragMove throws when the left button is no longer pressed. That case is ignored, and
            // the bar simply does not move.
            try { DragMove(); } catch { /* nicht ziehbar — ignorieren */ }
        };
    }

    /// <summary>Bildschirmrechteck der Palette in Gerätepixeln; leer, falls es nicht ermittelt werden kann.</summary>
    public System.Drawing.Rectangle GetScreenRect()
    {
        try
        {
            // PointToScreen returns device pixels, so the rectangle is in physical pixels rather
            // than WPF units. It throws when the window has no presentation source, and that case
            // yields Rectangle.Empty.
            var topLeft = PointToScreen(new WpfPoint(0, 0));
            var bottomRight = PointToScreen(new WpfPoint(ActualWidth, ActualHeight));
            return new System.Drawing.Rectangle(
                (int)topLeft.X, (int)topLeft.Y,
                (int)(bottomRight.X - topLeft.X), (int)(bottomRight.Y - topLeft.Y));
        }
        catch
        {
            return System.Drawing.Rectangle.Empty;
        }
    }
}
