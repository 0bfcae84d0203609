using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using Anthropic;
using Anthropic.Models.Messages;

namespace GuiTestStudio.Services;

/// <summary>Urteil einer KI-Prüfung: bestanden oder nicht, mit kurzer Begründung.</summary>
public record AiVerdict(bool Passed, string Reason);

/// <summary>
/// KI-Prüfungen über die Anthropic Messages API: Screenshot gegen eine Anweisung prüfen und
/// Bildabweichungen deuten. Fehler werden an den Aufrufer (Player) weitergereicht.
/// </summary>
public class AiService
{
    private readonly ProjectStore _store;

    public AiService(ProjectStore store) => _store = store;

    /// <summary>True, wenn ein API-Key vorliegt (gespeichert oder ANTHROPIC_API_KEY).</summary>
    public bool IsConfigured => GetApiKey() != null;

    /// <summary>Prüft, ob der Screenshot die Anweisung erfüllt.</summary>
    public async Task<AiVerdict> VerifyAsync(Bitmap screenshot, string instruction, CancellationToken ct)
    {
        string reply = await AskAsync(
            "Prüfe, ob der Screenshot diese Anweisung erfüllt:\n" + instruction + "\n\n" +
            "Antworte in der ersten Zeile nur mit BESTANDEN oder NICHT BESTANDEN, " +
            "danach mit einer kurzen Begründung auf Deutsch.", ct, screenshot);

        string[] parts = reply.Trim().Split('\n', 2);
        // Tolerates decoration such as "**NICHT BESTANDEN**" or "Ergebnis: BESTANDEN".
        string verdict = parts[0].ToUpperInvariant();
        bool passed = verdict.Contains("BESTANDEN") && !verdict.Contains("NICHT");
        string reason = parts.Length > 1 && parts[1].Trim().Length > 0 ? parts[1].Trim() : parts[0].Trim();
        return new AiVerdict(passed, reason);
    }

    /// <summary>Fragt nach der wahrscheinlichen Ursache einer Abweichung vom Referenzbild.</summary>
    public Task<string> AnalyzeFailureAsync(Bitmap baseline, Bitmap actual, string stepName, CancellationToken ct) =>
        AskAsync(
            $"Bild 1 ist das Referenzbild, Bild 2 der aktuelle Zustand beim Testschritt „{stepName}“. " +
            "Nenne kurz auf Deutsch die wahrscheinliche Ursache der Abweichung.", ct, baseline, actual);

    private async Task<string> AskAsync(string prompt, CancellationToken ct, params Bitmap[] images)
    {
        // Read at every call, so a key entered in the settings dialog applies at once.
        string key = GetApiKey() ?? throw new InvalidOperationException("Kein API-Key konfiguriert.");
        // The client reads ANTHROPIC_BASE_URL itself.
        using var client = new AnthropicClient { ApiKey = key };

        var content = new List<ContentBlockParam>();
        foreach (Bitmap image in images)
            content.Add(new ImageBlockParam(new Base64ImageSource { Data = ToPngBase64(image), MediaType = MediaType.ImagePng }));
        content.Add(new TextBlockParam(prompt));

        Message message = await client.Messages.Create(new MessageCreateParams
        {
            Model = _store.Settings.AiModel,
            MaxTokens = 1024,
            Messages = [new UserMessageParam(content)],
        }, ct);
        return string.Concat(message.Content.Select(b => b.TryPickText(out TextBlock? t) ? t.Text : ""));
    }

    /// <summary>Gespeicherter Key (DPAPI, aktueller Benutzer), sonst ANTHROPIC_API_KEY; null ohne Key.</summary>
    private string? GetApiKey()
    {
        string stored = _store.Settings.AnthropicApiKeyProtected;
        if (!string.IsNullOrEmpty(stored))
        {
            try
            {
                string key = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
                if (key.Length > 0)
                    return key;
            }
            catch { /* von anderem Benutzer/Rechner geschützt oder beschädigt – wie kein Key */ }
        }
        string? env = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        return string.IsNullOrWhiteSpace(env) ? null : env;
    }

    private static string ToPngBase64(Bitmap image)
    {
        using var ms = new MemoryStream();
        image.Save(ms, ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }
}
