/*
 * Defines the colour themes as records built from hex strings, and derives every colour not stored
 * directly. The critical colour is computed from Normal and Warning. Text colour for a given
 * background comes from perceived lightness. Get turns a stored name into a preset and falls back
 * to the first one.
 */
using System.Drawing;

namespace OhMyToken;

/// <summary>
/// 主題色票：底色、框線、主/次文字、Normal / Warning 兩級嚴重度與高亮；Critical 由前兩者推得。
/// 數值列照嚴重度上 Normal→Warning→Critical 三態。
/// 使用者沒有編輯器；要加主題，改這檔重編即可。
/// </summary>
internal sealed record Theme(
    string Name,
    Color Surface, Color Border,
    Color Ink, Color SecondaryInk,
    Color Normal, Color Warning, Color Highlight)
{
    /// <summary>危急色：Normal 與 Warning 在 HSL 上的中點。</summary>
    public Color Critical { get; } = Midpoint(Normal, Warning);

    /// <summary>列表前標，讓「（預設）」字面上成立。</summary>
    public string Label => this == Presets[0] ? Name + "（預設）" : Name;

    /// <summary>
    /// Usage of 90 percent or more gets the critical note, 70 up to 90 the warning note, and
    /// anything lower gets none; 85 gives the warning note.
    /// </summary>
    const double WarningPercent = 70, CriticalPercent = 90;

    /// <summary>
    /// Null or unknown names find no match and get Presets[0].
    /// </summary>
    public static Theme Get(string name)
    {
        // 舊設定寫的是「深色（預設）」或「深色」。
        if (name is "深色（預設）" or "深色") name = "棉花糖";
        if (name == "森林") name = "森林綠"; // 改名後舊名照樣對得上，不掉回預設
        return Presets.FirstOrDefault(t => t.Name == name) ?? Presets[0];
    }

    /// <summary>數值列的嚴重度色。</summary>
    public Color RowColor(int row) => row switch { 0 => Normal, 1 => Warning, _ => Critical };

    /// <summary>按鈕這類「主題色當底」的元件，字該是黑是白。</summary>
    public static Color InkOn(Color back) => Lightness(back) < 60 ? Color.White : Color.Black;

    /// <summary>CIE L*：由相對亮度換算，用來問「誰比較亮」。</summary>
    static double Lightness(Color c)
    {
        // Undoes the sRGB gamma so the channel weights apply to linear light.
        static double Channel(int value) =>
            value / 255.0 is var v && v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        var y = 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B); // 相對亮度
        // Uses the CIE linear segment below epsilon and the cube root above it, giving 0 for black
        // and 100 for white.
        return y <= 0.008856451679035631 ? y * 24389.0 / 27 : 116 * Math.Cbrt(y) - 16;
    }

    // 色相走較短的那段弧，飽和度與亮度取平均。
    static Color Midpoint(Color a, Color b)
    {
        // Wrapping the hue difference into −180..180 takes the short arc. Hues 350 and 10 give
        // 20−360... wrapped to +20, so the midpoint is (350+10+360)%360 = 0.
        var h = b.GetHue() - a.GetHue();
        if (h > 180) h -= 360;
        if (h < -180) h += 360;
        return FromHsl((a.GetHue() + h / 2 + 360) % 360, (a.GetSaturation() + b.GetSaturation()) / 2, (a.GetBrightness() + b.GetBrightness()) / 2);
    }

    /// <summary>
    /// Takes h in degrees 0..360 and s and l as 0..1 fractions, the same units GetHue,
    /// GetSaturation and GetBrightness return.
    /// </summary>
    static Color FromHsl(double h, double s, double l)
    {
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        // (int)(h/60) picks the 60° sector. Hues below 360 give sectors 0..5, so the default arm
        // covers sector 5.
        var (r, g, b) = (int)(h / 60) switch
        {
            0 => (c, c * (1 - Math.Abs(h / 60 % 2 - 1)), 0d),
            1 => (c * (1 - Math.Abs(h / 60 % 2 - 1)), c, 0d),
            2 => (0d, c, c * (1 - Math.Abs(h / 60 % 2 - 1))),
            3 => (0d, c * (1 - Math.Abs(h / 60 % 2 - 1)), c),
            4 => (c * (1 - Math.Abs(h / 60 % 2 - 1)), 0d, c),
            _ => (c, 0d, c * (1 - Math.Abs(h / 60 % 2 - 1))),
        };
        // Adds the offset l−c/2 and clamps to 0..1 before scaling. Hue 0, s=1 and l=0.5 give c=1
        // and (255,0,0).
        int To(double v) => (int)Math.Round(Math.Clamp(v + l - c / 2, 0, 1) * 255);
        return Color.FromArgb(To(r), To(g), To(b));
    }

    /// <summary>用量的警示前綴；未達警戒時為空。</summary>
    public static string SeverityNote(double usedPercent) =>
        usedPercent >= CriticalPercent ? "⚠ 即將用完 · " :
        usedPercent >= WarningPercent ? "⚠ 用量偏高 · " : "";

    /// <summary>
    /// Order matters: index 0 is both the fallback for Get and the preset Label marks as default.
    /// </summary>
    public static readonly Theme[] Presets =
    [
        Make("Claude", "#faf9f5 #dedacd #141413 #6b6a64  #c4633f #8a6d00  #b0482a"),
        Make("棉花糖", "#fdf1f4 #f4c2c2 #2b3a4a #6b7f93  #4aa3d8 #e67fa0  #3a8fc4"),
        Make("森林綠", "#dff5e3 #b3dfbb #133b21 #4f7a5c  #5fb82a #0f9e78  #2f7d3a"),
        Make("午夜紫", "#29244a #4a4275 #eeedf8 #aba7cc  #8f7cf0 #ff7f6e  #b8abff"),
        Make("高對比", "#000000 #ffffff #ffffff #e0e0e0  #00c8ff #ffd500  #ffff00"),
    ];

    static Theme Make(string name, string colors)
    {
        // Each string holds seven hex colours in constructor order, and RemoveEmptyEntries lets
        // double spaces group them. Colours past the seventh are ignored.
        var c = colors.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ColorTranslator.FromHtml).ToArray();
        return new Theme(name, c[0], c[1], c[2], c[3], c[4], c[5], c[6]);
    }
}
