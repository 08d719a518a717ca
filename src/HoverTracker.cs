using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace OhMyToken;

/// <summary>
/// 工作列圖示只給 MouseMove：游標停住一下算懸停，離開圖示（而且不在 inArea 裡）算離開。
/// </summary>
sealed class HoverTracker : IDisposable
{
    const int TickMilliseconds = 100;

    /// <summary>
    /// Moves keep arriving while the pointer travels over the icon, so only a silence this long
    /// with the pointer somewhere else counts as having left it.
    /// </summary>
    static readonly TimeSpan LeaveDelay = TimeSpan.FromMilliseconds(300);

    readonly Func<Point, bool> inArea;
    readonly Timer timer = new() { Interval = TickMilliseconds };
    DateTime lastMove;
    // Hovered fires once for each rest; skipped marks a rest whose hover a click has taken.
    bool hovered;
    bool skipped;

    public HoverTracker(Func<Point, bool> inArea)
    {
        this.inArea = inArea;
        timer.Tick += (_, _) => Tick();
    }

    public event Action? Hovered;
    public event Action? Left;

    /// <summary>The cursor at the last move over the icon, in screen pixels.</summary>
    public Point LastPosition { get; private set; }

    public void MouseMoved()
    {
        var position = Cursor.Position;
        // A move to a new place starts a new rest, which may show the tooltip again.
        if (position != LastPosition) hovered = skipped = false;
        LastPosition = position;
        lastMove = DateTime.Now;
        timer.Start();
    }

    /// <summary>
    /// The current rest opens no tooltip: a click opened the gauge instead.
    /// </summary>
    public void SkipHover() => skipped = true;

    void Tick()
    {
        var position = Cursor.Position;
        if (position != LastPosition && DateTime.Now - lastMove > LeaveDelay)
        {
            if (inArea(position)) return;
            timer.Stop();
            hovered = skipped = false;
            Left?.Invoke();
            return;
        }
        if (hovered || DateTime.Now - lastMove < TimeSpan.FromMilliseconds(SystemInformation.MouseHoverTime)) return;
        hovered = true;
        if (!skipped) Hovered?.Invoke();
    }

    public void Dispose() => timer.Dispose();
}
