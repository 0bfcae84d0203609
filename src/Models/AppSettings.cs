namespace GuiTestStudio.Models;

/// <summary>Globale App-Einstellungen.</summary>
public class AppSettings
{
    public string ProjectsPath { get; set; } = string.Empty;
    /// <summary>
    /// Holds the key in DPAPI-protected form, so it is readable only by the same Windows user on
    /// that machine.
    /// </summary>
    public string AnthropicApiKeyProtected { get; set; } = string.Empty; // via DPAPI-Schutz
    public string AiModel { get; set; } = "claude-opus-4-8";
    public bool AiFailureAnalysis { get; set; }
    public bool StopOnError { get; set; } = true;
    public bool UseAnchorSearch { get; set; } = true;
    /// <summary>
    /// Anchor patch size in pixels, compared with AnchorMinScore (0 to 1) when searching.
    /// </summary>
    public int AnchorPatchSize { get; set; } = 100;
    public double AnchorMinScore { get; set; } = 0.8;
    public bool FailOnLogErrors { get; set; } = true;
    // Log-Ueberwachung (Default fuer neue Projekte)
    public string DefaultLogDirectory { get; set; } = string.Empty;
    public string DefaultLogFilePattern { get; set; } = "*.log;*.txt";
    public bool DefaultLogRecursive { get; set; } = true;
    public string DefaultLogCustomKeywords { get; set; } = string.Empty;
    // Fenstergeometrie (Default fuer neue Projekte)
    public bool DefaultFullscreen { get; set; }
    public int DefaultWindowWidth { get; set; }
    public int DefaultWindowHeight { get; set; }
    // Metriken-Schwellen
    /// <summary>RAM-Warnschwelle fuer einen 32-Bit-Prozess (Windows-Limit: 2 GB bzw. 4 GB /3GB). 0 = nur Anzeige, keine Warnung.</summary>
    public int DefaultRamThresholdX86Mb { get; set; }
    /// <summary>RAM-Warnschwelle fuer einen 64-Bit-Prozess. 0 = nur Anzeige, keine Warnung.</summary>
    public int DefaultRamThresholdX64Mb { get; set; }
}
