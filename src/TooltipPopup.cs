/*
 * Draws a status tooltip with one row per TooltipLine, then an optional highlight and note, and
 * always a footer. MeasureContent and DrawContent walk the rows in the same order, and each row is
 * one font height, so the measured size matches what is drawn. The width is the widest row plus
 * padding on both sides, all in Px-scaled pixels.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OhMyToken;

/// <summary>
/// 一列文字；Percent 是整串裡用 Color 上色的那一段，其餘用一般字色。
/// </summary>
record TooltipLine(string Before, string Percent, Color Color, string After);

/// <summary>
/// 狀態小框：每個 metric 一列文字（百分比上色），再加上醒目的一行、附註跟頁尾。
/// </summary>
sealed class TooltipPopup : PopupForm
{
    /// <summary>
    /// Logical sizes, scaled through MakeFont and Px.
    /// </summary>
    const float FontSize = 12;
    const float Pad = 12;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<TooltipLine> Lines { get; set; } = [];

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Highlight { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Note { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Footer { get; set; } = "";

    /// <summary>
    /// This order must match DrawContent. Footer is always yielded, even when empty, so Max in
    /// MeasureContent never sees an empty list.
    /// </summary>
    IEnumerable<string> Rows()
    {
        foreach (var line in Lines) yield return line.Before + line.Percent + line.After;
        if (Highlight.Length > 0) yield return Highlight;
        if (Note.Length > 0) yield return Note;
        yield return Footer;
    }

    /// <summary>
    /// GenericTypographic measures without extra padding, so measured widths match the drawn text;
    /// NoWrap keeps each row on one line.
    /// </summary>
    static StringFormat MakeFormat() => new(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoWrap };

    protected override Size MeasureContent(Graphics g)
    {
        using var font = MakeFont(FontSize);
        using var format = MakeFormat();
        // Uses the same rendering hint as OnPaint so the measurements match the drawing.
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        var rows = Rows().ToList();
        // Example at 96 DPI and 100%: the widest row is 180 px, and padding adds 24, giving 204.
        var width = (int)Math.Ceiling(rows.Max(text => g.MeasureString(text, font, PointF.Empty, format).Width) + Px(Pad * 2));
        return new(width, (int)Math.Ceiling(font.GetHeight(g) * rows.Count + Px(Pad * 2)));
    }

    protected override void DrawContent(Graphics g)
    {
        using var font = MakeFont(FontSize);
        using var format = MakeFormat();
        using var ink = new SolidBrush(Theme.Ink);
        using var highlight = new SolidBrush(Theme.Highlight);

        var x = Px(Pad);
        var y = Px(Pad);
        var height = font.GetHeight(g);

        foreach (var line in Lines)
        {
            DrawLine(g, line, font, format, ink, x, y);
            y += height;
        }
        if (Highlight.Length > 0)
        {
            g.DrawString(Highlight, font, highlight, x, y, format);
            y += height;
        }
        if (Note.Length > 0)
        {
            // The secondary brush is only created when there is a note to draw.
            using var secondary = new SolidBrush(Theme.SecondaryInk);
            g.DrawString(Note, font, secondary, x, y, format);
            y += height;
        }
        g.DrawString(Footer, font, ink, x, y, format);
    }

    /// <summary>
    /// 同一列文字畫兩遍：一般色只畫百分比以外的部分，彩色只畫百分比那一段。
    /// </summary>
    void DrawLine(Graphics g, TooltipLine line, Font font, StringFormat format, Brush ink, float x, float y)
    {
        var all = line.Before + line.Percent + line.After;

        using var sampleFormat = (StringFormat)format.Clone();
        // The range starts after Before and covers Percent; for Before "Week " and Percent "42%",
        // it is (5, 3).
        sampleFormat.SetMeasurableCharacterRanges([new(line.Before.Length, line.Percent.Length)]);
        // The layout box is two font heights tall so the single-line text fits; the first region
        // belongs to the only range.
        using var region = g.MeasureCharacterRanges(all, font, new(x, y, Width, font.GetHeight(g) * 2), sampleFormat)[0];
        using var accent = new SolidBrush(line.Color);

        var state = g.Save();
        // Save and Restore keep each clip from leaking into the next row. This first pass draws
        // everything except the percent in the normal ink.
        g.SetClip(region, CombineMode.Exclude);
        g.DrawString(all, font, ink, x, y, format);
        g.Restore(state);

        state = g.Save();
        // The second pass draws the same full string clipped to the percent, so the glyph
        // positions are identical and only the colour changes.
        g.SetClip(region, CombineMode.Intersect);
        g.DrawString(all, font, accent, x, y, format);
        g.Restore(state);
    }
}
