using System.Windows;
using System.Windows.Controls;

namespace OhMyToken;

/// <summary>
/// 文字框的小工具。
/// </summary>
internal static class TextBoxes
{
    /// <summary>
    /// .NET's Fluent theme gives every text box a clear button, the template part named
    /// DeleteButton. It exists only once the template is applied, so it is collapsed on Loaded.
    /// </summary>
    public static void HideClearButton(TextBox box) => box.Loaded += (_, _) =>
    {
        box.ApplyTemplate();
        if (box.Template?.FindName("DeleteButton", box) is UIElement button)
            button.Visibility = Visibility.Collapsed;
    };
}
