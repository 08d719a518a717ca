using System.Globalization;
using System.Text.RegularExpressions;

namespace OhMyToken;

/// <summary>User-visible countdown and date/time formatting from user-written templates.</summary>
internal static partial class TimeFormat
{
    public const string DefaultCountdown = "-{HH}:{mm}";
    public const string DefaultReset = "{MM}/{dd} {HH}:{mm} 重置";
    public const string DefaultEstimate = "預計 {item} {MM}/{dd} {HH}:{mm} 重置";

    // The {xx} tokens a user may use in each format.
    public static readonly Placeholder[] CountdownTokens = [new("dd", "天"), new("HH", "時"), new("mm", "分"), new("ss", "秒")];
    public static readonly Placeholder[] ResetTokens = [new("yyyy", "年"), new("MM", "月"), new("dd", "日"), new("ddd", "週"), new("HH", "時"), new("mm", "分"), new("ss", "秒")];
    /// <summary>
    /// Only Clock with an item name offers {item}.
    /// </summary>
    public static readonly Placeholder[] EstimateTokens = [new("item", "項目"), .. ResetTokens];
    public static readonly Placeholder[] AllTokens = [new("item", "項目"), new("yyyy", "年"), new("MM", "月"), new("dd", "日／天"), new("ddd", "週"), new("HH", "時"), new("mm", "分"), new("ss", "秒")];

    [GeneratedRegex(@"\{([A-Za-z]+)\}")]
    private static partial Regex TokenPattern();

    /// Earlier settings wrote fields with Chinese names such as "{時}"; rename them to the current tokens.
    public static string Upgrade(string format)
    {
        // Old lowercase-unit spellings are first mapped to the Chinese names, so the loop below
        // sends them on to the current tokens. {MM} here meant minutes and becomes {mm}. Month is
        // not touched, so this must run before the loop.
        format = format.Replace("{HH}", "{時}").Replace("{MM}", "{分}").Replace("{SS}", "{秒}");
        foreach (var (from, to) in new[] { ("項目", "item"), ("年", "yyyy"), ("月", "MM"), ("日", "dd"), ("天", "dd"), ("週", "ddd"), ("時", "HH"), ("分", "mm"), ("秒", "ss") })
            format = format.Replace($"{{{from}}}", $"{{{to}}}");
        return format;
    }

    public static List<FormatPart> Parse(string format, IReadOnlyList<Placeholder> available)
    {
        var parts = new List<FormatPart>();
        int pos = 0;
        foreach (Match m in TokenPattern().Matches(format))
        {
            string code = m.Groups[1].Value;
            // Braced names not listed for this format stay in the surrounding literal text,
            // unchanged.
            if (!available.Any(p => p.Code == code))
                continue;
            if (m.Index > pos) parts.Add(new FormatPart(false, format[pos..m.Index]));
            parts.Add(new FormatPart(true, code));
            pos = m.Index + m.Length;
        }
        if (pos < format.Length) parts.Add(new FormatPart(false, format[pos..]));
        return parts;
    }

    /// Renders the time left with the countdown tokens of the format.
    public static string Countdown(string format, TimeSpan left)
    {
        var parts = Parse(format, CountdownTokens);
        var used = parts.Where(p => p.IsToken).Select(p => p.Text).ToList();
        // A zero day count is dropped together with the literal text that follows it.
        int dd = parts.IndexOf(new FormatPart(true, "dd"));
        // The day is only dropped when another token remains, so a format of just {dd} still shows
        // 00.
        if (dd >= 0 && used.Count > 1 && CountdownToken("dd", used, left) == "00")
        {
            parts.RemoveAt(dd);
            // Removing the day shifts the next part into its index, so the literal that followed
            // it sits at dd.
            if (dd < parts.Count && !parts[dd].IsToken)
                parts.RemoveAt(dd);
        }
        return string.Concat(parts.Select(p => p.IsToken ? CountdownToken(p.Text, used, left) : p.Text));
    }

    /// Tokens a format actually uses, in the order written.
    public static List<string> UsedTokens(string format, IReadOnlyList<Placeholder> available)
        => Parse(format, available).Where(p => p.IsToken).Select(p => p.Text).ToList();

    /// The time left is rounded up to the smallest unit in use; the largest unit in use holds the whole count above it and smaller units are zero-padded remainders: {mm} alone is total minutes, {HH}:{mm} is hours and minutes, bare {HH} is total hours.
    public static string CountdownToken(string token, IReadOnlyList<string> used, TimeSpan left)
    {
        bool Has(string t) => t == token || used.Contains(t);
        // Units are checked as a whole set, so every token of one format rounds to the same
        // smallest unit.
        double unit = Has("ss") ? 1 : Has("mm") ? 60 : Has("HH") ? 3600 : 86400;
        // Rounds up to whole units, so 61 seconds shown as {HH}:{mm} reads 00:02. Negative spans
        // clamp to zero.
        long w = Math.Max(0, (long)(Math.Ceiling(left.TotalSeconds / unit) * unit));
        foreach (var (t, size) in new (string, long)[] { ("dd", 86400), ("HH", 3600), ("mm", 60), ("ss", 1) })
        {
            if (!Has(t)) continue;
            // The first unit in use takes everything above it, so 90 minutes under bare {mm} reads
            // 90, not 30.
            if (t == token) return (w / size).ToString("00");
            w %= size;
        }
        return "";
    }

    /// Formats a point in time; when an item name is given the {item} token is available too.
    public static string Clock(string format, DateTime time, string? item = null)
        => string.Concat(Parse(format, item is null ? ResetTokens : EstimateTokens)
            .Select(p => p.IsToken ? ClockToken(p.Text, time, item) : p.Text));

    /// Renders a single clock token; unknown tokens render empty.
    public static string ClockToken(string token, DateTime time, string? item = null) => token switch
    {
        "yyyy" => time.ToString("yyyy", CultureInfo.InvariantCulture),
        "MM" => time.Month.ToString("00"),
        "dd" => time.Day.ToString("00"),
        "ddd" => "日一二三四五六"[(int)time.DayOfWeek].ToString(),
        "HH" => time.Hour.ToString("00"),
        "mm" => time.Minute.ToString("00"),
        "ss" => time.Second.ToString("00"),
        "item" => item ?? "",
        _ => "",
    };
}
