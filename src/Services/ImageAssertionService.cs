using System.Drawing;

namespace GuiTestStudio.Services;

/// <summary>Ergebnis der Bildsuche.</summary>
public readonly record struct MatchResult(bool Found, int X, int Y, double Score);

/// <summary>Ergebnis des Bildvergleichs mit prozentualem Unterschied und Differenzbild.</summary>
public readonly record struct CompareResult(double DiffPercent, Bitmap? DiffImage)
{
    /// <summary>True, wenn der Unterschied innerhalb der zulässigen Toleranz liegt.</summary>
    public bool Matches(double tolerancePercent) => DiffPercent <= tolerancePercent;
}
