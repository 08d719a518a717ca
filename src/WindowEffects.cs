/*
 * Gives windows and tool-strip menus a rounded, flat look. RoundCorners sets the DWM corner
 * preference and border colour on a window handle. FluentMenuRenderer paints the menu background,
 * selected items, text and separators from a theme's Surface and Ink colours, with sizes scaled by
 * a percent value.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace OhMyToken;

// DWM 回角與 1px 邊線，跟系統視窗、開始選單同一套 Win11 語言
internal static class WindowEffects
{
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWCP_ROUND = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);

    public static void RoundCorners(IntPtr handle, Color border)
    {
        var round = DWMWCP_ROUND;
        // The API takes the value by reference as a 4-byte int, so each constant is first copied
        // into a local.
        DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
        var color = ColorTranslator.ToWin32(border); // 0x00BBGGRR
        DwmSetWindowAttribute(handle, DWMWA_BORDER_COLOR, ref color, sizeof(int));
    }
}

// 扁平、圓角 hover，配色跟側欄一致；覆寫自訂 renderer 會丟掉內建的 vsfx 視覺樣式
internal sealed class FluentMenuRenderer : System.Windows.Forms.ToolStripRenderer
{
    private Theme _theme;
    private int _scale;
    private const float HoverInk = 0.09f;

    public FluentMenuRenderer(Theme theme, int scale) { _theme = theme; _scale = scale; }
    /// <summary>
    /// Each channel mixes 91% surface with 9% ink. For example, a surface of 255 and an ink of 0
    /// give 232, a slightly darker shade than the surface.
    /// </summary>
    private Color Hover => Color.FromArgb(
        (int)(_theme.Surface.R * 0.91f + _theme.Ink.R * HoverInk),
        (int)(_theme.Surface.G * 0.91f + _theme.Ink.G * HoverInk),
        (int)(_theme.Surface.B * 0.91f + _theme.Ink.B * HoverInk));

    protected override void OnRenderToolStripBackground(System.Windows.Forms.ToolStripRenderEventArgs e)
        => e.Graphics.Clear(_theme.Surface);
    /// <summary>
    /// Left empty, so the renderer paints no tool-strip border.
    /// </summary>
    protected override void OnRenderToolStripBorder(System.Windows.Forms.ToolStripRenderEventArgs e) { }
    protected override void OnRenderMenuItemBackground(System.Windows.Forms.ToolStripItemRenderEventArgs e)
    {
        // Unselected items keep the surface colour cleared by the background pass.
        if (!e.Item.Selected) return;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var b = new SolidBrush(Hover);
        // _scale is a percent scale: at 150, the inset is 9px and the radius 18px. Integer division
        // truncates.
        var inset = 6 * _scale / 100;
        var r = 12 * _scale / 100;
        e.Graphics.FillRoundedRectangle(b,
            new Rectangle(inset, 0, e.Item.Width - inset * 2, e.Item.Height), new Size(r, r));
    }
    protected override void OnRenderItemText(System.Windows.Forms.ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = _theme.Ink; // 即使項目 disabled 也顯示 Ink 而非灰色
        base.OnRenderItemText(e);
    }
    protected override void OnRenderSeparator(System.Windows.Forms.ToolStripSeparatorRenderEventArgs e)
    {
        using var p = new Pen(Hover);
        // The line spans the item's full width at half its height, drawn in the hover colour.
        e.Graphics.DrawLine(p, 0, e.Item.Height / 2, e.Item.Width, e.Item.Height / 2);
    }
}
