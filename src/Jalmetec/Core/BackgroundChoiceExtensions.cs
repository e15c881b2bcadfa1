/*
 * Maps each background choice to the colours and strengths drawn on it: window, stripe and panel
 * fills, tag and lamp inks, a light strength and a text colour. Dark and Light have their own
 * values, and any other value falls to the default arm of each switch. TextColor derives its shade
 * from PanelColor, so changing a panel fill also shifts the text. Raw and Parse turn a choice into
 * a stored string and back.
 */
using System.Windows.Media;

namespace VelteVo.Jalmetec.Core;

public static class BackgroundChoiceExtensions
{
    public static string Label(this BackgroundChoice c) => c.ToString();

    public static bool IsLight(this BackgroundChoice c) => c == BackgroundChoice.Light;

    public static Color WindowColor(this BackgroundChoice c) => c switch
    {
        BackgroundChoice.Dark => AppTheme.White(0.14),
        BackgroundChoice.Light => AppTheme.White(0.885),
        _ => Colors.Black,
    };

    public static Color StripeColor(this BackgroundChoice c) => c switch
    {
        BackgroundChoice.Dark => AppTheme.White(0.165),
        BackgroundChoice.Light => AppTheme.White(0.835),
        _ => AppTheme.White(0.05),
    };

    public static bool StripesRows(this BackgroundChoice c) => false;

    public static Color PanelColor(this BackgroundChoice c) => c switch
    {
        BackgroundChoice.Dark => AppTheme.White(0.085),
        BackgroundChoice.Light => AppTheme.White(0.96),
        _ => Colors.Black,
    };

    /// <summary>
    /// Light gets the darker red and every other choice gets the brighter one;
    /// TagColorExtensions.Ink uses this for red tags.
    /// </summary>
    public static Color TagInk(this BackgroundChoice c) => c == BackgroundChoice.Light
        ? Color.FromRgb(199, 41, 23)
        : Color.FromRgb(255, 107, 94);

    /// <summary>
    /// NamedColorExtensions.Resolve and TagColorExtensions.Ink both use this lamp ink for Amber.
    /// </summary>
    public static Color LampInk(this BackgroundChoice c) => c == BackgroundChoice.Light
        ? Color.FromRgb(178, 135, 54)
        : Color.FromRgb(255, 194, 77);

    /// <summary>
    /// Light returns 0.38 and every other choice returns 0.5.
    /// </summary>
    public static double ShowLightStrength(this BackgroundChoice c) => c == BackgroundChoice.Light ? 0.38 : 0.5;

    /// <summary>
    /// Blends a fixed weight of 0.847 with the panel's red channel, read as 0 to 1 and weighted
    /// 0.153. Light uses a back weight of 0 and everything else uses 1, so a front of 0.5 gives
    /// White(0.0765) on Light and White(0.9235) otherwise.
    /// </summary>
    public static Color TextColor(this BackgroundChoice c)
    {
        var backWeight = c == BackgroundChoice.Light ? 0.0 : 1.0;
        var front = PanelColor(c).R / 255.0;
        return AppTheme.White((backWeight * 0.847) + (front * (1 - 0.847)));
    }

    /// <summary>
    /// Lower-cases the whole name, unlike the other Raw methods, which lower only the first letter;
    /// Parse ignores case, so the string still round-trips.
    /// </summary>
    public static string Raw(this BackgroundChoice c) => c.ToString().ToLowerInvariant();

    /// <summary>
    /// Null or unrecognised text falls back to Dark.
    /// </summary>
    public static BackgroundChoice Parse(string raw)
        => Enum.TryParse<BackgroundChoice>(raw, ignoreCase: true, out var c) ? c : BackgroundChoice.Dark;
}
