using System.IO;
using System.Text.RegularExpressions;

namespace GuiTestStudio.Services;

/// <summary>One notable line found in a watched log since the last poll.</summary>
public sealed class LogFindingInfo
{
    public string FilePath { get; init; } = string.Empty;
    public string Excerpt { get; init; } = string.Empty;
    public DateTime When { get; init; } = DateTime.Now;
    public bool IsError { get; set; }
    public string? Note { get; set; }
}

/// <summary>State of one incremental log watch (offsets per file, compiled pattern).</summary>
public sealed class LogWatchSession
{
    internal string Directory = string.Empty;
    internal string[] Patterns = Array.Empty<string>();
    internal bool Recursive;
    internal int TargetProcessId;
    /// <summary>
    /// Per-file byte offsets already read; keys compare case-insensitively to match Windows paths.
    /// </summary>
    internal readonly Dictionary<string, long> FileLengths = new(StringComparer.OrdinalIgnoreCase);
    internal Regex ErrorPattern = null!;
}

public static class LogMonitorService
{
    private const int MaxFindingsPerScan = 20;

    /// <summary>
    /// Starts watching a directory: records the current length of every matching file so only
    /// content appended afterwards is considered. <paramref name="targetProcessId"/> (0 = unknown)
    /// enables cross-referencing mentioned PIDs against the monitored application.
    /// </summary>
    public static LogWatchSession? Start(string directory, string patternList, bool recursive, string? customKeywords, int targetProcessId)
    {
        // Returns null instead of throwing when the directory is missing, so callers must check
        // before scanning.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return null;

        string[] patterns = string.IsNullOrWhiteSpace(patternList)
            ? new[] { "*.log", "*.txt" }
            : patternList.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var keywordParts = DefaultKeywords.ToList();
        if (!string.IsNullOrWhiteSpace(customKeywords))
            keywordParts.AddRange(customKeywords.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Regex.Escape));

        var session = new LogWatchSession
        {
            Directory = directory,
            Patterns = patterns,
            Recursive = recursive,
            TargetProcessId = targetProcessId,
            ErrorPattern = new Regex(@"\b(" + string.Join("|", keywordParts) + @")\b", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        };

        foreach (string file in EnumerateFiles(session))
        {
            // The current length is recorded as the starting point, so only text appended after
            // Start is ever reported.
            try { session.FileLengths[file] = new FileInfo(file).Length; }
            catch { /* ignore unreadable files */ }
        }
        return session;
    }

    /// <summary>Reads newly appended content of all watched files and returns notable findings.</summary>
    public static List<LogFindingInfo> ScanNew(LogWatchSession session)
    {
        var findings = new List<LogFindingInfo>();
        foreach (string file in EnumerateFiles(session))
        {
            // A file first seen after Start has offset 0 and is read in full.
            long known = session.FileLengths.GetValueOrDefault(file, 0);
            string newText;
            long currentLength;
            try
            {
                // ReadWrite and Delete sharing lets us read while the application under test keeps
                // writing, rotating or deleting the log.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                currentLength = stream.Length;
                // A file shorter than the stored offset was truncated or replaced, so it is reread
                // from the start.
                if (currentLength < known) known = 0; // log was rotated/truncated → read from start
                if (currentLength <= known) { session.FileLengths[file] = currentLength; continue; }
                stream.Seek(known, SeekOrigin.Begin);
                // leaveOpen prevents a double dispose, since the using on the stream already
                // closes it.
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 4096, leaveOpen: true);
                newText = reader.ReadToEnd();
                // Text appended while reading is already in newText, so the offset is where the
                // read ended, not the length taken before it.
                currentLength = stream.Position;
            }
            catch { continue; }
            session.FileLengths[file] = currentLength;

            findings.AddRange(ExtractFindings(file, newText, session));
        }

        // Cap noise but remember there were more, so a log spammer cannot mask the one relevant line.
        if (findings.Count > MaxFindingsPerScan)
        {
            int hidden = findings.Count - MaxFindingsPerScan;
            findings = findings.Take(MaxFindingsPerScan).ToList();
            // The summary entry is not an error, so the cap itself never triggers a failure.
            findings.Add(new LogFindingInfo { FilePath = session.Directory, Excerpt = $"{hidden} weitere Log-Fundstellen in diesem Zeitraum wurden zur Übersicht unterdrückt.", IsError = false });
        }
        return findings;
    }

    private static IEnumerable<string> EnumerateFiles(LogWatchSession session)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var option = session.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (string pattern in session.Patterns)
        {
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(session.Directory, pattern, option); }
            catch { continue; }
            foreach (string file in files)
                if (seen.Add(file)) yield return file;
        }
    }

    /// <summary>
    /// Splits new text into lines, detects keyword hits and gathers the stack-trace continuation
    /// lines that belong to them (a single error is reported as ONE finding, not one per frame).
    /// </summary>
    private static List<LogFindingInfo> ExtractFindings(string file, string newText, LogWatchSession session)
    {
        var findings = new List<LogFindingInfo>();
        string[] lines = newText.Replace("\r\n", "\n").Split('\n');

        for (int i = 0; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]) || !session.ErrorPattern.IsMatch(lines[i])) continue;

            var block = new List<string> { lines[i].Trim() };
            int j = i + 1;
            // continuation lines: indented, stack frames, exception-type lines, "--->" nested causes
            while (j < lines.Length && block.Count < 12 && IsContinuation(lines[j]))
            {
                if (!string.IsNullOrWhiteSpace(lines[j])) block.Add(lines[j].Trim());
                j++;
            }
            // Skips the lines already taken into the block so frames that contain "exception" do
            // not become findings of their own.
            i = j - 1;

            string excerpt = string.Join(Environment.NewLine, block);
            var (isError, note) = EvaluateProcessRelevance(excerpt, session.TargetProcessId);
            findings.Add(new LogFindingInfo { FilePath = file, Excerpt = excerpt, IsError = isError, Note = note, When = DateTime.Now });
        }
        return findings;
    }

    private static readonly string[] DefaultKeywords =
        { "exception", "error", "fatal", "unhandled", "critical", "crash(?:ed)?", "fehler", "ausnahme", "abgestürzt", "kritisch", "stack ?trace" };

    private static readonly Regex StackFrameLine = new(@"^\s*(at\s+\S|-->|\.\.\.)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static bool IsContinuation(string line) =>
        string.IsNullOrWhiteSpace(line) || line.StartsWith(' ') || line.StartsWith('\t') || StackFrameLine.IsMatch(line);

    /// <summary>
    /// Matches forms such as "pid 1234", "process_id: 1234" or "ProcessId=1234", taking 2 to 7
    /// digits.
    /// </summary>
    private static readonly Regex PidMention = new(@"\b(?:p(?:rocess)?[\s_-]?id)\D{0,3}(\d{2,7})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// If the finding explicitly mentions a different PID than the monitored application, downgrade it:
    /// it belongs to another instance and must not trigger a failure on its own.
    /// </summary>
    private static (bool IsError, string? Note) EvaluateProcessRelevance(string excerpt, int targetProcessId)
    {
        // With no known target PID every finding stays an error.
        if (targetProcessId <= 0) return (true, null);

        var match = PidMention.Match(excerpt);
        // Only the first PID mentioned in the excerpt is checked.
        if (!match.Success) return (true, null);

        if (int.TryParse(match.Groups[1].Value, out int mentioned) && mentioned != targetProcessId)
            return (false, $"Enthält PID {mentioned}, überwachte Anwendung läuft aber unter PID {targetProcessId} – vermutlich eine andere Instanz, daher nur protokolliert.");

        return (true, null);
    }
}
