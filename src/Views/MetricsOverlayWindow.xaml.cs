using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using GuiTestStudio.Native;

namespace GuiTestStudio.Views;

public partial class MetricsOverlayWindow : Window
{
    // Cursor-follow offset in physical pixels, placing the overlay below and to the right of the pointer.
    private const int OffsetX = 24;
    private const int OffsetY = 24;

    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOACTIVATE = 0x0010;

    private readonly DispatcherTimer _positionTimer;
    private IntPtr _hwnd;
    private bool _pinned;

    public MetricsOverlayWindow()
    {
        InitializeComponent();

        _positionTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _positionTimer.Tick += (_, _) => Tick();

        SourceInitialized += (_, _) =>
        {
            // The handle exists only from SourceInitialized on, and FollowCursor does nothing
            // while it is zero.
            _hwnd = new WindowInteropHelper(this).Handle;
            // Click-through also takes the window off the alt-tab switcher (WS_EX_TOOLWINDOW)
            // and keeps it from taking focus (WS_EX_NOACTIVATE).
            MakeClickThrough();
            FollowCursor();
            _positionTimer.Start();
        };
        Closed += (_, _) => _positionTimer.Stop();
    }

    private void Tick()
    {
        // The high bit of GetAsyncKeyState means the key is down at the moment it is polled, also
        // while another application has focus and the overlay gets no key messages.
        bool ctrlDown = (NativeMethods.GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
        // Window styles are touched only on a change of Ctrl state, not on every 100 ms tick.
        if (ctrlDown != _pinned)
        {
            _pinned = ctrlDown;
            SetPinned(_pinned);
        }

        if (!_pinned)
        {
            FollowCursor();
        }

        // Alt hides the overlay while held.
        bool altDown = (NativeMethods.GetAsyncKeyState(VK_MENU) & 0x8000) != 0;
        // Opacity is used rather than Hide so the window and its styles stay in place.
        Opacity = altDown ? 0 : 1;
    }

    private void SetPinned(bool pinned)
    {
        int exStyle = NativeMethods.GetWindowLong(_hwnd, GWL_EXSTYLE);
        // Pinning clears click-through and no-activate so the window takes mouse input and focus.
        // Releasing Ctrl restores both while keeping layered and toolwindow.
        NativeMethods.SetWindowLong(_hwnd, GWL_EXSTYLE,
            pinned
                ? exStyle & ~(WS_EX_TRANSPARENT | WS_EX_NOACTIVATE)
                : exStyle | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE);

        // Pinning makes the window interactive. Switching from content-driven sizing to a fixed
        // size lets the resize handle work from the current dimensions, and the exceptions list
        // is no longer limited in height.
        if (pinned)
        {
            // Width and Height are captured before switching to Manual, so the window keeps the
            // size it had under content sizing.
            if (SizeToContent != SizeToContent.Manual)
            {
                double w = ActualWidth;
                double h = ActualHeight;
                SizeToContent = SizeToContent.Manual;
                Width = w;
                Height = h;
            }

            ExceptionsList.MaxHeight = double.PositiveInfinity;
        }

        PinnedHint.Visibility = pinned ? Visibility.Visible : Visibility.Collapsed;
        ResizeThumb.Visibility = pinned ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // MinWidth and MinHeight bound the drag so the window cannot collapse past its minimum.
        Width = Math.Max(MinWidth, Width + e.HorizontalChange);
        Height = Math.Max(MinHeight, Height + e.VerticalChange);
    }

    private void MakeClickThrough()
    {
        int exStyle = NativeMethods.GetWindowLong(_hwnd, GWL_EXSTYLE);
        NativeMethods.SetWindowLong(_hwnd, GWL_EXSTYLE,
            exStyle | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
    }

    private void FollowCursor()
    {
        if (_hwnd == IntPtr.Zero || !NativeMethods.GetCursorPos(out var point)) return;
        // SWP_NOACTIVATE keeps repositioning from stealing focus from the tested application.
        NativeMethods.SetWindowPos(_hwnd, NativeMethods.HWND_TOPMOST,
            point.X + OffsetX, point.Y + OffsetY, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
    }
}
