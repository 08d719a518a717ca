/*
 * Runs the claude executable with the /usage prompt in non-interactive JSON mode and turns its
 * reply into a list of usage limits. FetchAsync finds the executable through FindClaude, starts
 * it, waits up to Timeout, then passes stdout to Parse. Parse checks that no model turns ran and
 * matches each "Current …: N% used" line with LimitLine. Each match becomes a UsageLimit with a
 * Metric, a display label, a percent and a reset time that ParseReset resolves against the current
 * clock.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace OhMyToken;

internal enum Metric { Session, Week, Fable }

internal enum ResetDisplay { Countdown, ClockTime, ClockThenCountdown }

internal enum PreviewPart { Tooltip, Gauge, Menu }

internal record UsageLimit(Metric? Metric, string Label, double Percent, DateTime? ResetAt, string? ResetText);

internal static partial class UsageClient
{
    // 30 秒內 /usage 還不回來視為卡住，殺掉子程序以免重試堆出一堆 claude
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Captures the label, the percent and the optional reset text, and drops any trailing note in
    /// parentheses. For example, "Current session: 42.5% used · resets 3:30PM (tz)" gives "Current
    /// session", "42.5" and "3:30PM". Multiline makes ^ and $ match at each line, and \r? allows
    /// CRLF endings.
    /// </summary>
    [GeneratedRegex(@"^(Current [^:\r\n]+): (\d+(?:\.\d+)?)% used(?: · resets ([^(\r\n]+?)(?: \([^)]*\))?)?\r?$", RegexOptions.Multiline)]
    private static partial Regex LimitLine();

    // AI 有時會把 /usage 的提示當任務呼叫 AskUserQuestion toolu_…，--tools/--allowedTools/
    // --disallowedTools/--permission-mode 都擋不住，唯一可靠的是不讓 CLI 載入任何 MCP
    public static async Task<List<UsageLimit>> FetchAsync()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OhMyToken");
        Directory.CreateDirectory(dir);
        var psi = new System.Diagnostics.ProcessStartInfo(FindClaude())
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        foreach (var a in new[] { "-p", "/usage", "--output-format", "json", "--no-session-persistence", "--setting-sources", "project", "--strict-mcp-config" })
            psi.ArgumentList.Add(a);
        using var proc = System.Diagnostics.Process.Start(psi) ?? throw new Exception("無法啟動 claude");
        // Closing stdin at once gives the CLI end of input, so it cannot wait on it.
        proc.StandardInput.Close();

        // The stdout read starts before the wait for exit, so a full output pipe cannot block the
        // child while this method waits.
        var stdout = proc.StandardOutput.ReadToEndAsync();
        _ = proc.StandardError.ReadToEndAsync(); // 不讀會填滿 pipe buffer 讓 claude 卡住

        using var cts = new CancellationTokenSource(Timeout);
        try
        {
            await proc.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also ends any processes the CLI started.
            proc.Kill(entireProcessTree: true);
            throw new Exception("查詢逾時");
        }
        return Parse(await stdout);
    }

    private static List<UsageLimit> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A nonzero num_turns means the prompt went to the model instead of running as a local
        // command, and that case gets its own exception type.
        if (root.GetProperty("num_turns").GetInt32() != 0)
            throw new NotLocalCommandException();
        var text = root.GetProperty("result").GetString() ?? "";
        // InvariantCulture keeps "42.5" parsing the same under locales that use a comma as the
        // decimal separator.
        var limits = LimitLine().Matches(text)
            .Select(m => new UsageLimit(
                MetricOf(m.Groups[1].Value),
                Translate(m.Groups[1].Value),
                double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture),
                ParseReset(m.Groups[3].Value),
                m.Groups[3].Value))
            .ToList();
        // With zero matches this throws instead of returning an empty list, so a returned list
        // always has at least one limit.
        if (limits.Count == 0)
            throw new Exception("無法解析用量，請確認已登入 Claude Code");
        return limits;
    }

    /// <summary>
    /// Labels other than these three map to null but stay in the list.
    /// </summary>
    private static Metric? MetricOf(string label) => label switch
    {
        "Current session" => Metric.Session,
        "Current week (all models)" => Metric.Week,
        "Current week (Fable)" => Metric.Fable,
        _ => null,
    };

    /// <summary>
    /// Rewrites "Current week (all models)" as "本週 all models". A label without that prefix only
    /// loses a trailing ")".
    /// </summary>
    private static string Translate(string label) =>
        label.Replace("Current week (", "本週 ").TrimEnd(')');

    // 換算到最近一次，避免顯示的重置時間比實際還早
    private static DateTime? ParseReset(string raw)
    {
        var fmt = System.Globalization.CultureInfo.InvariantCulture;
        var now = DateTime.Now;
        // Text with no year parses into the current year. For example, "Jan 5, 3PM" read in
        // December lands more than 30 days back, so one year is added.
        if (DateTime.TryParseExact(raw, ["MMM d, h:mmtt", "MMM d, htt"], fmt, System.Globalization.DateTimeStyles.None, out var d))
            return d < now.AddDays(-30) ? d.AddYears(1) : d; // 跨年：例如 12 月看 1 月的用量
        // Time-only text takes today's date. For example, at 23:00 "1AM" parses as 01:00 today,
        // which is before 11:00, so it moves to tomorrow.
        if (DateTime.TryParseExact(raw, ["h:mmtt", "htt"], fmt, System.Globalization.DateTimeStyles.None, out d))
            return d < now.AddHours(-12) ? d.AddDays(1) : d;
        return null;
    }

    private static string FindClaude()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Path.Combine(home, ".local", "bin", "claude.exe");
        // The first existing file wins, checked in this order: .local\bin, then each PATH entry,
        // then the newest extension copy.
        if (File.Exists(local)) return local;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            var p = Path.Combine(dir.Trim(), "claude.exe");
            if (dir.Length > 0 && File.Exists(p)) return p;
        }
        var ext = Path.Combine(home, ".vscode", "extensions");
        if (Directory.Exists(ext))
        {
            // Sorting by parsed Version instead of by string ranks 2.0.10 above 2.0.9.
            var newest = Directory.GetDirectories(ext, "anthropic.claude-code-*")
                .Select(d => Path.Combine(d, "resources", "native-binary", "claude.exe"))
                .Where(File.Exists)
                .OrderByDescending(VersionOf)
                .FirstOrDefault();
            if (newest != null) return newest;
        }
        throw new Exception("找不到 claude.exe");
    }

    private static Version VersionOf(string path)
    {
        var m = Regex.Match(path, @"anthropic\.claude-code-(\d+\.\d+\.\d+)");
        // A path without a three-part version gets 0.0 and sorts last.
        return m.Success ? Version.Parse(m.Groups[1].Value) : new Version();
    }
}

internal class NotLocalCommandException : Exception
{
    public NotLocalCommandException() : base("/usage 不再是本機指令，已停止自動更新") { }
}
