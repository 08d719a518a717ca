/*
 * Tests for settings persistence and for the editable rows of the settings window. The
 * AppSettingsTests run in the "Home" collection inside a TempHome, so Load and Save meet an empty,
 * private home and never run alongside other tests that change HOME. AssertDefaults is the shared
 * check that Load gave defaults. The SettingsModelTests build a SettingsModel over a fresh
 * AppSettings and check four things: metric swaps, blank default labels, PropertyChanged reports,
 * and that edits stay apart from the AppSettings.
 */
namespace OhMyToken.Tests;

[Collection("Home")]
public class AppSettingsTests
{
    /// <summary>
    /// The defaults are the first theme preset, one row per metric in MetricInfo.All order, and the
    /// three default templates.
    /// </summary>
    static void AssertDefaults(AppSettings settings)
    {
        Assert.Equal(Theme.Presets[0].Name, settings.Theme);
        Assert.Equal(MetricInfo.All, settings.Metrics.Select(m => m.Metric));
        Assert.Equal([TimeFormat.DefaultCountdown, TimeFormat.DefaultReset, TimeFormat.DefaultEstimate],
            [settings.CountdownTemplate, settings.ResetTemplate, settings.EstimateTemplate]);
    }

    [Fact]
    public void Without_a_readable_file_the_defaults()
    {
        using var home = new TempHome();
        // The temporary home has no settings file yet, so this covers a missing file.
        AssertDefaults(AppSettings.Load());

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OhMyToken");
        Directory.CreateDirectory(folder);
        // Writes text that is not JSON as settings.json under LocalApplicationData\OhMyToken; Load
        // must still give the defaults rather than fail.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ not json");
        AssertDefaults(AppSettings.Load());
    }

    [Fact]
    public void Save_then_Load_keeps_the_settings_and_upgrades_old_templates()
    {
        using var home = new TempHome();
        var settings = new AppSettings { Theme = "午夜紫", SoonHours = 5, GaugeScale = 137, GaugePinned = true, GaugeLeft = -40 };
        settings.Get(Metric.Week).Label = "Sonnet";
        settings.Metrics.Reverse();
        // Uses the old Chinese field names, which come back from Load upgraded to {HH}:{mm}.
        settings.CountdownTemplate = "{時}:{分}";
        settings.Save();

        var loaded = AppSettings.Load();
        // A negative GaugeLeft has to survive the round trip as well.
        Assert.Equal(("午夜紫", 5, 137, true, -40), (loaded.Theme, loaded.SoonHours, loaded.GaugeScale, loaded.GaugePinned, loaded.GaugeLeft));
        Assert.Equal([Metric.Fable, Metric.Week, Metric.Session], loaded.Metrics.Select(m => m.Metric));
        Assert.Equal("Sonnet", loaded.Get(Metric.Week).DisplayLabel);
        Assert.Equal("{HH}:{mm}", loaded.CountdownTemplate);
    }
}

public class SettingsModelTests
{
    [Fact]
    public void Choosing_another_metric_swaps_the_two_rows()
    {
        var model = new SettingsModel(new AppSettings());
        var (first, second) = (model.Rows[0], model.Rows[1]);
        first.Label = "Sonnet";

        // An index of -1, as from a combo box with nothing selected, is ignored, and choosing
        // index 0 again leaves Session in place.
        first.MetricIndex = -1;
        first.MetricIndex = 0;
        Assert.Equal(Metric.Session, first.Setting.Metric);

        // Index 1 is the Week row, so the two rows trade metrics. Each label goes with its metric:
        // the first row now shows Week's default label, and the second keeps "Sonnet" with
        // Session.
        first.MetricIndex = 1;
        Assert.Equal((Metric.Week, "本週"), (first.Setting.Metric, first.Label));
        Assert.Equal((Metric.Session, "Sonnet"), (second.Setting.Metric, second.Label));
    }

    [Fact]
    public void A_label_equal_to_the_default_is_stored_blank()
    {
        var row = new SettingsModel(new AppSettings()).Rows[1];
        row.Label = "Sonnet";
        Assert.True(row.CanReset);

        // Typing the default label back stores "" and turns off CanReset, so the setting follows
        // any later change of the default.
        row.Label = MetricInfo.DefaultLabel(Metric.Week);
        Assert.Equal("", row.Setting.Label);
        Assert.False(row.CanReset);

        row.Label = "Sonnet";
        // ResetLabel gives the same result as typing the default.
        row.ResetLabel();
        Assert.Equal(("", MetricInfo.DefaultLabel(Metric.Week), false), (row.Setting.Label, row.Label, row.CanReset));
    }

    /// <summary>
    /// The settings window hears of each choice through PropertyChanged, to redraw the icon and light 套用.
    /// </summary>
    [Fact]
    public void Choices_are_reported_and_percent_needs_the_icon()
    {
        var row = new SettingsModel(new AppSettings()).Rows[0];
        var reported = new List<string?>();
        row.PropertyChanged += (_, e) => reported.Add(e.PropertyName);
        // Choosing icon index 1 turns off CanChoosePercent.
        row.IconIndex = 1;
        Assert.False(row.CanChoosePercent);
        // A combo box with no selection gives -1, which changes nothing.
        row.IconIndex = -1;
        row.ResetIndex = -1;
        Assert.False(row.Setting.ShowOnIcon);
        // Reset index 2 maps to ClockThenCountdown.
        row.ResetIndex = 2;
        Assert.Equal(ResetDisplay.ClockThenCountdown, row.Setting.Reset);
        // The exact list shows that each -1 raised nothing and that no other property name was
        // reported.
        Assert.Equal([nameof(MetricRow.CanChoosePercent), nameof(MetricRow.ResetIndex)], reported);
    }

    [Fact]
    public void Edits_reach_the_settings_only_through_copies()
    {
        var settings = new AppSettings();
        var model = new SettingsModel(settings);
        model.Rows[0].Label = "Sonnet";
        // The row edits its own copy of the setting, so the AppSettings given to the model still
        // holds its blank label.
        Assert.Equal("", settings.Get(Metric.Session).Label);

        var saved = model.ToSettings();
        model.Rows[0].Label = "Opus";
        // ToSettings hands back copies, so a later edit to a row does not reach the list already
        // taken.
        Assert.Equal("Sonnet", saved[0].Label);
    }
}
