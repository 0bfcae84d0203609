namespace GuiTestStudio.Models;

/// <summary>Art der Automationsschritte (Benutzereingabe + Verifikation).</summary>
/// <remarks>
/// Values are stored by position, so new members must go at the end to keep existing projects
/// and results readable.
/// </remarks>
public enum StepType
{
    // Benutzereingaben
    MouseClick,
    MouseDoubleClick,
    MouseRightClick,
    MouseDrag,
    MouseScroll,
    TypeText,
    KeyPress,
    Wait,
    // Verifikation
    WaitForImage,
    AssertImage,
    AiAssert,
    // Log-Ueberwachung
    LogEvent,
    // Zielprogramm-Metriken (RAM/CPU/Prozessbaum)
    ResourceMetric,
    // .NET-Exception-/Debugger-Ueberwachung
    RuntimeException,
    // Navigations-/Einfuegeelement-Ueberwachung
    Navigation,
    // Fokus-/Elementanalyse (letztes angeklicktes Element)
    FocusedControl,
    // Fenster-Lifecycle des Zielprozesses (Schliessen/Oeffnen)
    WindowLifecycle
}
