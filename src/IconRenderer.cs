using System.Drawing;
using System.Drawing.Drawing2D;

namespace OhMyToken;

/// <summary>圖示上的一條長條：填到 Percent，用 Color 上色。</summary>
record IconBar(double Percent, Color Color);

/// <summary>圖示上的一個數字：Back 當底色，Ink 當字色。</summary>
record IconNumber(string Text, Color Back, Color Ink);

/// <summary>
/// 畫工作列圖示：一兩個數字上下疊，或三條以上並排的長條。size 是正方形的邊長（工作列用小圖示尺寸，設定預覽用 256）。
/// </summary>
static class IconRenderer
{
    /// <summary>
    /// Each number gets an equal band across the whole width, stacked top to bottom, and its text is
    /// scaled to fill the band.
    /// </summary>
    public static Bitmap Draw(int size, List<IconNumber> numbers)
    {
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var family = new FontFamily("Segoe UI");
        for (int i = 0; i < numbers.Count; i++)
        {
            // Band edges are rounded from the exact fraction, so the bands meet without a gap.
            int top = size * i / numbers.Count, bottom = size * (i + 1) / numbers.Count;
            var band = new Rectangle(0, top, size, bottom - top);
            using (var back = new SolidBrush(numbers[i].Back))
                g.FillRectangle(back, band);
            using var path = new GraphicsPath();
            path.AddString(numbers[i].Text, family, (int)FontStyle.Bold, 100, PointF.Empty, StringFormat.GenericTypographic);
            FitInto(path, band);
            using var ink = new SolidBrush(numbers[i].Ink);
            g.FillPath(ink, path);
        }
        return bitmap;
    }

    /// <summary>
    /// Bars stand side by side, each over a faint track of its own colour, filled from the bottom.
    /// </summary>
    public static Bitmap DrawBars(int size, IconBar[] bars)
    {
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        for (int i = 0; i < bars.Length; i++)
        {
            int left = size * i / bars.Length, right = size * (i + 1) / bars.Length;
            // A gap of 1/32 of the icon, at least one pixel, keeps neighbouring bars apart.
            int gap = i == bars.Length - 1 ? 0 : Math.Max(1, size / 32);
            int width = right - left - gap;
            using (var track = new SolidBrush(Color.FromArgb(72, bars[i].Color)))
                g.FillRectangle(track, left, 0, width, size);
            int filled = (int)Math.Round(size * Math.Clamp(bars[i].Percent, 0, 100) / 100);
            using var fill = new SolidBrush(bars[i].Color);
            g.FillRectangle(fill, left, size - filled, width, filled);
        }
        return bitmap;
    }

    /// <summary>
    /// Scales the glyphs, keeping their shape, to fill the band less a small margin, and centres them.
    /// </summary>
    static void FitInto(GraphicsPath path, Rectangle band)
    {
        var bounds = path.GetBounds();
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        float margin = Math.Max(1, band.Height / 12f);
        float scale = Math.Min((band.Width - margin * 2) / bounds.Width, (band.Height - margin * 2) / bounds.Height);
        using var matrix = new Matrix();
        matrix.Translate(band.X + band.Width / 2f, band.Y + band.Height / 2f);
        matrix.Scale(scale, scale);
        matrix.Translate(-(bounds.X + bounds.Width / 2), -(bounds.Y + bounds.Height / 2));
        path.Transform(matrix);
    }
}
