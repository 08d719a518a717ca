/*
 * Tests for TimeFormat templates, where tokens in braces are filled in. Countdown fills a
 * remaining TimeSpan, Clock fills a moment plus an optional item label, and Upgrade rewrites
 * templates that use the old field names. Countdown rounds up to whole minutes, treats negative
 * time as zero, and puts the whole rest into the largest unit present. Braces holding no known
 * token stay as text.
 */
namespace OhMyToken.Tests;

public class TimeFormatTests
{
    /// <summary>
    /// A fixed moment whose hour, minute and second are single digits, so the zero padding shows.
    /// </summary>
    static readonly DateTime Sunday = new(2026, 12, 13, 9, 5, 7);

    [Fact]
    public void Countdown_rounds_up_and_the_largest_unit_holds_the_rest()
    {
        // 61 seconds rounds up to two whole minutes, so the default countdown reads 00:02.
        Assert.Equal("-00:02", TimeFormat.Countdown(TimeFormat.DefaultCountdown, TimeSpan.FromSeconds(61)));
        // With {mm} as the only unit, 90 minutes stays 90 rather than wrapping to 30; likewise 25
        // hours stays 25 when {HH} is the largest unit.
        Assert.Equal("90", TimeFormat.Countdown("{mm}", TimeSpan.FromMinutes(90)));
        Assert.Equal("25:30", TimeFormat.Countdown("{HH}:{mm}", new TimeSpan(25, 30, 0)));
        // Time already past shows as zero, not as a negative count.
        Assert.Equal("00:00", TimeFormat.Countdown("{HH}:{mm}", TimeSpan.FromMinutes(-5)));
    }

    [Fact]
    public void Countdown_drops_a_zero_day_with_its_text_unless_alone()
    {
        // A zero day drops both {dd} and the text after it, but 29 hours gives 1 day and 5 hours.
        Assert.Equal("05時", TimeFormat.Countdown("{dd}天{HH}時", TimeSpan.FromHours(5)));
        Assert.Equal("01天05時", TimeFormat.Countdown("{dd}天{HH}時", TimeSpan.FromHours(29)));
        Assert.Equal("00", TimeFormat.Countdown("{dd}", TimeSpan.Zero));
    }

    [Fact]
    public void Clock_fills_every_token()
    {
        Assert.Equal("2026/12/13（日）09:05:07", TimeFormat.Clock("{yyyy}/{MM}/{dd}（{ddd}）{HH}:{mm}:{ss}", Sunday));
        // The default estimate template shows the item label along with month, day, hour and
        // minute.
        Assert.Equal("預計 本週 12/13 09:05 重置", TimeFormat.Clock(TimeFormat.DefaultEstimate, Sunday, "本週"));
    }

    [Fact]
    public void Braces_a_format_does_not_offer_stay_as_text()
    {
        // {item} stays as text when Clock gets no label, and a clock token such as {yyyy} stays as
        // text in a countdown.
        Assert.Equal("{item} 09 {foo}", TimeFormat.Clock("{item} {HH} {foo}", Sunday));
        Assert.Equal("{yyyy} 01", TimeFormat.Countdown("{yyyy} {mm}", TimeSpan.FromSeconds(60)));
    }

    [Fact]
    public void Upgrade_renames_old_fields()
    {
        Assert.Equal("{HH}:{mm}:{ss}", TimeFormat.Upgrade("{時}:{分}:{秒}"));
        // {MM} once meant minutes.
        Assert.Equal("-{HH}:{mm}", TimeFormat.Upgrade("-{HH}:{MM}"));
        // Each old Chinese field becomes its token: item, month, day, weekday, and then day again.
        Assert.Equal("{item} {MM}/{dd} {ddd} {dd}", TimeFormat.Upgrade("{項目} {月}/{日} {週} {天}"));
    }
}
