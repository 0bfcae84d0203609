using System.Windows.Automation;

namespace GuiTestStudio.Services;

/// <summary>
/// Ermittelt, welches Steuerelement innerhalb des Prüfobjekts den Tastaturfokus hält, und
/// meldet jeden Fokus-Wechsel genau einmal – per UI-Automation-Polling.
/// </summary>
public sealed class FocusedControlTracker
{
    private AutomationElement? _lastFocused;

    /// <summary>
    /// Liefert pro Fokus-Wechsel einen Eintrag, andernfalls null.
    /// Der Fokus muss innerhalb des Stammfensters (targetWindow) liegen.
    /// </summary>
    public FocusedControlInfo? Poll(IntPtr targetWindow)
    {
        // Zero when the process has no main window, for example while it starts or while only a
        // dialog is shown.
        if (targetWindow == IntPtr.Zero)
            return null;

        try
        {
            var windowElement = AutomationElement.FromHandle(targetWindow);
            // FocusedElement is desktop-wide, so focus in another application is filtered out by
            // the descendant check below.
            var focused = AutomationElement.FocusedElement;
            if (windowElement == null || focused == null)
                return null;

            // Equality compares the UIA runtime ids, so two fields that match on AutomationId, Name
            // and ControlType still count as different controls.
            if (AreEqual(focused, _lastFocused) || !IsDescendant(windowElement, focused))
                return null;

            // Updated only for focus inside the target window; after focus leaves and returns to
            // the same control, nothing is reported.
            _lastFocused = focused;
            return Describe(focused);
        }
        catch
        {
            // UIA calls throw when an element vanishes between calls; such a run reports nothing
            // and leaves _lastFocused unchanged.
            return null;
        }
    }

    /// <summary>Listet alle relevanten UIA-Eigenschaften des fokussierten Steuerelements auf.</summary>
    private static FocusedControlInfo Describe(AutomationElement focused)
    {
        var info = focused.Current;

        var message = string.IsNullOrEmpty(info.Name)
            ? info.LocalizedControlType
            : $"{info.LocalizedControlType} „{info.Name}“";
        if (!string.IsNullOrEmpty(info.AutomationId))
            message += $" (Id: {info.AutomationId})";

        var detail = new List<string>
        {
            $"ControlType: {info.ControlType.ProgrammaticName} ({info.LocalizedControlType})",
            $"Name: {Or(info.Name)}",
            $"AutomationId: {Or(info.AutomationId)}",
            $"ClassName: {Or(info.ClassName)}",
            $"FrameworkId: {Or(info.FrameworkId)}",
            $"Position: {info.BoundingRectangle.X:0},{info.BoundingRectangle.Y:0} · {info.BoundingRectangle.Width:0}×{info.BoundingRectangle.Height:0}",
            $"Enabled: {info.IsEnabled} · Sichtbar: {!info.IsOffscreen} · Tastaturfokussierbar: {info.IsKeyboardFocusable}"
        };

        if (!string.IsNullOrEmpty(info.HelpText))
            detail.Add($"HelpText: {info.HelpText}");
        if (!string.IsNullOrEmpty(info.AccessKey))
            detail.Add($"AccessKey: {info.AccessKey}");
        if (!string.IsNullOrEmpty(info.AcceleratorKey))
            detail.Add($"AcceleratorKey: {info.AcceleratorKey}");
        if (!string.IsNullOrEmpty(info.ItemStatus))
            detail.Add($"ItemStatus: {info.ItemStatus}");

        if (TryGetPattern<ValuePattern>(focused, ValuePattern.Pattern, out var value))
        {
            var text = value.Current.Value;
            if (!string.IsNullOrEmpty(text))
                detail.Add("Wert: " + (text.Length > 200 ? text.Substring(0, 200) + "…" : text));
        }
        if (TryGetPattern<TogglePattern>(focused, TogglePattern.Pattern, out var toggle))
            detail.Add($"Zustand: {toggle.Current.ToggleState}");
        if (TryGetPattern<SelectionItemPattern>(focused, SelectionItemPattern.Pattern, out var selection))
            detail.Add($"Ausgewaehlt: {selection.Current.IsSelected}");
        if (TryGetPattern<RangeValuePattern>(focused, RangeValuePattern.Pattern, out var range))
            detail.Add($"Bereichswert: {range.Current.Value} (Min {range.Current.Minimum} / Max {range.Current.Maximum})");

        return new FocusedControlInfo(message, string.Join("\n", detail));
    }

    private static bool TryGetPattern<T>(AutomationElement element, AutomationPattern pattern, out T typed) where T : class
    {
        typed = null!;
        // The assignment inside the condition sets typed only on success; on failure it stays null
        // and must not be used.
        return element.TryGetCurrentPattern(pattern, out var obj) && obj is T cast && (typed = cast) != null;
    }

    private static string Or(string? value) => string.IsNullOrEmpty(value) ? "-" : value!;

    private static bool IsDescendant(AutomationElement root, AutomationElement child)
    {
        // The raw view includes elements the control view hides, so every ancestor of the focused
        // element is walked.
        var walker = TreeWalker.RawViewWalker;
        var current = walker.GetParent(child);
        while (current != null)
        {
            // Ancestors are matched by runtime id, so the same window of another instance of the
            // application does not count as the root.
            if (AreEqual(current, root))
                return true;
            current = walker.GetParent(current);
        }

        return false;
    }

    private static bool AreEqual(AutomationElement? a, AutomationElement? b)
    {
        // Null never matches, so the first poll after start always reports the focused control.
        if (a == null || b == null)
            return false;
        try
        {
            return Automation.Compare(a, b);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>Beschreibung des fokussierten Steuerelements für das Überwachungsfenster.</summary>
public readonly record struct FocusedControlInfo(string Message, string Detail);
