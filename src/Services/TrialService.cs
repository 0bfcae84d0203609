using System.Globalization;
using System.IO;

namespace GuiTestStudio.Services;

/// <summary>
/// 14-Tage-Testzeitraum ohne Lizenzcode: zählt ab dem ersten Start, der im App-Datenordner
/// festgehalten wird. Danach sind Aufnahme und Wiedergabe gesperrt.
/// </summary>
public sealed class TrialService
{
    private const int TrialDays = 14;
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>File holding the date of the first start, beside settings.json.</summary>
    internal static string FirstStartFile => Path.Combine(ProjectStore.AppDataDir, "firststart.txt");

    private readonly DateTime _firstStart;

    public TrialService()
    {
        if (File.Exists(FirstStartFile))
        {
            // An unreadable date counts as long past: a damaged file does not restart the trial.
            if (!DateTime.TryParseExact(File.ReadAllText(FirstStartFile).Trim(), DateFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _firstStart))
                _firstStart = DateTime.MinValue;
            return;
        }
        _firstStart = DateTime.Today;
        Directory.CreateDirectory(ProjectStore.AppDataDir);
        File.WriteAllText(FirstStartFile, _firstStart.ToString(DateFormat, CultureInfo.InvariantCulture));
    }

    /// <summary>14 weniger die ganzen Tage seit dem ersten Start, nie unter 0.</summary>
    public int DaysRemaining => Math.Clamp(TrialDays - (DateTime.Today - _firstStart).Days, 0, TrialDays);

    /// <summary>True, sobald der Testzeitraum abgelaufen ist.</summary>
    public bool IsRestricted => DaysRemaining == 0;
}
