/*
 * View model for one row of the settings window. Every edit writes straight into Setting, the
 * cloned MetricSetting held by the owning SettingsModel. The index properties translate between
 * combo box positions and the setting's fields. Choosing another metric goes through
 * owner.SwapMetric, which swaps settings with the row that currently shows that metric and calls
 * Replace on both rows. Replace then raises a change for every property so the bindings reload.
 */
using System.ComponentModel;

namespace OhMyToken;

/// <summary>
/// 設定視窗裡一個 metric 的一列：要不要顯示在圖示上、哪個 metric、名字、已用/剩下、重置時間的顯示方式。
/// </summary>
sealed class MetricRow(MetricSetting setting, SettingsModel owner) : INotifyPropertyChanged
{
    /// <summary>
    /// 文字框裡的原樣；人沒動過的名字不該被寫死成它現在的翻譯（見 Label）。
    /// </summary>
    string labelText = setting.DisplayLabel;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Replaced only through Replace when two rows swap metrics.
    /// </summary>
    public MetricSetting Setting { get; private set; } = setting;

    /// <summary>
    /// The array order must match the getters: IconIndex 0 means shown, PercentIndex 0 means used,
    /// and ResetIndex follows the ResetDisplay values.
    /// </summary>
    public string[] IconNames { get; } = ["顯示", "不顯示"];
    /// <summary>
    /// Built in MetricInfo.All order, so a position in this list is the same index MetricIndex
    /// uses.
    /// </summary>
    public string[] MetricNames { get; } = [.. MetricInfo.All.Select(m => MetricInfo.MenuName(m))];
    public string[] PercentNames { get; } = ["已用", "剩下"];
    public string[] ResetNames { get; } = ["倒數", "重置", "重置→倒數"];

    public int IconIndex
    {
        get => Setting.ShowOnIcon ? 0 : 1;
        set
        {
            // Negative values are ignored because a WPF selector reports -1 when nothing is
            // selected.
            if (value < 0) return;
            Setting.ShowOnIcon = value == 0;
            // Only CanChoosePercent is raised, which enables or disables the percent choice to
            // match.
            Notify(nameof(CanChoosePercent));
        }
    }

    public int MetricIndex
    {
        get => Array.IndexOf(MetricInfo.All, Setting.Metric);
        set
        {
            // Re-selecting the row's current metric is a no-op, so a row never swaps with itself.
            if (value < 0 || value == MetricIndex) return;
            // The swap moves whole settings between the two rows, so each metric stays in exactly
            // one row.
            owner.SwapMetric(this, MetricInfo.All[value]);
        }
    }

    public string Label
    {
        get => labelText;
        set
        {
            // The raw text, spaces included, stays in the box; only the stored label is trimmed.
            labelText = value;
            var trimmed = value.Trim();
            // Trimmed text equal to the default is stored as empty, so the row keeps following the
            // default label instead of freezing the current text.
            Setting.Label = trimmed == MetricInfo.DefaultLabel(Setting.Metric) ? "" : trimmed;
            Notify(nameof(CanReset));
        }
    }

    /// <summary>
    /// 名稱預設跟著語言走；使用者自訂過（例如顯示 Sonnet）才有東西可以還原。
    /// </summary>
    public bool CanReset => labelText != MetricInfo.DefaultLabel(Setting.Metric);

    public int PercentIndex
    {
        get => Setting.ShowRemaining ? 1 : 0;
        set
        {
            if (value < 0) return;
            Setting.ShowRemaining = value == 1;
            Notify(nameof(PercentIndex));
        }
    }

    /// <summary>
    /// 已用/剩下只管工作列圖示，所以沒顯示在圖示上就不能選。
    /// </summary>
    public bool CanChoosePercent => Setting.ShowOnIcon;

    public int ResetIndex
    {
        get => (int)Setting.Reset;
        // Relies on ResetNames being in the same order as the ResetDisplay values.
        // Notified like the other choices, so the settings window sees the change and lights 套用.
        set { if (value >= 0) { Setting.Reset = (ResetDisplay)value; Notify(nameof(ResetIndex)); } }
    }

    /// <summary>
    /// 把名字還原成預設（跟著語言走）。
    /// </summary>
    public void ResetLabel()
    {
        Setting.Label = "";
        labelText = Setting.DisplayLabel;
        // Both Label and CanReset change here, so everything is raised.
        NotifyAll();
    }

    /// <summary>
    /// 換成另一份 metric 設定（兩列互換 metric 時用）。
    /// </summary>
    public void Replace(MetricSetting other)
    {
        Setting = other;
        // The raw text belonged to the old setting, so it is reloaded from the new one.
        labelText = other.DisplayLabel;
        NotifyAll();
    }

    /// <summary>
    /// An empty property name tells WPF bindings that all properties changed.
    /// </summary>
    public void NotifyAll() => Notify("");

    void Notify(string property) => PropertyChanged?.Invoke(this, new(property));
}
