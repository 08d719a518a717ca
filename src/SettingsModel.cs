using System.Collections.ObjectModel;

namespace OhMyToken;

/// <summary>
/// 設定視窗編輯用的副本：每個 metric 一列，改動只在這份 model 上，要存的時候才複製回設定。
/// </summary>
sealed class SettingsModel
{
    public ObservableCollection<MetricRow> Rows { get; } = [];

    public SettingsModel(AppSettings settings)
    {
        // Each row gets a clone, so edits made here do not touch settings until they are saved.
        foreach (var metric in settings.Metrics)
            Rows.Add(new(metric.Clone(), this));
    }

    /// <summary>
    /// 把這一列換成另一個 metric：跟原本顯示那個 metric 的列互換設定。
    /// </summary>
    public void SwapMetric(MetricRow row, Metric metric)
    {
        // First throws if no row shows the metric, so every metric choice has to appear in exactly
        // one row.
        var other = Rows.First(r => r.Setting.Metric == metric);
        var mine = row.Setting;
        // Both settings are read before either row is replaced, so the swap does not lose one of
        // them.
        row.Replace(other.Setting);
        other.Replace(mine);
    }

    /// <summary>
    /// 複製一份回去：model 會繼續被編輯，不照抄出去的話按了「取消」之後它還是改了的。
    /// </summary>
    public List<MetricSetting> ToSettings() => [.. Rows.Select(r => r.Setting.Clone())];
}
