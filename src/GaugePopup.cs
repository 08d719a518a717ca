using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace OhMyToken;

/// <summary>
/// 點圖示打開的用量小組件：每個 metric 一條長條，加上標題、醒目的一行、附註跟頁尾。
/// 可以釘住、拖著移動、拉右下角縮放，右上角有釘選跟關閉。
/// </summary>
sealed class GaugePopup : PopupForm
{
    const float FontSize = 12;
    const float SmallSize = 11;
    const float Pad = 12;
    const float MinWidth = 220;
    const float BarHeight = 6;
    const float ButtonSize = 18;
    const float GripSize = 12;
    const int MinScale = 50, MaxScale = 400;

    enum Drag { None, Move, Resize }

    Drag drag;
    Point dragStart;
    Point startLocation;
    Size startSize;
    int startScale;
    bool moved;
    RectangleF pinBox, closeBox;
    RectangleF? pressedBox;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Title { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<Meter> Meters { get; set; } = [];

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Highlight { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Note { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Footer { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Pinned { get; private set; }

    /// <summary>The pin button was clicked; Pinned has already flipped.</summary>
    public event Action? PinChanged;

    public event Action? CloseClicked;

    /// <summary>A move or a resize has ended: the place or ScalePercent is new.</summary>
    public event Action? Placed;

    /// <summary>
    /// From code, so it raises no PinChanged: the caller saves by itself.
    /// </summary>
    public void SetPinned(bool pinned)
    {
        Pinned = pinned;
        Invalidate();
    }

    /// <summary>
    /// Same as TooltipPopup's: measured widths match drawn widths, one line per row.
    /// </summary>
    static StringFormat MakeFormat() => new(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoWrap };

    protected override Size MeasureContent(Graphics g) => Render(g, draw: false);

    protected override void DrawContent(Graphics g) => Render(g, draw: true);

    /// <summary>
    /// One walk over the rows serves both measuring and drawing, so the two cannot disagree on the
    /// height. Drawing aligns to the width that measuring gave the form.
    /// </summary>
    Size Render(Graphics g, bool draw)
    {
        using var font = MakeFont(FontSize);
        using var bold = MakeFont(FontSize, FontStyle.Bold);
        using var small = MakeFont(SmallSize);
        using var format = MakeFormat();
        using var ink = new SolidBrush(Theme.Ink);
        using var secondary = new SolidBrush(Theme.SecondaryInk);
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        float TextWidth(string text, Font f) => g.MeasureString(text, f, PointF.Empty, format).Width;

        float pad = Px(Pad), button = Px(ButtonSize), gap = Px(6);
        float right = draw ? Width - pad : 0;
        float width = Px(MinWidth);

        // The header holds the title, if any, and always the pin and close buttons at its right.
        float header = Math.Max(bold.GetHeight(g), button);
        width = Math.Max(width, (Title.Length > 0 ? TextWidth(Title, bold) + gap : 0) + button * 2 + gap);
        closeBox = new(Width - pad - button, pad + (header - button) / 2, button, button);
        pinBox = new(closeBox.X - gap - button, closeBox.Y, button, button);
        if (draw)
        {
            if (Title.Length > 0) g.DrawString(Title, bold, ink, pad, pad + (header - bold.GetHeight(g)) / 2, format);
            DrawPin(g, pinBox);
            DrawClose(g, closeBox);
        }
        float y = pad + header + gap;

        foreach (var meter in Meters)
        {
            // The label and value share a line, the value right-aligned in the meter's colour.
            width = Math.Max(width, TextWidth(meter.Label, font) + gap * 3 + TextWidth(meter.ValueText, bold));
            if (draw)
            {
                using var accent = new SolidBrush(meter.Color);
                g.DrawString(meter.Label, font, ink, pad, y, format);
                g.DrawString(meter.ValueText, bold, accent, right - TextWidth(meter.ValueText, bold), y, format);
            }
            y += font.GetHeight(g) + Px(4);
            if (draw) DrawBar(g, new RectangleF(pad, y, right - pad, Px(BarHeight)), meter);
            y += Px(BarHeight) + Px(4);
            // The note goes by what is used, whichever of used or remaining the bar shows.
            var reset = Theme.SeverityNote(meter.UsedPercent) + meter.ResetText;
            if (reset.Length > 0)
            {
                width = Math.Max(width, TextWidth(reset, small));
                if (draw) g.DrawString(reset, small, secondary, pad, y, format);
                y += small.GetHeight(g);
            }
            y += gap;
        }

        using var highlight = new SolidBrush(Theme.Highlight);
        // As in TooltipPopup, the highlight and the note show only when set, and the footer always.
        foreach (var (text, brush, always) in new[] { (Highlight, highlight, false), (Note, secondary, false), (Footer, ink, true) })
        {
            if (text.Length == 0 && !always) continue;
            width = Math.Max(width, TextWidth(text, font));
            if (draw) g.DrawString(text, font, brush, pad, y, format);
            y += font.GetHeight(g);
        }
        if (draw) DrawGrip(g);
        return new((int)Math.Ceiling(width + pad * 2), (int)Math.Ceiling(y + pad));
    }

    /// <summary>
    /// A faint track in the meter's colour, filled to ShownPercent.
    /// </summary>
    static void DrawBar(Graphics g, RectangleF box, Meter meter)
    {
        var corner = new SizeF(box.Height, box.Height);
        using var track = new SolidBrush(Color.FromArgb(60, meter.Color));
        g.FillRoundedRectangle(track, box, corner);
        var filled = box with { Width = box.Width * (float)Math.Clamp(meter.ShownPercent, 0, 100) / 100 };
        if (filled.Width <= 0) return;
        using var fill = new SolidBrush(meter.Color);
        g.FillRoundedRectangle(fill, filled, corner);
    }

    /// <summary>
    /// A push pin: a round head over its needle, filled in the highlight colour while pinned.
    /// </summary>
    void DrawPin(Graphics g, RectangleF box)
    {
        float s = box.Width, cx = box.X + s / 2;
        var head = new RectangleF(cx - s * 0.25f, box.Y + s * 0.1f, s * 0.5f, s * 0.5f);
        using var pen = new Pen(Pinned ? Theme.Highlight : Theme.SecondaryInk, Math.Max(1, s / 10));
        g.DrawLine(pen, cx, head.Bottom, cx, box.Y + s * 0.95f);
        if (Pinned)
        {
            using var fill = new SolidBrush(Theme.Highlight);
            g.FillEllipse(fill, head);
        }
        else g.DrawEllipse(pen, head);
    }

    void DrawClose(Graphics g, RectangleF box)
    {
        float inset = box.Width * 0.2f;
        using var pen = new Pen(Theme.SecondaryInk, Math.Max(1, box.Width / 10));
        g.DrawLine(pen, box.Left + inset, box.Top + inset, box.Right - inset, box.Bottom - inset);
        g.DrawLine(pen, box.Right - inset, box.Top + inset, box.Left + inset, box.Bottom - inset);
    }

    /// <summary>
    /// Two short diagonals in the corner show where to pull.
    /// </summary>
    void DrawGrip(Graphics g)
    {
        using var pen = new Pen(Theme.SecondaryInk, Math.Max(1, Px(1)));
        float x = Width - Px(3), y = Height - Px(3);
        foreach (var length in new[] { Px(GripSize) - Px(3), Px(GripSize) / 2 })
            g.DrawLine(pen, x - length, y, x, y - length);
    }

    RectangleF GripBox => new(Width - Px(GripSize), Height - Px(GripSize), Px(GripSize), Px(GripSize));

    RectangleF? ButtonAt(Point p) => pinBox.Contains(p) ? pinBox : closeBox.Contains(p) ? closeBox : null;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        pressedBox = ButtonAt(e.Location);
        if (pressedBox != null) return;
        // Screen positions, since the form itself moves under the pointer while dragging.
        dragStart = MousePosition;
        startLocation = Location;
        startSize = Size;
        startScale = ScalePercent;
        moved = false;
        drag = GripBox.Contains(e.Location) ? Drag.Resize : Drag.Move;
        Sizing = drag == Drag.Resize;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int dx = MousePosition.X - dragStart.X, dy = MousePosition.Y - dragStart.Y;
        switch (drag)
        {
            case Drag.Move:
                // A click that wobbles a pixel or two is not a move.
                if (!moved && Math.Abs(dx) < SystemInformation.DragSize.Width && Math.Abs(dy) < SystemInformation.DragSize.Height) return;
                moved = true;
                Floating = true;
                Location = new(startLocation.X + dx, startLocation.Y + dy);
                break;
            case Drag.Resize:
                // The scale grows with whichever side the pointer stretched more; the top-left stays.
                var stretch = Math.Max((startSize.Width + dx) / (double)startSize.Width, (startSize.Height + dy) / (double)startSize.Height);
                var scale = Math.Clamp((int)Math.Round(startScale * stretch), MinScale, MaxScale);
                if (scale == ScalePercent) return;
                moved = true;
                ScalePercent = scale;
                // UpdateLayout leaves the size alone while Sizing, so the new size is set here.
                using (var g = CreateGraphics()) Size = MeasureContent(g);
                Invalidate();
                break;
            default:
                Cursor = GripBox.Contains(e.Location) ? Cursors.SizeNWSE : ButtonAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
                break;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        var ended = drag;
        drag = Drag.None;
        Sizing = false;
        if (ended == Drag.None)
        {
            // A button acts only when the press and the release are both on it.
            var button = ButtonAt(e.Location);
            if (button == null || button != pressedBox) return;
            pressedBox = null;
            if (button == pinBox)
            {
                Pinned = !Pinned;
                Invalidate();
                PinChanged?.Invoke();
            }
            else CloseClicked?.Invoke();
            return;
        }
        if (!moved) return;
        // Once moved or resized, the gauge stays where it was put instead of following the icon.
        Floating = true;
        UpdateLayout();
        Placed?.Invoke();
    }
}
