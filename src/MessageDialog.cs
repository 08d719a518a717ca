/*
 * A modal message window built in code: wrapped text above a bottom bar that holds one
 * accent-styled button. The constructor is private, so a window is made only through Show. Show
 * sets the owner and the placement, then blocks in ShowDialog until the button, Enter or Esc
 * closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OhMyToken;

/// <summary>
/// 一段訊息加一個按鈕的小視窗，樣子跟 KeepScaleDialog 一樣。
/// </summary>
sealed class MessageDialog : Window
{
    MessageDialog(string title, string message)
    {
        Title = title;
        // The window takes its size from its content, so the text's MaxWidth and the panel's
        // MinWidth set how wide it can be.
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft JhengHei UI");
        FontSize = 15;

        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };

        // The one button is both default and cancel, so Enter and Esc close the window too.
        var okButton = new Button { Content = "確", MinWidth = 96, IsDefault = true, IsCancel = true };
        // A resource reference is resolved when the button is shown, so the style follows the
        // current theme resources.
        okButton.SetResourceReference(StyleProperty, "AccentButtonStyle");
        okButton.Click += (_, _) => Close();

        var barBox = new Border
        {
            Child = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { okButton },
            },
            Padding = new Thickness(24, 12, 24, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        barBox.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        // The bar is added first and docked at the bottom, so the last child, the text, fills the
        // space above it.
        DockPanel.SetDock(barBox, Dock.Bottom);

        Content = new DockPanel
        {
            MinWidth = 360,
            Children = { barBox, new Border { Child = text, Padding = new Thickness(24) } },
        };
    }

    /// <summary>
    /// Modal; centred on the owner, or on the screen when there is none.
    /// </summary>
    public static void Show(Window? owner, string title, string message)
    {
        var window = new MessageDialog(title, message)
        {
            Owner = owner,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        // Returns only after the window has closed.
        window.ShowDialog();
    }
}
