using System.IO;
using System.Text.Json;

namespace OhMyToken;

/// <summary>
/// 程式的設定：一個 JSON 檔，跟 UsageClient 用同一個資料夾。
/// </summary>
internal sealed class AppSettings
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OhMyToken", "settings.json");

    /// <summary>
    /// The sizes offered by the settings, tooltip and menu scale boxes, which index into this.
    /// </summary>
    public static int[] ScaleOptions { get; } = [75, 100, 125, 150, 175, 200];

    /// <summary>
    /// The gauge is also resized by hand, so its box adds the current size to these.
    /// </summary>
    public static int[] GaugeScaleOptions { get; } = [50, 75, 100, 125, 150, 200];

    public string Theme { get; set; } = OhMyToken.Theme.Presets[0].Name;

    /// <summary>
    /// One row per metric: SettingsModel.SwapMetric needs every metric in exactly one row.
    /// </summary>
    public List<MetricSetting> Metrics { get; set; } = [.. MetricInfo.All.Select(m => new MetricSetting
    {
        Metric = m,
        ShowOnIcon = m != Metric.Fable,
        Reset = m == Metric.Session ? ResetDisplay.Countdown : ResetDisplay.ClockThenCountdown,
    })];

    public string CountdownTemplate { get; set; } = TimeFormat.DefaultCountdown;
    public string ResetTemplate { get; set; } = TimeFormat.DefaultReset;
    public string EstimateTemplate { get; set; } = TimeFormat.DefaultEstimate;

    /// <summary>剩不到這麼多小時，「重置→倒數」的項目改用倒數（1–168）。</summary>
    public int SoonHours { get; set; } = 24;

    public int SettingsScale { get; set; } = 100;
    public int TooltipScale { get; set; } = 100;
    public int MenuScale { get; set; } = 100;
    public int GaugeScale { get; set; } = 100;

    public bool GaugePinned { get; set; }
    public int GaugeLeft { get; set; }
    public int GaugeTop { get; set; }
    public bool ShowGaugeTitle { get; set; }
    public string GaugeTitle { get; set; } = "Claude 用量";

    public MetricSetting Get(Metric metric) => Metrics.First(m => m.Metric == metric);

    /// <summary>
    /// 讀設定檔；沒有檔案或讀不懂就用預設值。
    /// </summary>
    public static AppSettings Load()
    {
        AppSettings settings;
        try
        {
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
        // Earlier versions wrote the templates with {時}-style fields.
        settings.CountdownTemplate = TimeFormat.Upgrade(settings.CountdownTemplate);
        settings.ResetTemplate = TimeFormat.Upgrade(settings.ResetTemplate);
        settings.EstimateTemplate = TimeFormat.Upgrade(settings.EstimateTemplate);
        return settings;
    }

    /// <summary>
    /// IOException and UnauthorizedAccessException are left to the caller, which tells the user.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
    }
}
