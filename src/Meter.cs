using System.Drawing;

namespace OhMyToken;

/// <summary>
/// 一個 meter 的顯示資料：名字、已用百分比、要顯示的百分比、值跟重置時間的文字、顏色。
/// </summary>
record Meter(string Label, double UsedPercent, double ShownPercent, string ValueText, string ResetText, Color Color);
