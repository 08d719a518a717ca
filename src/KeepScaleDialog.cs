/*
 * Shows a modal prompt after the settings scale changes and reports whether the user chose to keep
 * the new scale. Ask creates the window centred on its owner, blocks in ShowDialog, and returns
 * the keep flag. Only the keep button sets that flag, so the revert button, Esc, Enter, closing
 * the window and the countdown reaching zero all mean revert. The one-second timer starts when the
 * window loads and stops when it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace OhMyToken;

/// <summary>
/// 縮放改變後的試用視窗：倒數結束前按「保留」才算數，否則還原成原本的比例。
/// </summary>
sealed class KeepScaleDialog : Window
{
    const int Seconds = 15;

    /// <summary>
    /// Stays false on every close path except the keep button, so Ask defaults to revert.
    /// </summary>
    bool keep;
    int left = Seconds;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so the handler can update the text and call
    /// Close directly.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };

    KeepScaleDialog(int newScale, int oldScale)
    {
        Title = "OhMyToken 設定";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft JhengHei UI");
        FontSize = 15;

        var question = new TextBlock
        {
            Text = $"設定頁面比例已改成 {newScale}%，要保留這個比例嗎？",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
        };

        var countdown = new TextBlock { Margin = new Thickness(0, 9, 0, 0), FontSize = 12 };
        // The brush is looked up by resource key rather than fixed, so it follows the
        // application's theme resources.
        countdown.SetResourceReference(ForegroundProperty, "TextFillColorSecondaryBrush");
        void Refresh() => countdown.Text = $"{left} 秒後自動還原成 {oldScale}%。";
        Refresh();
        timer.Tick += (_, _) =>
        {
            // Pre-decrement: starting at 15, the first tick shows 14 and the fifteenth tick
            // reaches 0 and closes without a final refresh.
            if (--left <= 0) Close();
            else Refresh();
        };

        var keepButton = new Button { Content = "保留", MinWidth = 96, Margin = new Thickness(0, 0, 9, 0) };
        keepButton.SetResourceReference(StyleProperty, "AccentButtonStyle");
        // The flag is set before Close so that Ask reads true once ShowDialog returns.
        keepButton.Click += (_, _) => { keep = true; Close(); };

        // Both IsCancel and IsDefault are on the revert button, so Esc and Enter both revert and
        // neither keystroke keeps the new scale.
        var revertButton = new Button { Content = "還原", MinWidth = 96, IsCancel = true, IsDefault = true };
        revertButton.Click += (_, _) => Close();

        var bar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { keepButton, revertButton },
        };

        var barBox = new Border
        {
            Child = bar,
            Padding = new Thickness(24, 12, 24, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        barBox.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        // barBox is added to the DockPanel first and docked to the bottom, so the body Border
        // added after it fills the remaining space.
        DockPanel.SetDock(barBox, Dock.Bottom);

        var body = new StackPanel { Children = { question, countdown } };
        Content = new DockPanel
        {
            MinWidth = 360,
            Children = { barBox, new Border { Child = body, Padding = new Thickness(24) } },
        };

        // Starting on Loaded keeps the countdown from running before the window is on screen.
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    public static bool Ask(Window owner, int newScale, int oldScale)
    {
        var window = new KeepScaleDialog(newScale, oldScale) { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.ShowDialog();
        return window.keep;
    }
}
