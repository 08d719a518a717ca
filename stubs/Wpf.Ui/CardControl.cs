// Stand-in for the WPF-UI package's CardControl, which the package registry here does not serve: only what
// SettingsWindow.xaml uses, a header shown above its content.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// A card of the settings page: its Header, then its Content below it.
/// </summary>
public class CardControl : HeaderedContentControl
{
    static CardControl()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        var header = new FrameworkElementFactory(typeof(ContentPresenter));
        header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        panel.AppendChild(header);
        panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        TemplateProperty.OverrideMetadata(typeof(CardControl),
            new FrameworkPropertyMetadata(new ControlTemplate(typeof(CardControl)) { VisualTree = panel }));
    }
}
