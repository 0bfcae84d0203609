/*
 * Describes an automation project as plain data. A TestProject holds the target-program settings
 * (process, window title, monitor, window size, RAM thresholds, log monitoring) and a list of
 * TestCases. Each TestCase holds an ordered list of TestSteps. A TestStep carries the fields of
 * every step kind at once, for both input actions and image verification, and its Type decides
 * which of them the Summary text uses. Summary is computed on each read and is kept out of JSON by
 * JsonIgnore.
 */
using System.Text.Json.Serialization;

namespace GuiTestStudio.Models;

/// <summary>Ein einzelner Schritt einer GUI-Automation.</summary>
public class TestStep
{
    /// <summary>
    /// Each new step gets a fresh Guid; a value read from JSON replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public StepType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;

    // Aktion
    public int X { get; set; }
    public int Y { get; set; }
    public int X2 { get; set; }
    public int Y2 { get; set; }
    public string Text { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;        // Taste, ggf. mit Modifizierern "ctrl+s"
    public int ScrollDelta { get; set; }
    /// <summary>
    /// Defaults to 200 ms; for a Wait step, Summary shows this same value as the wait time.
    /// </summary>
    public int WaitAfterMs { get; set; } = 200;

    // Verifikation
    public int TimeoutMs { get; set; } = 10000;
    public int RetryCount { get; set; }
    public string? AnchorImage { get; set; }
    public int AnchorOffsetX { get; set; }
    public int AnchorOffsetY { get; set; }
    public int RegionX { get; set; }
    public int RegionY { get; set; }
    public int RegionW { get; set; }
    public int RegionH { get; set; }
    public string? BaselineImage { get; set; }
    public double TolerancePercent { get; set; } = 2.0;
    public int WaitBeforeMs { get; set; }

    /// <summary>
    /// Click steps add " (Anker)" when AnchorImage is not null. TypeText and AiAssert cut a Text
    /// longer than 40 characters to its first 40 plus an ellipsis. The scroll format "+#;-#;0"
    /// turns 3 into +3, -2 into -2 and 0 into 0. Every type without its own arm, such as LogEvent,
    /// falls back to the enum name.
    /// </summary>
    [JsonIgnore]
    public string Summary => Type switch
    {
        StepType.MouseClick       => $"Linksklick @ {X},{Y}" + (AnchorImage != null ? " (Anker)" : ""),
        StepType.MouseDoubleClick => $"Doppelklick @ {X},{Y}" + (AnchorImage != null ? " (Anker)" : ""),
        StepType.MouseRightClick  => $"Rechtsklick @ {X},{Y}" + (AnchorImage != null ? " (Anker)" : ""),
        StepType.MouseDrag        => $"Ziehen {X},{Y} → {X2},{Y2}",
        StepType.MouseScroll      => $"Scrollen {ScrollDelta:+#;-#;0} @ {X},{Y}",
        StepType.TypeText         => "Text: \"" + (Text.Length > 40 ? Text[..40] + "…" : Text) + "\"",
        StepType.KeyPress         => "Taste: " + Key,
        StepType.Wait             => $"Warten {WaitAfterMs} ms",
        StepType.WaitForImage     => $"Warten auf Bild (max. {TimeoutMs / 1000}s, Region {RegionW}×{RegionH})",
        StepType.AssertImage      => $"Bildvergleich (Region {RegionW}×{RegionH}, Toleranz {TolerancePercent}%)",
        StepType.AiAssert         => "KI-Prüfung: \"" + (Text.Length > 40 ? Text[..40] + "…" : Text) + "\"",
        _                         => Type.ToString()
    };
}

/// <summary>Ein Testfall = geordnete Schrittliste.</summary>
public class TestCase
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Neuer Testfall";
    public string Description { get; set; } = string.Empty;
    public List<TestStep> Steps { get; set; } = new();
}

/// <summary>Projekt mit Zielprogramm-Einstellungen und Testfällen.</summary>
public class TestProject
{
    public int FormatVersion { get; set; } = 1;
    public string Name { get; set; } = "Neues Projekt";
    public string ProcessName { get; set; } = string.Empty;
    public string WindowTitleContains { get; set; } = string.Empty;
    public string MonitorDeviceName { get; set; } = string.Empty;
    public bool Fullscreen { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public int RamThresholdX86Mb { get; set; }
    public int RamThresholdX64Mb { get; set; }
    // Log-Überwachung
    public string LogDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Holds semicolon-separated patterns, with the same default as
    /// AppSettings.DefaultLogFilePattern.
    /// </summary>
    public string LogFilePattern { get; set; } = "*.log;*.txt";
    public bool LogRecursive { get; set; } = true;
    public string LogCustomKeywords { get; set; } = string.Empty;
    public List<TestCase> TestCases { get; set; } = new();
}
