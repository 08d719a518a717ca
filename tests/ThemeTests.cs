/*
 * Tests for Theme. They cover lookup by current or older names, the colours chosen for each row
 * and for ink, the Critical colour worked out from the Normal and Warning hues, and the severity
 * note with its thresholds.
 */
using System.Drawing;

namespace OhMyToken.Tests;

public class ThemeTests
{
    [Fact]
    public void Get_takes_old_names_and_falls_back_to_the_first()
    {
        // Older names, with or without the suffix, map to today's presets; an unknown name gives
        // back the very first preset instance.
        Assert.Equal("棉花糖", Theme.Get("深色（預設）").Name);
        Assert.Equal("棉花糖", Theme.Get("深色").Name);
        Assert.Equal("森林綠", Theme.Get("森林").Name);
        Assert.Equal("午夜紫", Theme.Get("午夜紫").Name);
        Assert.Same(Theme.Presets[0], Theme.Get("no such theme"));
    }

    [Fact]
    public void Colors_by_row_and_ink()
    {
        var theme = Theme.Presets[0];
        // Row 0 takes Normal, row 1 Warning, and every row from 2 up takes Critical, so row 5 is
        // Critical too.
        Assert.Equal([theme.Normal, theme.Warning, theme.Critical, theme.Critical],
            new[] { 0, 1, 2, 5 }.Select(theme.RowColor));
        Assert.Equal(Color.White, Theme.InkOn(theme.Ink));
        // InkOn answers white over the dark ink colour and black over the surface.
        Assert.Equal(Color.Black, Theme.InkOn(theme.Surface));
    }

    [Fact]
    public void Critical_takes_the_short_way_across_the_hue_seam()
    {
        // Hues 350 and 10 meet at red (0), not at cyan (180), whichever of the two comes first.
        Color hue350 = Color.FromArgb(255, 0, 43), hue10 = Color.FromArgb(255, 43, 0);
        // Both orders are run so that the result does not depend on which hue is Normal.
        foreach (var (normal, warning) in new[] { (hue350, hue10), (hue10, hue350) })
        {
            var theme = new Theme("seam", Color.White, Color.Gray, Color.Black, Color.Gray, normal, warning, Color.Blue);
            // The colours are compared by ToArgb, which checks only the channel values.
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), theme.Critical.ToArgb());
        }
    }

    [Fact]
    public void SeverityNote_thresholds_are_inclusive()
    {
        // 69.9 gives no note, while exactly 70 and exactly 90 already reach the next level.
        Assert.Equal("", Theme.SeverityNote(69.9));
        Assert.Equal("⚠ 用量偏高 · ", Theme.SeverityNote(70));
        Assert.Equal("⚠ 用量偏高 · ", Theme.SeverityNote(89.9));
        Assert.Equal("⚠ 即將用完 · ", Theme.SeverityNote(90));
    }
}
