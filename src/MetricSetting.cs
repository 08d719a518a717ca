using System.Text.Json.Serialization;

namespace OhMyToken;

/// <summary>
/// 一個 metric 的顯示設定（存成 JSON）：名字、要不要顯示在圖示上、已用/剩下、重置時間的顯示方式。
/// </summary>
internal sealed class MetricSetting
{
    public Metric Metric { get; set; }

    /// <summary>
    /// Empty means the default name, so an untouched label keeps following the language.
    /// </summary>
    public string Label { get; set; } = "";

    public bool ShowOnIcon { get; set; }
    public bool ShowRemaining { get; set; }
    public ResetDisplay Reset { get; set; }

    /// <summary>畫面上的名字：自訂的，沒有就用預設名稱。</summary>
    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(Label) ? MetricInfo.DefaultLabel(Metric) : Label;

    /// <summary>
    /// Every field is a value, so a member-wise copy is a full copy.
    /// </summary>
    public MetricSetting Clone() => (MetricSetting)MemberwiseClone();
}
