/*
 * Runs a tray-resident app that fetches usage limits and shows them in the tray icon, a hover
 * tooltip, a floating gauge popup and a context menu. Fetches come from a two-minute timer, from
 * mouse movement over the icon when the last attempt is over 15 seconds old, and from the menu.
 * Each result replaces the shared limits and error state, and UpdateTray and UpdateText push that
 * state and the current settings into the icon and every popup. A one-second timer re-renders text
 * while any popup or preview is visible. The modal settings window can request previews that
 * appear at the tray icon's position.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OhMyToken;

internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Returns an HRESULT, and 0 means success; TrayIconPoint uses it to locate the icon on screen.
    /// </summary>
    [DllImport("shell32.dll")]
    static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out NativeRect rect);
    /// <summary>
    /// Frees the HICON made by Bitmap.GetHicon in DrawIcon, because Icon.FromHandle does not take
    /// ownership of that handle.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// 120,000 ms is two minutes between background polls.
    /// </summary>
    const int PollMilliseconds = 120_000;
    const int TextMilliseconds = 1_000;
    /// <summary>
    /// A hover starts a fetch only if the last attempt, successful or not, is older than this.
    /// </summary>
    static readonly TimeSpan HoverRefreshAge = TimeSpan.FromSeconds(15);
    readonly NotifyIcon tray = new();
    readonly ContextMenuStrip menu;
    readonly System.Windows.Forms.Timer timer = new() { Interval = PollMilliseconds };
    readonly System.Windows.Forms.Timer textTimer = new() { Interval = TextMilliseconds };
    readonly AppSettings settings = AppSettings.Load();
    readonly TooltipPopup tooltip = new();
    readonly GaugePopup gauge = new();
    readonly HoverTracker hover;
    readonly MenuDismisser menuDismisser;
    SettingsWindow? settingsWindow;
    TooltipPopup? previewTooltip;
    GaugePopup? previewGauge;
    ContextMenuStrip? previewMenu;
    /// <summary>
    /// Replaced as a whole on each successful fetch and kept on failure, so stale values still show
    /// next to the error.
    /// </summary>
    List<UsageLimit> limits = [];
    DateTime lastSuccess;
    /// <summary>
    /// Also set when a fetch fails, so failures delay hover retries too.
    /// </summary>
    DateTime lastAttempt;
    /// <summary>
    /// While non-null, the footer shows this message and every icon and row color turns gray.
    /// </summary>
    string? error;
    /// <summary>
    /// Prevents overlapping fetches from the timer, hover and menu; all of them start on the UI
    /// thread.
    /// </summary>
    bool refreshing;
    /// <summary>
    /// Set once and never cleared here, so fetching stops until the process restarts.
    /// </summary>
    bool halted;

    /// <summary>
    /// Matches the Win32 RECT layout.
    /// </summary>
    struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }
    /// <summary>
    /// Matches NOTIFYICONIDENTIFIER; Size must hold the struct's marshalled size.
    /// </summary>
    struct NotifyIconIdentifier
    {
        public int Size; public nint Window; public uint Id; public Guid Item;
    }

    public TrayApp()
    {
        menu = CreateMenu();
        menuDismisser = new MenuDismisser(menu);
        tray.ContextMenuStrip = menu;
        hover = new HoverTracker(InGaugeArea);
        // The tooltip is suppressed while an unpinned gauge or the menu is open; a pinned gauge
        // does not block it.
        hover.Hovered += () =>
        {
            if (gauge.Visible && !gauge.Pinned || menu.Visible) return;
            UpdateText();
            tooltip.ShowAt(hover.LastPosition);
        };
        hover.Left += HidePopups;
        menu.Opening += (_, _) => HidePopups();
        gauge.PinChanged += SaveGaugePlace;
        // Runs after the user moves or resizes the gauge; the new scale goes to settings and to
        // any open settings window before saving.
        gauge.Placed += () =>
        {
            settings.GaugeScale = gauge.ScalePercent;
            settingsWindow?.SyncGaugeScale(gauge.ScalePercent);
            SaveGaugePlace();
        };
        gauge.CloseClicked += () =>
        {
            // Unpins first so SaveGaugePlace stores GaugePinned as false.
            gauge.SetPinned(false);
            gauge.Hide();
            SaveGaugePlace();
        };
        tray.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) ToggleGauge(); };
        // A double-click's first click has already toggled the gauge, so popups are hidden before
        // settings open.
        tray.MouseDoubleClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            HidePopups();
            OpenSettings();
        };
        tray.MouseMove += async (_, _) =>
        {
            hover.MouseMoved();
            if (DateTime.Now - lastAttempt > HoverRefreshAge)
                await RefreshAsync();
        };
        // Draws the icon before the tray becomes visible, so it never appears empty.
        UpdateTray();
        tray.Visible = true;
        timer.Tick += async (_, _) => await RefreshAsync();
        timer.Start();
        textTimer.Tick += (_, _) =>
        {
            // Text is recomputed only when something that shows it is on screen.
            if (tooltip.Visible || gauge.Visible || previewTooltip != null || previewGauge != null) UpdateText();
        };
        textTimer.Start();
        // Restores a pinned gauge at its saved spot; UpdateText first gives it content.
        if (settings.GaugePinned)
        {
            UpdateText();
            gauge.SetPinned(true);
            gauge.ShowFloating(new Point(settings.GaugeLeft, settings.GaugeTop));
        }
        // The first fetch is not awaited, so the constructor returns at once.
        _ = RefreshAsync();
    }

    async Task RefreshAsync()
    {
        // The timer, hover and menu paths all pass through here, so halting also silences the
        // menu's update item.
        if (refreshing || halted) return;
        refreshing = true;
        try
        {
            limits = await UsageClient.FetchAsync();
            lastSuccess = DateTime.Now;
            error = null;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // This exception stops the timer and halts every later refresh.
            if (ex is NotLocalCommandException)
            {
                halted = true;
                timer.Stop();
            }
        }
        finally
        {
            lastAttempt = DateTime.Now;
            refreshing = false;
        }
        // Runs after success and failure alike, so the icon also redraws gray on error.
        UpdateTray();
    }

    void ToggleGauge()
    {
        hover.MouseMoved();
        hover.SkipHover();
        tooltip.Hide();
        // A pinned gauge ignores tray clicks; only its own close control removes it.
        if (gauge.Pinned)
        {
            return;
        }
        if (gauge.Visible)
        {
            gauge.Hide();
        }
        else
        {
            UpdateText();
            gauge.ShowAt(hover.LastPosition);
        }
    }

    /// <summary>
    /// True inside the gauge grown by 12 DIP (18 px at 144 DPI) or inside a 48 px wide strip
    /// between the cursor and the gauge. With the cursor at Y=1060 and the box bottom at 1000, the
    /// strip spans Y 1000 to 1060. Math.Max keeps the height at zero when the cursor is level with
    /// the box.
    /// </summary>
    bool InGaugeArea(Point p)
    {
        // The area always counts as hovered while the gauge is being resized.
        if (gauge.Visible && gauge.Sizing) return true;
        var box = gauge.Bounds;
        box.Inflate(gauge.DeviceDpi * 12 / 96, gauge.DeviceDpi * 12 / 96);
        var cursor = hover.LastPosition;
        int top = Math.Min(cursor.Y, box.Bottom), bottom = Math.Max(cursor.Y, box.Top);
        var link = Rectangle.FromLTRB(cursor.X - 24, top, cursor.X + 24, Math.Max(top, bottom));
        return gauge.Visible && (box.Contains(p) || link.Contains(p));
    }

    void HidePopups()
    {
        tooltip.Hide();
        if (!gauge.Pinned)
        {
            gauge.Hide();
        }
    }

    void SaveGaugePlace()
    {
        // Pinned is saved only if the gauge is also visible, so a hidden gauge is not restored at
        // startup.
        settings.GaugePinned = gauge.Pinned && gauge.Visible;
        settings.GaugeLeft = gauge.Left;
        settings.GaugeTop = gauge.Top;
        SaveSettings();
    }

    void OpenSettings()
    {
        // Only one settings window exists at a time; a second request focuses it.
        if (settingsWindow != null)
        {
            settingsWindow.Activate();
            return;
        }
        EnsureWpfApplication();
        var until = limits.FirstOrDefault(l => l.Metric == Metric.Session)?.ResetAt;
        // With no future session reset, the window gets a time 282 minutes from now.
        if (until == null || until < DateTime.Now) until = DateTime.Now.AddMinutes(282);
        settingsWindow = new SettingsWindow(settings, AutoStart.IsEnabled(), until.Value,
            NextReset() ?? (settings.Get(Metric.Session).DisplayLabel, until.Value), RenderIcon);
        var window = settingsWindow;
        window.Applied += () => SaveSettings(window.AutoStartEnabled);
        window.ThemeChanged += () => SaveSettings();
        window.PreviewRequested += ShowPreview;
        window.PreviewEnded += HidePreview;
        // ShowDialog blocks until the window closes; finally clears previews and the field even if
        // it throws.
        try { window.ShowDialog(); }
        finally
        {
            HidePreview();
            settingsWindow = null;
        }
        // The reload runs only after the dialog closes, once settingsWindow is null again.
        if (window.ReloadRequested) Reload();
    }

    /// <summary>
    /// WPF windows need an Application object. OnExplicitShutdown stops the closing of the settings
    /// window from shutting it down, so it is created once per process.
    /// </summary>
    static void EnsureWpfApplication()
    {
        if (System.Windows.Application.Current != null) return;
        new System.Windows.Application
        {
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown,
            ThemeMode = System.Windows.ThemeMode.System
        };
    }

    void Reload()
    {
        // While settings are open, the reload is deferred to the window and performed by
        // OpenSettings after it closes.
        if (settingsWindow != null)
        {
            settingsWindow.RequestReload();
            return;
        }
        // Starts a new instance with --restart, then ends this message loop.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--restart") { UseShellExecute = false });
        ExitThread();
    }

    void SaveSettings(bool? autoStart = null)
    {
        // The tray updates before saving, so changes show even if the save fails.
        UpdateTray();
        try
        {
            settings.Save();
            if (autoStart != null) AutoStart.Set(autoStart.Value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            EnsureWpfApplication();
            MessageDialog.Show(settingsWindow, "OhMyToken 設定", "無法儲存設定：" + ex.Message);
        }
    }

    void UpdateTray()
    {
        UpdateText();
        StyleMenu(menu, settings.MenuScale);
        var oldIcon = tray.Icon;
        // The new icon is assigned before the old handle is destroyed, so the tray never holds a
        // freed handle.
        tray.Icon = DrawIcon();
        if (oldIcon != null)
        {
            DestroyIcon(oldIcon.Handle);
            oldIcon.Dispose();
        }
    }

    /// <summary>
    /// Used for both the real menu and the preview menu; each call builds a fresh instance with its
    /// own handlers.
    /// </summary>
    ContextMenuStrip CreateMenu()
    {
        var m = new ContextMenuStrip { ShowImageMargin = false };
        m.Items.Add("立即更新", null, async (_, _) => await RefreshAsync());
        m.Items.Add("設定…", null, (_, _) => OpenSettings());
        m.Items.Add("重新載入", null, (_, _) => Reload());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("結束", null, (_, _) => ExitThread());
        m.Opened += (_, _) => WindowEffects.RoundCorners(m.Handle, Theme.Get(settings.Theme).Border);
        return m;
    }

    void StyleMenu(ContextMenuStrip m, int scale)
    {
        // Scales by percent with integer truncation: at 150, S(6)=9 and S(24)=36; at 125, S(9)=11.
        int S(int value) => value * scale / 100;
        var t = Theme.Get(settings.Theme);
        m.Renderer = new FluentMenuRenderer(t, scale);
        m.BackColor = t.Surface;
        m.Font = new Font("Microsoft JhengHei UI", 9f * scale / 100);
        foreach (var item in m.Items.OfType<ToolStripMenuItem>())
            item.Padding = new Padding(S(9), S(6), S(24), S(6));
        // Margins on the first and last items pad the menu's top and bottom edges.
        m.Items[0].Margin = new Padding(0, S(6), 0, 0);
        var last = m.Items[m.Items.Count - 1];
        last.Margin = new Padding(0, 0, 0, S(6));
    }

    void ShowPreview(PreviewPart part, int scale)
    {
        // At most one preview exists at a time.
        HidePreview();
        var anchor = TrayIconPoint();
        switch (part)
        {
            case PreviewPart.Tooltip:
                previewTooltip = new TooltipPopup { ClickThrough = true };
                UpdateText();
                previewTooltip.ScalePercent = scale;
                previewTooltip.ShowAt(anchor);
                break;
            case PreviewPart.Gauge:
                previewGauge = new GaugePopup { ClickThrough = true };
                UpdateText();
                previewGauge.ScalePercent = scale;
                // A visible pinned gauge is replaced in place by the preview; HidePreview shows it
                // again.
                if (gauge.Pinned && gauge.Visible)
                {
                    previewGauge.ShowFloating(gauge.Location);
                    gauge.Hide();
                }
                else
                {
                    previewGauge.ShowAt(anchor);
                }
                break;
            case PreviewPart.Menu:
                previewMenu = CreateMenu();
                previewMenu.AutoClose = false;
                StyleMenu(previewMenu, scale);
                // Click-through is applied once the menu's window exists.
                previewMenu.Opened += (_, _) => PopupForm.MakeClickThrough(previewMenu.Handle);
                previewMenu.Show(anchor, ToolStripDropDownDirection.AboveLeft);
                break;
        }
    }

    void HidePreview()
    {
        // Re-shows the pinned gauge only if a gauge preview had hidden it.
        if (previewGauge != null && gauge.Pinned && !gauge.Visible)
            gauge.ShowFloating(gauge.Location);
        previewTooltip?.Dispose();
        previewGauge?.Dispose();
        // Closed before disposal because AutoClose is off.
        previewMenu?.Close();
        previewMenu?.Dispose();
        previewTooltip = null;
        previewGauge = null;
        previewMenu = null;
    }

    Point TrayIconPoint()
    {
        try
        {
            var type = typeof(NotifyIcon);
            // Reads NotifyIcon's private window and id fields through reflection; if either is
            // missing, the primary-screen fallback is used.
            var window = (NativeWindow?)type.GetField("_window", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(tray);
            object? value = type.GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(tray);
            if (window != null && value is uint id)
            {
                var identifier = new NotifyIconIdentifier { Size = Marshal.SizeOf<NotifyIconIdentifier>(),
                    Window = window.Handle, Id = id };
                // The rectangle is accepted only with a positive width and a center on some
                // screen.
                if (Shell_NotifyIconGetRect(ref identifier, out var rect) == 0 && rect.Right > rect.Left)
                {
                    var center = new Point((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);
                    if (Screen.AllScreens.Any(s => s.Bounds.Contains(center))) return center;
                }
            }
        }
        catch (Exception ex) when (ex is MemberAccessException or InvalidCastException)
        {
        }
        // The fallback is 24 px left of the primary working area's bottom-right corner.
        var area = Screen.PrimaryScreen!.WorkingArea;
        return new Point(area.Right - 24, area.Bottom);
    }

    void UpdateText()
    {
        // The footer shows the error if there is one, else the last update time, else a loading
        // message.
        var footer = error != null ? "⚠ " + error : limits.Count > 0 ? $"更新於 {lastSuccess:HH:mm:ss}" : "Claude 用量讀取中…";
        var theme = Theme.Get(settings.Theme);
        var ordered = OrderedLimits();
        var lines = ordered.Select(l =>
        {
            var reset = FormatReset(l);
            return new TooltipLine($"{LabelOf(l)} {ValueName(l)} ", PercentText(l), RowColor(l, theme),
                reset.Length > 0 ? "（" + reset + "）" : "");
        }).ToList();
        var next = NextReset();
        var resetSummary = next is { } item ? TimeFormat.Clock(settings.EstimateTemplate, item.Until, item.Label) : "";
        var budget = DailyBudget();
        var meters = ordered.Select(l => new Meter(LabelOf(l), l.Percent, Shown(l), ValueText(l),
            FormatReset(l), RowColor(l, theme))).ToList();
        foreach (var popup in new[] { tooltip, previewTooltip })
            if (popup != null)
            {
                popup.Theme = theme;
                popup.Lines = lines;
                popup.Highlight = resetSummary.Trim();
                popup.Note = budget;
                popup.Footer = footer;
            }
        foreach (var popup in new[] { gauge, previewGauge })
            if (popup != null)
            {
                popup.Theme = theme;
                popup.Title = settings.ShowGaugeTitle ? settings.GaugeTitle.Trim() : "";
                popup.Highlight = resetSummary.Trim();
                popup.Note = budget;
                popup.Meters = meters;
                popup.Footer = footer;
            }
        tooltip.ScalePercent = settings.TooltipScale;
        // The gauge scale is not overwritten while the user is resizing it.
        if (!gauge.Sizing) gauge.ScalePercent = settings.GaugeScale;
        foreach (PopupForm? form in new PopupForm?[] { tooltip, gauge, previewTooltip, previewGauge })
            if (form is { Visible: true }) form.UpdateLayout();
    }

    /// <summary>
    /// Limits without a metric sort last. FindIndex gives -1 for metrics missing from settings,
    /// which sorts them first. OrderBy is stable, so ties keep fetch order.
    /// </summary>
    List<UsageLimit> OrderedLimits() =>
        limits.OrderBy(l => l.Metric is { } metric
            ? settings.Metrics.FindIndex(x => x.Metric == metric) : int.MaxValue).ToList();

    string DailyBudget()
    {
        var week = limits.FirstOrDefault(l => l.Metric == Metric.Week);
        // Empty when there is no weekly limit, its reset has passed, or it is already at 100%.
        if (week?.ResetAt is not { } reset || reset <= DateTime.Now || week.Percent >= 100) return "";
        // Example: 40% used with the reset 2.3 days away gives days = 3 and floor(60 / 3) = 20%.
        int days = Math.Max(1, (int)Math.Ceiling((reset - DateTime.Now).TotalDays));
        int percent = (int)Math.Floor((100 - week.Percent) / days);
        return $"每天用{percent}%可以用到最後一天";
    }

    (string Label, DateTime Until)? NextReset() => limits
        .Where(l => l.ResetAt != null && l.ResetAt > DateTime.Now)
        .OrderBy(l => l.ResetAt)
        .Select<UsageLimit, (string Label, DateTime Until)?>(l => (LabelOf(l), l.ResetAt!.Value))
        .FirstOrDefault();

    /// <summary>
    /// A limit without a metric has no setting, so callers fall back to its own label and to
    /// showing used.
    /// </summary>
    MetricSetting? SettingOf(UsageLimit limit) => limit.Metric is { } metric ? settings.Get(metric) : null;

    string LabelOf(UsageLimit limit) => SettingOf(limit)?.DisplayLabel ?? limit.Label;
    bool IsRemaining(UsageLimit limit) => SettingOf(limit)?.ShowRemaining ?? false;
    double Shown(UsageLimit limit) => Shown(limit, SettingOf(limit));
    /// <summary>
    /// Remaining mode clamps at zero, so 112% used shows 0.
    /// </summary>
    static double Shown(UsageLimit limit, MetricSetting? setting) =>
        setting?.ShowRemaining == true ? Math.Max(0, 100 - limit.Percent) : limit.Percent;
    string ValueName(UsageLimit limit) => IsRemaining(limit) ? "剩下" : "已用";
    /// <summary>
    /// The "00.#" format turns 45 into "45" and 7.4 into "07.4".
    /// </summary>
    string PercentText(UsageLimit limit) => $"{Shown(limit):00.#}%";
    string ValueText(UsageLimit limit) => ValueName(limit) + " " + PercentText(limit);

    string FormatReset(UsageLimit limit)
    {
        // With no parsed reset time, the raw text plus a suffix is shown, or nothing.
        if (limit.ResetAt is not { } reset)
            return limit.ResetText.Length > 0 ? limit.ResetText + " 重置" : "";
        var remaining = reset - DateTime.Now;
        // ClockThenCountdown switches to a countdown only under SoonHours; a null or clock setting
        // uses the clock template.
        return (SettingOf(limit)?.Reset) switch
        {
            ResetDisplay.Countdown => TimeFormat.Countdown(settings.CountdownTemplate, remaining),
            ResetDisplay.ClockThenCountdown when remaining < TimeSpan.FromHours(settings.SoonHours) =>
                TimeFormat.Countdown(settings.CountdownTemplate, remaining),
            _ => TimeFormat.Clock(settings.ResetTemplate, reset),
        };
    }

    Icon DrawIcon()
    {
        // The bitmap is disposed after GetHicon; the resulting handle is destroyed later in
        // UpdateTray.
        using var bitmap = RenderIcon(settings.Metrics, Theme.Get(settings.Theme), SystemInformation.SmallIconSize.Width);
        return Icon.FromHandle(bitmap.GetHicon());
    }

    Bitmap RenderIcon(IEnumerable<MetricSetting> metrics, Theme theme, int size)
    {
        // The row index is taken before filtering, so colors follow each metric's position in the
        // full list.
        var rows = metrics.Select((m, row) => (m, row)).Where(x => x.m.ShowOnIcon).Select(x =>
        {
            var limit = limits.Find(l => l.Metric == x.m.Metric);
            return (x.m, limit, Color: IconColor(x.row, theme));
        }).ToList();
        // Three or more shown metrics draw as bars; fewer draw as numbers, with a "C" placeholder
        // when none are shown.
        if (rows.Count >= 3)
            return IconRenderer.DrawBars(size, rows.Select(x => new IconBar(x.limit == null ? 0 : Shown(x.limit, x.m), x.Color)).ToArray());
        var numbers = rows.Select(x => Number(IconText(x.limit, x.m), x.Color)).ToList();
        if (numbers.Count == 0) numbers.Add(Number("C", IconColor(0, theme)));
        return IconRenderer.Draw(size, numbers);
    }

    string IconText(UsageLimit? limit, MetricSetting setting) =>
        limit != null ? Math.Floor(Shown(limit, setting)).ToString("00") : limits.Count == 0 ? "…" : "–";
    static IconNumber Number(string text, Color back) => new(text, back, Theme.InkOn(back));

    /// <summary>
    /// Any error grays every row.
    /// </summary>
    Color IconColor(int row, Theme theme) => error == null ? theme.RowColor(row) : Color.DimGray;

    Color RowColor(UsageLimit limit, Theme theme)
    {
        // A limit without a metric takes row 2's color.
        int row = limit.Metric is { } metric ? settings.Metrics.FindIndex(x => x.Metric == metric) : 2;
        return IconColor(row, theme);
    }

    protected override void ExitThreadCore()
    {
        timer.Dispose();
        textTimer.Dispose();
        // The tray is hidden before disposal so its icon leaves the notification area; previews
        // are disposed before the popups.
        tray.Visible = false;
        tray.Dispose();
        menuDismisser.Dispose();
        menu.Dispose();
        hover.Dispose();
        HidePreview();
        tooltip.Dispose();
        gauge.Dispose();
        base.ExitThreadCore();
    }
}
