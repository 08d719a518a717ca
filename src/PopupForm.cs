/*
 * Base class for borderless, topmost popups that do not take focus; subclasses only measure and
 * draw their content. ShowAt and ShowFloating set a placement mode, force the native handle, then
 * call UpdateLayout. UpdateLayout resizes the form to MeasureContent and positions it near the
 * cursor or clamps it inside the screen's working area. Px scales logical sizes by DPI and
 * ScalePercent, and ClickThrough adds layered, transparent styles so mouse input passes through.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OhMyToken;

/// <summary>
/// 不搶焦點、置頂的小框；可以貼著游標出現，或停在指定位置（不超出螢幕工作區）。
/// </summary>
abstract class PopupForm : Form
{
    const int WS_EX_TOPMOST = 0x8;
    const int WS_EX_TRANSPARENT = 0x20;
    const int WS_EX_TOOLWINDOW = 0x80;
    const int WS_EX_LAYERED = 0x80000;
    const int WS_EX_NOACTIVATE = 0x8000000;
    const int GWL_EXSTYLE = -20;
    const int LWA_ALPHA = 2;

    /// <summary>
    /// The cursor point from ShowAt, reused by UpdateLayout whenever the popup is not floating.
    /// </summary>
    Point anchor;

    [DllImport("user32.dll")]
    static extern int GetWindowLong(nint handle, int index);

    [DllImport("user32.dll")]
    static extern int SetWindowLong(nint handle, int index, int value);

    [DllImport("user32.dll")]
    static extern bool SetLayeredWindowAttributes(nint handle, uint key, byte alpha, uint flags);

    protected abstract Size MeasureContent(Graphics g);
    protected abstract void DrawContent(Graphics g);

    /// <summary>
    /// Init-only because CreateParams reads it when the handle is created; changing it later would
    /// have no effect.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ClickThrough { get; init; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ScalePercent { get; set; } = 100;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Theme Theme { get; set; } = Theme.Presets[0];

    protected PopupForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        // Scaling is handled by Px, so WinForms auto-scaling is turned off.
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = false;
        // Manual placement lets the Location assignments take effect.
        StartPosition = FormStartPosition.Manual;
        DoubleBuffered = true;
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // NOACTIVATE keeps clicks from activating the popup, TOOLWINDOW keeps it out of
            // Alt+Tab, and TOPMOST keeps it above other windows.
            cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
            if (ClickThrough) cp.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT;
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A layered window is not drawn until its layered attributes are set; alpha 255 makes it
        // fully opaque.
        if (ClickThrough) SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
    }

    /// <summary>
    /// 讓別的視窗也變成滑鼠穿透、不搶焦點。
    /// </summary>
    public static void MakeClickThrough(nint handle)
    {
        // The new bits are ORed into the current extended style, so the style bits already set are
        // kept.
        SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE);
        SetLayeredWindowAttributes(handle, 0, 255, LWA_ALPHA);
    }

    /// <summary>
    /// Example: 12 at 144 DPI and 125% gives 12 × 1.5 × 1.25 = 22.5 pixels.
    /// </summary>
    protected float Px(float value) => value * DeviceDpi / 96f * ScalePercent / 100f;

    /// <summary>
    /// Pixel units are used because Px has already converted the size to device pixels.
    /// </summary>
    protected Font MakeFont(float size, FontStyle style = FontStyle.Regular) =>
        new("Microsoft JhengHei UI", Px(size), style, GraphicsUnit.Pixel);

    protected bool Floating { get; set; }

    /// <summary>
    /// While this is true, UpdateLayout returns at once and leaves size and position alone.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Sizing { get; protected set; }

    public void ShowAt(Point cursor)
    {
        anchor = cursor;
        Floating = false;
        Location = cursor;
        // Reading Handle creates the native window so that UpdateLayout can use it before the
        // first Show.
        _ = Handle;
        UpdateLayout();
        if (!Visible) Show();
        Invalidate();
    }

    public void ShowFloating(Point topLeft)
    {
        Floating = true;
        Location = topLeft;
        _ = Handle;
        UpdateLayout();
        if (!Visible) Show();
        Invalidate();
    }

    public void UpdateLayout()
    {
        if (Sizing) return;

        BackColor = Theme.Surface;
        WindowEffects.RoundCorners(Handle, Theme.Border);

        using (var g = CreateGraphics())
            Size = MeasureContent(g);

        if (Floating)
        {
            // The screen is found from the resized bounds. The popup is clamped so it stays inside
            // the working area, and the left and top clamps are applied last, so on an oversized
            // popup the left and top edges win.
            var screen = Screen.FromRectangle(Bounds).WorkingArea;
            Location = new(
                Math.Max(screen.Left, Math.Min(Left, screen.Right - Width)),
                Math.Max(screen.Top, Math.Min(Top, screen.Bottom - Height)));
            Invalidate();
            return;
        }

        var area = Screen.FromPoint(anchor).WorkingArea;
        // Converts 24 logical pixels with integer math; at 144 DPI the gap is 36.
        var gap = DeviceDpi * 24 / 96;
        // The popup goes above the cursor when possible, with its bottom at most 9 px above the
        // work area's bottom. Example: work area bottom 1040, cursor Y 1060 (over the taskbar),
        // gap 24: min(1031, 1036) = 1031, minus Height.
        var top = Math.Min(area.Bottom - 9, anchor.Y - gap) - Height;
        // If it would stick out above the work area, it goes below the cursor instead, capped so
        // its bottom stays inside.
        if (top < area.Top) top = Math.Min(anchor.Y + gap, area.Bottom - Height);
        var left = anchor.X - Width / 2;
        // The popup is centred on the cursor horizontally, with a 9 px margin kept from both side
        // edges.
        Location = new(
            Math.Max(area.Left + 9, Math.Min(left, area.Right - 9 - Width)),
            Math.Max(area.Top, top));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        DrawContent(e.Graphics);
    }
}
