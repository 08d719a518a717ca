namespace OhMyToken;

/// <summary>
/// 每個 metric 的名字：選單上的全名，以及沒自訂時顯示的預設名稱。
/// </summary>
internal static class MetricInfo
{
    /// <summary>
    /// Every metric, in the order of the metric combo box; MetricRow indexes into it.
    /// </summary>
    public static readonly Metric[] All = [Metric.Session, Metric.Week, Metric.Fable];

    public static string MenuName(Metric metric) => metric switch
    {
        Metric.Session => "目前工作階段",
        Metric.Week => "本週（所有模型）",
        _ => "本週（Fable）",
    };

    public static string DefaultLabel(Metric metric) => metric switch
    {
        Metric.Session => "工作階段",
        Metric.Week => "本週",
        _ => "本週 Fable",
    };
}
