/*
 * Shows the ProjectStore's settings in a dialog and writes the edited values back on Save. The
 * constructor copies each setting into its control and builds the window-size list from a
 * fullscreen entry plus the fixed resolutions. Save_Click parses each input, then clamps it or
 * falls back to a default, calls SaveSettings, and stores a new API key only if one was typed.
 * Unparseable patch-size or score text keeps the old value, while unparseable RAM thresholds
 * become 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using GuiTestStudio.Services;

namespace GuiTestStudio.Views;

public partial class SettingsWindow : Window
{
    // Standard-Auflösungen für die Projektvorgaben – "Vollbild" = 0×0.
    private static readonly (int W, int H)[] StandardResolutions =
    {
        (1920, 1080), (1600, 900), (1366, 768), (1280, 720), (1024, 768)
    };

    /// <summary>
    /// One entry in the size list; the fullscreen entry carries 0×0 so Save can copy its fields
    /// unchanged.
    /// </summary>
    private sealed record SizeItem(string Label, bool Fullscreen, int Width, int Height);

    private readonly ProjectStore _store;

    public SettingsWindow(ProjectStore store)
    {
        InitializeComponent();
        _store = store;
        ProjectsPathBox.Text = store.Settings.ProjectsPath;
        AnchorSearchBox.IsChecked = store.Settings.UseAnchorSearch;
        PatchSizeBox.Text = store.Settings.AnchorPatchSize.ToString();
        // Shown with the current culture's decimal separator, e.g. "0,85". Save turns commas into
        // dots before parsing, so this round-trips.
        MinScoreBox.Text = store.Settings.AnchorMinScore.ToString(CultureInfo.CurrentCulture);
        ModelBox.Text = store.Settings.AiModel;
        AiAnalysisBox.IsChecked = store.Settings.AiFailureAnalysis;
        FailOnLogErrorsBox.IsChecked = store.Settings.FailOnLogErrors;
        // The stored key is never shown, only whether one exists.
        ApiKeyHint.Text = string.IsNullOrEmpty(store.Settings.AnthropicApiKeyProtected)
            ? "Kein Key gespeichert – alternativ wird die Umgebungsvariable ANTHROPIC_API_KEY genutzt."
            : "Ein Key ist gespeichert. Feld leer lassen, um ihn zu behalten.";
        DefaultLogDirectoryBox.Text = store.Settings.DefaultLogDirectory;
        DefaultLogPatternBox.Text = store.Settings.DefaultLogFilePattern;
        DefaultLogRecursiveBox.IsChecked = store.Settings.DefaultLogRecursive;
        DefaultLogKeywordsBox.Text = store.Settings.DefaultLogCustomKeywords;

        var items = new List<SizeItem> { new("Vollbild (Monitor ausfüllen)", true, 0, 0) };
        items.AddRange(StandardResolutions.Select(r => new SizeItem($"{r.W} × {r.H}", false, r.W, r.H)));
        DefaultSizeBox.ItemsSource = items;
        // A non-fullscreen size must match exactly, e.g. 1366×768. A size such as 800×600 falls
        // back to the fullscreen entry, so saving without touching the list switches to
        // fullscreen.
        DefaultSizeBox.SelectedItem = store.Settings.DefaultFullscreen
            ? items[0]
            : items.FirstOrDefault(s => !s.Fullscreen && s.Width == store.Settings.DefaultWindowWidth && s.Height == store.Settings.DefaultWindowHeight) ?? items[0];
        // A threshold of 0 or less shows as an empty box, and ParseThreshold maps empty text back
        // to 0.
        DefaultRamX86Box.Text = store.Settings.DefaultRamThresholdX86Mb > 0 ? store.Settings.DefaultRamThresholdX86Mb.ToString(CultureInfo.InvariantCulture) : "";
        DefaultRamX64Box.Text = store.Settings.DefaultRamThresholdX64Mb > 0 ? store.Settings.DefaultRamThresholdX64Mb.ToString(CultureInfo.InvariantCulture) : "";
    }

    private void BrowseDefaultLogDir_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Standard-Protokollverzeichnis wählen",
            InitialDirectory = System.IO.Directory.Exists(DefaultLogDirectoryBox.Text) ? DefaultLogDirectoryBox.Text : string.Empty
        };
        if (dialog.ShowDialog(this) == true)
        {
            DefaultLogDirectoryBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Empty, non-numeric or overflowing text gives 0, as do negatives ("-5" → 0), and "512" gives
    /// 512.
    /// </summary>
    private static int ParseThreshold(string text) => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var mb) ? Math.Max(0, mb) : 0;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var s = _store.Settings;
        // A blank path keeps the previous one.
        if (!string.IsNullOrWhiteSpace(ProjectsPathBox.Text))
            s.ProjectsPath = ProjectsPathBox.Text.Trim();
        s.UseAnchorSearch = AnchorSearchBox.IsChecked == true;
        // Out-of-range values are clamped (500 → 300, 10 → 40). Unparseable text leaves the old
        // value.
        if (int.TryParse(PatchSizeBox.Text, out var patch))
            s.AnchorPatchSize = Math.Clamp(patch, 40, 300);
        // "0,3" parses as 0.3 and is clamped to 0.5.
        if (double.TryParse(MinScoreBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var score))
            s.AnchorMinScore = Math.Clamp(score, 0.5, 1.0);
        if (!string.IsNullOrWhiteSpace(ModelBox.Text))
            s.AiModel = ModelBox.Text.Trim();
        s.AiFailureAnalysis = AiAnalysisBox.IsChecked == true;
        s.FailOnLogErrors = FailOnLogErrorsBox.IsChecked == true;
        s.DefaultLogDirectory = DefaultLogDirectoryBox.Text.Trim();
        s.DefaultLogFilePattern = string.IsNullOrWhiteSpace(DefaultLogPatternBox.Text) ? "*.log;*.txt" : DefaultLogPatternBox.Text.Trim();
        s.DefaultLogRecursive = DefaultLogRecursiveBox.IsChecked == true;
        s.DefaultLogCustomKeywords = DefaultLogKeywordsBox.Text.Trim();
        if (DefaultSizeBox.SelectedItem is SizeItem sz)
        {
            s.DefaultFullscreen = sz.Fullscreen;
            s.DefaultWindowWidth = sz.Width;
            s.DefaultWindowHeight = sz.Height;
        }
        s.DefaultRamThresholdX86Mb = ParseThreshold(DefaultRamX86Box.Text);
        s.DefaultRamThresholdX64Mb = ParseThreshold(DefaultRamX64Box.Text);
        // The settings are saved before the key, and an empty password box keeps the stored key.
        _store.SaveSettings();
        if (!string.IsNullOrWhiteSpace(ApiKeyBox.Password))
            _store.SetApiKey(ApiKeyBox.Password);
        // Setting DialogResult to true closes the modal dialog and reports acceptance to the
        // caller.
        DialogResult = true;
    }
}
