/*
 * Builds a small WPF sample card for one theme, drawn with that theme's colours. The card shows a
 * Warning-coloured gauge square, the theme label, and a sample reset line. Below them sit three
 * bars filled to fixed fractions in the Normal, Warning and Critical colours. Theme colours are
 * System.Drawing values and are turned into WPF brushes along the way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OhMyToken;

/// <summary>主題的縮小示意：標題、重置時間與三條嚴重度用量列。</summary>
internal static class ThemePreview
{
    public static UIElement Create(Theme theme)
    {
        // The gauge text colour comes from InkOn, so the number stays readable on any Warning
        // colour.
        var gauge = new Border
        {
            Width = 21, Height = 21, VerticalAlignment = VerticalAlignment.Center,
            Background = Brush(theme.Warning),
            Child = new TextBlock
            {
                Text = "78", FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = Brush(Theme.InkOn(theme.Warning)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        DockPanel.SetDock(gauge, Dock.Right);
        return new Border
        {
            Padding = new(12, 9, 12, 9), CornerRadius = new(6),
            Background = Brush(theme.Surface), BorderBrush = Brush(theme.Border), BorderThickness = new(1),
            Child = new StackPanel
            {
                Children =
                {
                    new DockPanel
                    {
                        // The gauge is docked right and added first. The label comes last, so with
                        // the DockPanel default of last-child fill it takes the remaining width on
                        // the left.
                        Children =
                        {
                            gauge,
                            new TextBlock
                            {
                                Text = theme.Label, FontSize = 12, Foreground = Brush(theme.Ink),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                    },
                    new TextBlock
                    {
                        Text = "12/05 14:00 重置", FontSize = 12, Foreground = Brush(theme.SecondaryInk),
                        Margin = new(0, 3, 0, 3),
                    },
                    Bar(theme.Normal, 0.40),
                    Bar(theme.Warning, 0.78),
                    Bar(theme.Critical, 0.95),
                },
            },
        };
    }

    /// <summary>
    /// The two star columns split the width in the ratio fraction to 1−fraction, so 0.78 gives 78*
    /// and 22*. A faint 24%-opacity track spans both columns, and the solid fill sits only in
    /// column 0.
    /// </summary>
    static Grid Bar(System.Drawing.Color color, double fraction)
    {
        var grid = new Grid { Height = 6, Margin = new(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new() { Width = new(fraction, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(1 - fraction, GridUnitType.Star) });
        var track = new Border { CornerRadius = new(3), Background = Brush(color), Opacity = 0.24 };
        Grid.SetColumnSpan(track, 2);
        grid.Children.Add(track);
        grid.Children.Add(new Border { CornerRadius = new(3), Background = Brush(color) });
        return grid;
    }

    /// <summary>
    /// Inside this file Color is the WPF type. FromRgb keeps only R, G and B, so the brush is
    /// always opaque.
    /// </summary>
    static SolidColorBrush Brush(System.Drawing.Color c) => new(Color.FromRgb(c.R, c.G, c.B));
}
