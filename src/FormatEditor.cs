/*
 * A four-column row for editing one format string: a label, the text box, a reset button that puts
 * back the default, and a preview of the format. Every change to the box, whether typed or set by
 * the reset button, goes through one TextChanged handler. That handler first recomputes the
 * preview through the caller's function and then raises Changed. Legend is separate: it builds a
 * wrapping list of placeholder codes with their meanings, for showing beside these rows.
 */
using System.Windows;
using System.Windows.Controls;

namespace OhMyToken;

/// <summary>
/// 格式清單的一列：標題、格式文字框、還原成預設的按鈕、套用這個格式的預覽。
/// </summary>
sealed class FormatEditor : Grid
{
    readonly TextBox box;
    readonly TextBlock previewText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    readonly Func<string, string> preview;

    public FormatEditor(string title, string format, string defaultFormat, Func<string, string> preview)
    {
        this.preview = preview;
        // The title column is shared with SoonRow, so the boxes of the list line up.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "Label" });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var label = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // Text is set before the TextChanged handler is attached, so building the row raises no
        // Changed; the first preview comes from the call at the end of the constructor.
        box = new TextBox { Text = format, VerticalAlignment = VerticalAlignment.Center };
        TextBoxes.HideClearButton(box);
        // The preview is refreshed before Changed fires, so a listener that reads the row sees a
        // preview that already matches Format.
        box.TextChanged += (_, _) =>
        {
            UpdatePreview();
            Changed?.Invoke();
        };
        var reset = new Button { Content = "還-原", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // This only sets Text, so the reset takes the same TextChanged path as typing.
        reset.Click += (_, _) => box.Text = defaultFormat;
        previewText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        // Columns 0 to 3 match the four definitions above; the two star columns split the spare
        // width equally between the box and the preview.
        foreach (var (element, column) in new (UIElement, int)[] { (label, 0), (box, 1), (reset, 2), (previewText, 3) })
        {
            SetColumn(element, column);
            Children.Add(element);
        }
        UpdatePreview();
    }

    /// <summary>The format as typed.</summary>
    public string Format => box.Text;

    /// <summary>Fires as the format is typed or reset.</summary>
    public event Action? Changed;

    /// <summary>
    /// Also called each second for the countdown, whose preview moves with the clock.
    /// </summary>
    public void UpdatePreview() => previewText.Text = preview(Format);

    /// <summary>
    /// 每個 {代碼} 跟它的意思，排成會換行的一串。
    /// </summary>
    public static UIElement Legend(Placeholder[] tokens)
    {
        var panel = new WrapPanel();
        foreach (var token in tokens)
        {
            // The doubled braces are escapes, so a code "h" shows as "{h}" followed by its
            // meaning.
            var entry = new TextBlock { Text = $"{{{token.Code}}} {token.Meaning}", Margin = new Thickness(0, 0, 18, 3) };
            entry.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            panel.Children.Add(entry);
        }
        return panel;
    }
}
