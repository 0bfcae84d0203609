using System.Globalization;
using System.Net;
using System.Text;
using GuiTestStudio.Models;

namespace GuiTestStudio.Services;

/// <summary>Schreibt den HTML-Bericht eines Testlaufs (eigenständige Seite, deutsch).</summary>
public static class ReportService
{
    /// <summary>Schreibt report.html in <paramref name="runDir"/> und liefert ihren Pfad.</summary>
    public static string WriteHtmlReport(string runDir, RunResult run)
    {
        var de = CultureInfo.GetCultureInfo("de-DE");
        string outcome = run.Cancelled ? "ABGEBROCHEN" : run.Passed ? "BESTANDEN" : "FEHLGESCHLAGEN";
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html lang=\"de\"><head><meta charset=\"utf-8\"><title>Testbericht ")
          .Append(E(run.TestCaseName)).Append("</title><style>")
          .Append("body{font-family:Segoe UI,Arial,sans-serif;margin:20px}table{border-collapse:collapse;margin-bottom:20px}")
          .Append("th,td{border:1px solid #ccc;padding:4px 6px;text-align:left;vertical-align:top}th{background:#eee}")
          .Append("td{white-space:pre-wrap}img{max-width:320px;display:block}")
          .Append(".Passed,.ok{color:#080}.Failed,.fail{color:#c00}")
          .Append("</style></head><body>\n");

        sb.Append("<h1>Testbericht</h1>\n<table>")
          .Append(Row("Projekt", run.ProjectName))
          .Append(Row("Testfall", run.TestCaseName))
          .Append(Row("Start", run.Started.ToString("dd.MM.yyyy HH:mm:ss")))
          .Append(Row("Ende", run.Finished?.ToString("dd.MM.yyyy HH:mm:ss") ?? "–"))
          .Append("<tr><th>Ergebnis</th><td class=\"").Append(run.Passed ? "ok" : "fail").Append("\"><b>")
          .Append(outcome).Append("</b></td></tr></table>\n");

        sb.Append("<h2>Schritte</h2>\n<table><tr><th>Zeit</th><th>Name</th><th>Status</th><th>Dauer</th>")
          .Append("<th>Meldung</th><th>KI-Analyse</th><th>Log-Datei</th><th>Bilder</th></tr>\n");
        foreach (StepResult s in run.Steps)
        {
            sb.Append("<tr><td>").Append(s.Timestamp.ToString("HH:mm:ss"))
              .Append("</td><td>").Append(E(s.StepName))
              .Append("</td><td class=\"").Append(s.State).Append("\">").Append(StateText(s.State))
              .Append("</td><td>").Append(s.Duration.TotalSeconds.ToString("0.00", de)).Append(" s")
              .Append("</td><td>").Append(E(s.Message))
              .Append("</td><td>").Append(E(s.AiAnalysis))
              .Append("</td><td>").Append(E(s.LogFilePath))
              .Append("</td><td>")
              .Append(Image(runDir, s.ScreenshotPath, "Screenshot"))
              .Append(Image(runDir, s.DiffImagePath, "Differenz"))
              .Append(Image(runDir, s.BaselinePath, "Referenz"))
              .Append("</td></tr>\n");
        }
        sb.Append("</table>\n");

        if (run.Metrics.Count > 0)
        {
            sb.Append("<h2>Ressourcen</h2>\n<table><tr><th>Zeit</th><th>CPU %</th><th>RAM MB</th>")
              .Append("<th>Threads</th><th>Handles</th><th>Unterprozesse</th></tr>\n");
            foreach (ProcessMetricSample m in run.Metrics)
                sb.Append("<tr><td>").Append(m.Timestamp.ToString("HH:mm:ss"))
                  .Append("</td><td>").Append(m.CpuPercent.ToString("0.0", de))
                  .Append("</td><td>").Append((m.WorkingSetBytes / 1024.0 / 1024.0).ToString("0", de))
                  .Append("</td><td>").Append(m.ThreadCount)
                  .Append("</td><td>").Append(m.HandleCount)
                  .Append("</td><td>").Append(m.SubProcessCount).Append("</td></tr>\n");
            sb.Append("</table>\n");
        }

        if (run.Diagnostics.Count > 0)
        {
            sb.Append("<h2>Diagnose</h2>\n<table><tr><th>Zeit</th><th>Quelle</th><th>Meldung</th><th>Details</th></tr>\n");
            foreach (DiagnosticEntry d in run.Diagnostics)
                sb.Append("<tr><td>").Append(d.Timestamp.ToString("HH:mm:ss"))
                  .Append("</td><td>").Append(E(d.SourceLabel))
                  .Append("</td><td").Append(d.IsError ? " class=\"fail\"" : "").Append('>')
                  .Append(E(new string(' ', d.IndentLevel * 4) + d.Message))
                  .Append("</td><td>").Append(E(d.Detail)).Append("</td></tr>\n");
            sb.Append("</table>\n");
        }

        sb.Append("</body></html>\n");
        string path = Path.Combine(runDir, "report.html");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    private static string E(string? text) => WebUtility.HtmlEncode(text ?? "");

    private static string Row(string label, string value) => $"<tr><th>{label}</th><td>{E(value)}</td></tr>";

    private static string StateText(StepState state) => state switch
    {
        StepState.Passed => "Bestanden",
        StepState.Failed => "Fehlgeschlagen",
        StepState.Skipped => "Übersprungen",
        StepState.Retried => "Wiederholt",
        StepState.Cancelled => "Abgebrochen",
        _ => "Info",
    };

    /// <summary>Bild mit Beschriftung; relativer Pfad, wenn es im Laufordner liegt, sonst file-URI.</summary>
    private static string Image(string runDir, string? path, string label)
    {
        if (string.IsNullOrEmpty(path))
            return "";
        string full = Path.GetFullPath(path, runDir);
        string rel = Path.GetRelativePath(runDir, full);
        string src = rel.StartsWith("..") || Path.IsPathRooted(rel)
            ? new Uri(full).AbsoluteUri
            : string.Join("/", rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Select(Uri.EscapeDataString));
        return $"<a href=\"{E(src)}\"><img src=\"{E(src)}\" alt=\"{label}\"></a>{label}";
    }
}
