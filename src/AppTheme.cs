namespace VelteVo;

/// <summary>
/// The palette and the colour maths shared by both editions. The accent colours are the system
/// accents the Mac original drew with, each in its variant for a light or a dark ground.
/// </summary>
public static class AppTheme
{
    /// <summary>An opaque grey at a level from 0 (black) to 1 (white).</summary>
    public static Color White(double level)
    {
        byte v = Channel(level * 255);
        return Color.FromRgb(v, v, v);
    }

    /// <summary>The colour with its alpha set to the given opacity (0 to 1); the channels stay.</summary>
    public static Color WithOpacity(this Color color, double opacity) =>
        Color.FromArgb(Channel(opacity * 255), color.R, color.G, color.B);

    /// <summary>
    /// A colour laid over a ground, by the usual "over" rule: the result's alpha is the union of
    /// the two, and an opaque ground gives an opaque result.
    /// </summary>
    public static Color Over(this Color top, Color ground)
    {
        double ta = top.A / 255.0, ga = ground.A / 255.0;
        double a = ta + ga * (1 - ta);
        if (a <= 0) return Color.FromArgb(0, 0, 0, 0);
        byte Mix(byte t, byte g) => Channel((t * ta + g * ga * (1 - ta)) / a);
        return Color.FromArgb(Channel(a * 255), Mix(top.R, ground.R), Mix(top.G, ground.G), Mix(top.B, ground.B));
    }

    /// <summary>An ink composited over its ground into one opaque colour.</summary>
    public static Color Solid(Color ink, Color ground)
    {
        var laid = ink.Over(Color.FromRgb(ground.R, ground.G, ground.B));
        return Color.FromRgb(laid.R, laid.G, laid.B);
    }

    /// <summary>
    /// The ground of a text field sitting on the given ground: a shade darker on a light ground,
    /// a shade lighter on a dark one, so the field reads as set into the sheet.
    /// </summary>
    public static Color FieldGround(this Color ground) =>
        Solid(IsLight(ground) ? WithOpacity(Colors.Black, 0.05) : WithOpacity(Colors.White, 0.08), ground);

    /// <summary>The text colour for a ground: near-black on light grounds, near-white on dark ones.</summary>
    public static Color DefaultInk(bool light) => light ? White(0.1) : White(0.93);

    /// <summary>The selected-content colour, as the system draws a selected row.</summary>
    public static Color Selection(bool light) => light ? Color.FromRgb(0, 99, 225) : Color.FromRgb(0, 88, 208);

    public static Color Red(bool light) => light ? Color.FromRgb(255, 59, 48) : Color.FromRgb(255, 69, 58);
    public static Color Orange(bool light) => light ? Color.FromRgb(255, 149, 0) : Color.FromRgb(255, 159, 10);
    public static Color Yellow(bool light) => light ? Color.FromRgb(255, 204, 0) : Color.FromRgb(255, 214, 10);
    public static Color Green(bool light) => light ? Color.FromRgb(40, 205, 65) : Color.FromRgb(50, 215, 75);
    public static Color Teal(bool light) => light ? Color.FromRgb(48, 176, 199) : Color.FromRgb(64, 200, 224);
    public static Color Mint(bool light) => light ? Color.FromRgb(0, 199, 190) : Color.FromRgb(102, 212, 207);
    public static Color Blue(bool light) => light ? Color.FromRgb(0, 122, 255) : Color.FromRgb(10, 132, 255);
    public static Color Purple(bool light) => light ? Color.FromRgb(175, 82, 222) : Color.FromRgb(191, 90, 242);
    public static Color Pink(bool light) => light ? Color.FromRgb(255, 45, 85) : Color.FromRgb(255, 55, 95);
    public static Color Brown(bool light) => light ? Color.FromRgb(162, 132, 94) : Color.FromRgb(172, 142, 104);
    public static Color Gray(bool light) => light ? Color.FromRgb(142, 142, 147) : Color.FromRgb(152, 152, 157);

    /// <summary>Weighted brightness above the middle counts as a light ground.</summary>
    public static bool IsLight(Color ground) => 0.2126 * ground.R + 0.7152 * ground.G + 0.0722 * ground.B > 128;

    private static byte Channel(double value) => (byte)Math.Round(Math.Clamp(value, 0, 255));
}
