using System.Globalization;

namespace OhMyToken.Tests;

[Collection("Home")]
public class UsageClientTests
{
    static async Task<List<UsageLimit>> FetchWith(string? usage)
    {
        using var home = new TempHome();
        home.InstallClaude();
        if (usage != null) File.WriteAllText(home.UsageFile, usage);
        return await UsageClient.FetchAsync();
    }

    [Fact]
    public async Task Reads_each_limit_from_usage()
    {
        var limits = await FetchWith("""
            Current session: 12% used · resets 3:59pm (Asia/Taipei)
            Current week (all models): 40.5% used · resets Dec 18, 9am (Asia/Taipei)
            Current week (Fable): 7% used · resets Dec 18, 9:30am (Asia/Taipei)
            """);

        Assert.Equal([Metric.Session, Metric.Week, Metric.Fable], limits.Select(l => l.Metric));
        Assert.Equal(["Current session", "本週 all models", "本週 Fable"], limits.Select(l => l.Label));
        Assert.Equal([12, 40.5, 7], limits.Select(l => l.Percent));
        // The trailing time-zone note is not part of the reset text.
        Assert.Equal(["3:59pm", "Dec 18, 9am", "Dec 18, 9:30am"], limits.Select(l => l.ResetText));
        Assert.Equal((15, 59), (limits[0].ResetAt!.Value.Hour, limits[0].ResetAt!.Value.Minute));
        Assert.Equal((12, 18, 9, 30), (limits[2].ResetAt!.Value.Month, limits[2].ResetAt!.Value.Day,
            limits[2].ResetAt!.Value.Hour, limits[2].ResetAt!.Value.Minute));
    }

    /// <summary>
    /// Resets a few hours ahead come back as that moment whatever the hour and day: the year and day
    /// roll-over of ParseReset is what holds this across midnight and New Year.
    /// </summary>
    [Fact]
    public async Task Resets_ahead_and_unknown_labels()
    {
        var now = DateTime.Now;
        var dated = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddHours(3);
        var timed = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(5);
        static string Meridiem(DateTime t) => t.Hour < 12 ? "am" : "pm";
        var limits = await FetchWith($"""
            Current week (Opus): 3% used
            Current session: 50% used · resets {dated.ToString("MMM d, h:mm", CultureInfo.InvariantCulture)}{Meridiem(dated)}
            Current week (all models): 60% used · resets {timed.ToString("%h", CultureInfo.InvariantCulture)}{Meridiem(timed)} (Asia/Taipei)
            """);

        Assert.Equal(new UsageLimit(null, "本週 Opus", 3, null, ""), limits[0]);
        Assert.Equal(dated, limits[1].ResetAt);
        Assert.Equal(timed, limits[2].ResetAt);
    }

    [Fact]
    public async Task Fetch_errors()
    {
        // Without the usage file /usage is a prompt to a model: polling has to stop.
        await Assert.ThrowsAsync<NotLocalCommandException>(() => FetchWith(null));
        var error = await Assert.ThrowsAsync<Exception>(() => FetchWith("You are signed out."));
        Assert.Equal("無法解析用量，請確認已登入 Claude Code", error.Message);

        using var home = new TempHome();
        error = await Assert.ThrowsAsync<Exception>(UsageClient.FetchAsync);
        Assert.Equal("找不到 claude.exe", error.Message);
    }
}
