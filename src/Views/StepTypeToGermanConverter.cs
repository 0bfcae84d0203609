/*
 * Maps StepType values to German display labels for data binding. ConvertBack throws
 * NotSupportedException, so this converter cannot serve a two-way binding.
 */
using System.Globalization;
using System.Windows.Data;
using GuiTestStudio.Models;

namespace GuiTestStudio.Views;

/// <summary>
/// Übersetzt einen <see cref="StepType"/> in eine lesbare deutsche Bezeichnung
/// (z.&#160;B. für die Bericht-Seite und die Schritte-Liste, statt des rohen
/// Enum-Namens wie <c>MouseDoubleClick</c>).
/// </summary>
public sealed class StepTypeToGermanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Input that is not a StepType is passed through as its ToString text, and null becomes an
        // empty string, so the bound text never receives null.
        if (value is not StepType t)
            return value?.ToString() ?? string.Empty;

        // Each listed member gets a fixed label; for example, MouseDoubleClick yields Doppelklick.
        // Any member without an arm shows its raw enum name.
        return t switch
        {
            StepType.MouseClick => "Linksklick",
            StepType.MouseDoubleClick => "Doppelklick",
            StepType.MouseRightClick => "Rechtsklick",
            StepType.MouseDrag => "Ziehen",
            StepType.MouseScroll => "Scrollen",
            StepType.TypeText => "Texteingabe",
            StepType.KeyPress => "Taste",
            StepType.Wait => "Warten",
            StepType.WaitForImage => "Warten auf Bild",
            StepType.AssertImage => "Bild-Checkpoint",
            StepType.AiAssert => "KI-Prüfung",
            StepType.LogEvent => "Anwendungs-Log",
            StepType.ResourceMetric => "Ressourcen",
            StepType.RuntimeException => "Laufzeit-Diagnose",
            StepType.Navigation => "Navigation",
            StepType.FocusedControl => "Fokus-Steuerelement",
            StepType.WindowLifecycle => "Fenster",
            _ => t.ToString(),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
