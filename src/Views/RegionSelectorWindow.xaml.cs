/*
 * Lets the user drag a rectangle over another window and returns it in screen pixels. SelectRegion
 * reads the target's rectangle, activates the target, and opens this window modally on top of it,
 * dividing the physical rectangle by the DPI scale. Mouse down starts a drag and captures the
 * mouse, moves resize Rubber on RootCanvas, and mouse up converts both corners to screen
 * coordinates and closes the dialog. Escape closes it with no result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GuiTestStudio.Native;
using WpfPoint = System.Windows.Point;

namespace GuiTestStudio.Views;

/// <summary>
/// Overlay-Fenster über einem Zielfenster zum Aufziehen eines Rechtecks mit der Maus; das Ergebnis wird in
/// Bildschirmpixeln geliefert. Escape bricht ab.
/// </summary>
public partial class RegionSelectorWindow : Window
{
    /// <summary>
    /// Drag start in RootCanvas coordinates; it is only meaningful while _dragging is true.
    /// </summary>
    private WpfPoint _start;
    private bool _dragging;

    /// <summary>
    /// Stays null after Escape or after a drag no larger than 4 pixels in either direction.
    /// </summary>
    public System.Drawing.Rectangle? Result { get; private set; }

    public RegionSelectorWindow(System.Drawing.Rectangle targetPhysicalRect, double dpiScale)
    {
        InitializeComponent();
        // Physical pixels become WPF units. At scale 1.5, a target at x 300 gives Left 200.
        Left = targetPhysicalRect.Left / dpiScale;
        Top = targetPhysicalRect.Top / dpiScale;
        Width = targetPhysicalRect.Width / dpiScale;
        Height = targetPhysicalRect.Height / dpiScale;

        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Result = null;
                DialogResult = false;
            }
        };
    }

    /// <param name="targetWindow">Handle des Zielfensters, über dem das Rechteck aufgezogen werden soll.</param>
    public static System.Drawing.Rectangle? SelectRegion(nint targetWindow)
    {
        if (!WindowTracker.TryGetRect(targetWindow, out var targetRect))
            return null;
        // Zielfenster zuerst in den Vordergrund holen, bevor das Overlay darübergelegt wird.
        WindowTracker.Activate(targetWindow);
        Thread.Sleep(150); // kurz Zeit, bis das Zielfenster nach vorn gekommen ist

        // 96 DPI is 100 %, so 144 gives a scale of 1.5. The floor of 0.5 keeps a DPI of 0 from
        // causing a division by zero in the constructor.
        double dpiScale = Math.Max(0.5, NativeMethods.GetDpiForWindow(targetWindow) / 96.0);
        var win = new RegionSelectorWindow(targetRect, dpiScale);
        win.ShowDialog();
        return win.Result;
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(RootCanvas);
        _dragging = true;
        Rubber.Visibility = Visibility.Visible;
        UpdateRubber(_start, _start);
        // Capture keeps the mouse-up coming to this window even when the pointer leaves it, so the
        // drag can still end.
        CaptureMouse();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
            return;
        UpdateRubber(_start, e.GetPosition(RootCanvas));
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging)
            return;

        _dragging = false;
        ReleaseMouseCapture();
        var end = e.GetPosition(RootCanvas);

        // PointToScreen yields device pixels, which matches the units of the physical rectangle
        // the window was placed from.
        var startScreen = PointToScreen(_start);
        var endScreen = PointToScreen(end);

        var x = (int)Math.Min(startScreen.X, endScreen.X);
        var y = (int)Math.Min(startScreen.Y, endScreen.Y);
        var w = (int)Math.Abs(endScreen.X - startScreen.X);
        var h = (int)Math.Abs(endScreen.Y - startScreen.Y);

        // A plain click gives width and height 0, so Result is null. DialogResult false still
        // closes the window.
        Result = (w > 4 && h > 4) ? new System.Drawing.Rectangle(x, y, w, h) : null;
        DialogResult = Result.HasValue;
    }

    private void UpdateRubber(WpfPoint a, WpfPoint b)
    {
        Canvas.SetLeft(Rubber, Math.Min(a.X, b.X));
        Canvas.SetTop(Rubber, Math.Min(a.Y, b.Y));
        Rubber.Width = Math.Abs(b.X - a.X);
        Rubber.Height = Math.Abs(b.Y - a.Y);
    }
}
