/*
 * Turns a NamedColor into a label, a concrete Color for a light or dark background, or a stored
 * string, and reads that string back. Resolve hands most kinds to AppTheme's light-aware shades,
 * sends Amber to the background lamp ink, and builds Custom from its own bytes. Raw and Parse form
 * a pair: custom colours are stored as hex and named kinds by name.
 */
using System.Windows.Media;

namespace VelteVo.Jalmetec.Core;

public static class NamedColorExtensions
{
    public static string Label(this NamedColor c) => c.Kind switch
    {
        NamedColorKind.Automatic => "Default",
        NamedColorKind.Custom => "Custom",
        _ => c.Kind.ToString(),
    };

    /// <summary>
    /// Returns null for Automatic and for any kind without an arm, so callers must handle that
    /// null. White and Black ignore the background.
    /// </summary>
    public static Color? Resolve(this NamedColor c, bool light) => c.Kind switch
    {
        NamedColorKind.Automatic => null,
        NamedColorKind.White => Colors.White,
        NamedColorKind.Black => Colors.Black,
        NamedColorKind.Gray => AppTheme.Gray(light),
        NamedColorKind.Red => AppTheme.Red(light),
        NamedColorKind.Orange => AppTheme.Orange(light),
        NamedColorKind.Yellow => AppTheme.Yellow(light),
        NamedColorKind.Green => AppTheme.Green(light),
        NamedColorKind.Blue => AppTheme.Blue(light),
        NamedColorKind.Purple => AppTheme.Purple(light),
        NamedColorKind.Pink => AppTheme.Pink(light),
        NamedColorKind.Teal => AppTheme.Teal(light),
        NamedColorKind.Mint => AppTheme.Mint(light),
        NamedColorKind.Brown => AppTheme.Brown(light),
        NamedColorKind.Amber => BackgroundChoiceExtensions.LampInk(
            light ? BackgroundChoice.Light : BackgroundChoice.Dark),
        NamedColorKind.Custom => Color.FromRgb(c.R, c.G, c.B),
        _ => null,
    };

    /// <summary>
    /// Custom colours become "#RRGGBB" in upper-case hex, for example 255,0,16 gives "#FF0010".
    /// Named kinds keep their enum name with the first letter lowered, so Blue gives "blue".
    /// </summary>
    public static string Raw(this NamedColor c) =>
        c.IsCustom ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : char.ToLowerInvariant(c.Kind.ToString()[0]) + c.Kind.ToString()[1..];

    /// <summary>
    /// Hex is tried first. A name that parses to Custom is rejected because it carries no bytes,
    /// and anything else falls back to Automatic.
    /// </summary>
    public static NamedColor Parse(string raw) =>
        ColorPickerPanel.TryParseHex(raw, out var c) ? NamedColor.Custom(c) :
        Enum.TryParse<NamedColorKind>(raw, ignoreCase: true, out var k) && k != NamedColorKind.Custom ? new NamedColor(k) :
        NamedColor.Automatic;
}
