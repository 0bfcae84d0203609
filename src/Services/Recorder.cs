using System.Drawing;
using System.Text;
using GuiTestStudio.Models;
using GuiTestStudio.Native;

namespace GuiTestStudio.Services;

/// <summary>
/// Zeichnet Maus- und Tastatureingaben des Benutzers als Testschritte auf, relativ zur linken
/// oberen Ecke des Zielfensters. ESC fordert den Stopp an, F8 einen Bild-Checkpoint, F9 eine
/// KI-Prüfung; diese drei Tasten werden nicht aufgezeichnet.
/// </summary>
public sealed class Recorder : IDisposable
{
    /// <summary>Maximum movement in pixels for a press and release to count as a click.</summary>
    private const int ClickTolerance = 4;
    private const int VK_ESCAPE = 0x1B, VK_CAPITAL = 0x14, VK_F8 = 0x77, VK_F9 = 0x78;

    private readonly ProjectStore _store;
    private readonly object _lock = new();
    private readonly List<TestStep> _steps = new();
    // Keys held down, tracked from the hook's own events: the thread's GetKeyState is not updated
    // while the input goes to another program.
    private readonly HashSet<int> _held = new();
    private InputHook? _hook;
    private SynchronizationContext? _sync;
    private string _projectName = string.Empty;
    private nint _window;
    private bool _suspended;
    private bool _capsLock;
    private TestStep? _pendingText;

    // The button currently pressed (None when its press is not recorded), with its point at button
    // down in screen and window coordinates, and the anchor captured there.
    private MouseHookButton _pressed;
    private Point _downScreen, _downRel;
    private long _downTicks;
    private Bitmap? _downAnchor;

    // The last recorded click, which a second click on the same spot turns into a double click.
    private TestStep? _lastClick;
    private Point _lastClickScreen;
    private long _lastClickTicks;

    public Recorder(ProjectStore store) => _store = store;

    /// <summary>Bildschirmbereiche, deren Mauseingaben nicht aufgezeichnet werden (die Aufnahmeleiste).</summary>
    public Func<List<Rectangle>>? ExcludedAreas { get; set; }

    public event EventHandler<TestStep>? StepRecorded;
    public event EventHandler? StopRequested;
    public event EventHandler? CheckpointRequested;
    public event EventHandler? AiCheckRequested;

    /// <summary>Die bisher aufgezeichneten Schritte in ihrer Reihenfolge (Kopie).</summary>
    public IReadOnlyList<TestStep> RecordedSteps
    {
        get { lock (_lock) return _steps.ToList(); }
    }

    /// <summary>Installiert die Hooks; muss auf dem UI-Thread laufen, dessen Nachrichtenschleife sie bedient.</summary>
    public void Start(string projectName, nint targetWindow)
    {
        _projectName = projectName;
        _window = targetWindow;
        _sync = SynchronizationContext.Current;
        _capsLock = (NativeMethods.GetKeyState(VK_CAPITAL) & 1) != 0;
        _hook = new InputHook();
        _hook.KeyEvent += OnKey;
        _hook.MouseEvent += OnMouse;
        _hook.Install(keyboard: true, mouse: true);
    }

    /// <summary>Schließt einen offenen Texteingabe-Schritt ab und entfernt die Hooks.</summary>
    public void Stop()
    {
        _hook?.Dispose();
        _hook = null;
        ClosePendingText();
        _downAnchor?.Dispose();
        _downAnchor = null;
    }

    public void Suspend() => _suspended = true;

    public void Resume() => _suspended = false;

    /// <summary>Fügt einen während der Aufnahme erstellten Schritt (Checkpoint, KI-Prüfung) an seiner Stelle ein.</summary>
    public void AddStep(TestStep step) => Add(step);

    public void Dispose() => Stop();

    private void OnKey(object? sender, KeyHookEventArgs e)
    {
        if (!e.IsDown)
        {
            _held.Remove(e.VkCode);
            return;
        }
        bool repeat = !_held.Add(e.VkCode);
        if (_suspended)
            return;
        int vk = e.VkCode;
        if (vk is VK_ESCAPE or VK_F8 or VK_F9)
        {
            // Raised after the hook callback has returned: the handlers unhook or open modal windows.
            if (!repeat)
                Post(vk == VK_ESCAPE ? StopRequested : vk == VK_F8 ? CheckpointRequested : AiCheckRequested);
            return;
        }
        if (vk == VK_CAPITAL)
        {
            // Caps Lock only changes the letters typed, which the text steps keep as they are.
            if (!repeat)
                _capsLock = !_capsLock;
            return;
        }
        if (vk is 0x10 or 0x11 or 0x12 or >= 0xA0 and <= 0xA5 or 0x5B or 0x5C)
            return; // a modifier alone is no step

        bool shift = IsHeld(0x10, 0xA0, 0xA1), ctrl = IsHeld(0x11, 0xA2, 0xA3);
        bool alt = IsHeld(0x12, 0xA4, 0xA5), win = IsHeld(0x5B, 0x5C);
        if (!ctrl && !alt && !win && ToChar(vk, shift) is char c)
        {
            lock (_lock)
            {
                _pendingText ??= new TestStep { Type = StepType.TypeText, Name = "Texteingabe" };
                _pendingText.Text += c;
            }
            return;
        }

        string? name = InputSimulator.KeyName(vk);
        if (name is null)
            return;
        string key = (ctrl ? "ctrl+" : "") + (shift ? "shift+" : "") + (alt ? "alt+" : "") + (win ? "win+" : "") + name;
        Add(new TestStep { Type = StepType.KeyPress, Name = "Taste " + key, Key = key });
    }

    private void OnMouse(object? sender, MouseHookEventArgs e)
    {
        if (_suspended)
            return;
        var screen = new Point(e.X, e.Y);
        if (e.Button == MouseHookButton.None)
        {
            if (e.WheelDelta != 0 && !IsExcluded(screen) && TryRelative(screen, out var at))
                Add(new TestStep { Type = StepType.MouseScroll, Name = "Scrollen", X = at.X, Y = at.Y, ScrollDelta = e.WheelDelta });
            return;
        }

        if (e.IsDown)
        {
            _pressed = MouseHookButton.None;
            _downAnchor?.Dispose();
            _downAnchor = null;
            if (IsExcluded(screen) || !TryRelative(screen, out _downRel))
                return;
            ClosePendingText();
            _pressed = e.Button;
            _downScreen = screen;
            _downTicks = Environment.TickCount64;
            // The anchor is taken at button down, before the target reacts to the press.
            if (_store.Settings.UseAnchorSearch)
            {
                int size = _store.Settings.AnchorPatchSize;
                _downAnchor = ScreenCapture.CaptureRegion(e.X - size / 2, e.Y - size / 2, size, size);
            }
            return;
        }

        // Button up: it belongs to the press recorded at button down, if that was recorded.
        if (e.Button != _pressed)
            return;
        _pressed = MouseHookButton.None;
        bool moved = Math.Abs(e.X - _downScreen.X) > ClickTolerance || Math.Abs(e.Y - _downScreen.Y) > ClickTolerance;
        TestStep step;
        if (e.Button == MouseHookButton.Right)
            step = new TestStep { Type = StepType.MouseRightClick, Name = "Rechtsklick" };
        else if (moved)
        {
            if (!TryRelative(screen, out var end))
                return;
            step = new TestStep { Type = StepType.MouseDrag, Name = "Ziehen", X2 = end.X, Y2 = end.Y };
        }
        else if (TryMakeDoubleClick())
            return;
        else
            step = new TestStep { Type = StepType.MouseClick, Name = "Linksklick" };

        step.X = _downRel.X;
        step.Y = _downRel.Y;
        if (_downAnchor != null)
        {
            // The patch is centred on the point, so X − AnchorOffsetX is its left edge in the window.
            step.AnchorImage = _store.SaveAsset(_projectName, _downAnchor);
            step.AnchorOffsetX = step.AnchorOffsetY = _downAnchor.Width / 2;
        }
        if (step.Type == StepType.MouseClick)
            (_lastClick, _lastClickScreen, _lastClickTicks) = (step, _downScreen, _downTicks);
        Add(step);
    }

    /// <summary>Turns the last click into a double click when this one follows it on the same spot in time.</summary>
    private bool TryMakeDoubleClick()
    {
        var last = _lastClick;
        _lastClick = null;
        lock (_lock)
        {
            if (last is null || _steps.Count == 0 || _steps[^1] != last
                || _downTicks - _lastClickTicks > NativeMethods.GetDoubleClickTime()
                || Math.Abs(_downScreen.X - _lastClickScreen.X) > ClickTolerance
                || Math.Abs(_downScreen.Y - _lastClickScreen.Y) > ClickTolerance)
                return false;
            last.Type = StepType.MouseDoubleClick;
            last.Name = "Doppelklick";
        }
        StepRecorded?.Invoke(this, last);
        return true;
    }

    private void Add(TestStep step)
    {
        ClosePendingText();
        lock (_lock)
            _steps.Add(step);
        StepRecorded?.Invoke(this, step);
    }

    private void ClosePendingText()
    {
        TestStep? text;
        lock (_lock)
            (text, _pendingText) = (_pendingText, null);
        if (text != null)
            Add(text);
    }

    /// <summary>The printable character of a key with Shift and Caps Lock as they are, else null.</summary>
    private char? ToChar(int vk, bool shift)
    {
        var state = new byte[256];
        if (shift)
            state[0x10] = 0x80;
        if (_capsLock)
            state[VK_CAPITAL] = 0x01;
        var buffer = new StringBuilder(4);
        uint scan = NativeMethods.MapVirtualKey((uint)vk, 0);
        // Flag 0x4: the call leaves the keyboard state (and a pending dead key) unchanged.
        int n = NativeMethods.ToUnicode((uint)vk, scan, state, buffer, buffer.Capacity, 0x4);
        return n == 1 && buffer[0] >= 0x20 ? buffer[0] : null;
    }

    private bool IsHeld(params int[] keys) => keys.Any(_held.Contains);

    private bool IsExcluded(Point screen) => ExcludedAreas?.Invoke().Any(r => r.Contains(screen)) == true;

    /// <summary>The point relative to the target window's top-left corner at this moment.</summary>
    private bool TryRelative(Point screen, out Point rel)
    {
        rel = default;
        if (!WindowTracker.TryGetRect(_window, out var rect))
            return false;
        rel = new Point(screen.X - rect.Left, screen.Y - rect.Top);
        return true;
    }

    private void Post(EventHandler? handler)
    {
        if (handler is null)
            return;
        if (_sync is null)
            handler(this, EventArgs.Empty);
        else
            _sync.Post(_ => handler(this, EventArgs.Empty), null);
    }
}
