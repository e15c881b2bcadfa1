/*
 * Resolves a SelectionColor against a light or dark background, either as a translucent wash or as
 * a solid base colour. Each kind pairs a base shade with its own opacity, from 0.22 for SubtleGray
 * up to 0.58 for Red, while Standard and Custom use 0.45. CompanionWash builds on Wash, keeping
 * its colour and scaling its alpha by 0.4, so it needs no table of its own. Raw writes custom
 * colours as "#RRGGBB" and named kinds with a lowered first letter, for example SubtleGray becomes
 * "subtleGray", and Parse reads either form back. If Parse cannot read the text it returns
 * Standard, not None.
 */
using System.Windows.Media;

namespace VelteVo.Jalmetec.Core;

/// <summary>
/// What each <see cref="SelectionColorKind"/> resolves to: its own shade, and the
/// wash of it that goes where the selection goes.
/// </summary>
public static class SelectionColorExtensions
{
    /// <summary>
    /// Spells out "Subtle Gray" with a space, and shows Standard as "Default".
    /// </summary>
    public static string Label(this SelectionColor c) => c.Kind switch
    {
        SelectionColorKind.Standard => "Default",
        SelectionColorKind.None => "None",
        SelectionColorKind.SubtleGray => "Subtle Gray",
        SelectionColorKind.Custom => "Custom",
        _ => c.Kind.ToString(),
    };

    /// <summary>
    /// None and any unlisted kind give Transparent, which draws nothing. The opacities in the table
    /// are different on purpose, so adding a kind means choosing its own factor.
    /// </summary>
    public static Color Wash(this SelectionColor c, bool light) => c.Kind switch
    {
        SelectionColorKind.Standard => AppTheme.WithOpacity(AppTheme.Selection(light), 0.45),
        SelectionColorKind.None => Colors.Transparent,
        SelectionColorKind.SubtleGray => AppTheme.WithOpacity(AppTheme.Gray(light), 0.22),
        SelectionColorKind.Blue => AppTheme.WithOpacity(AppTheme.Blue(light), 0.32),
        SelectionColorKind.Green => AppTheme.WithOpacity(AppTheme.Green(light), 0.34),
        SelectionColorKind.Yellow => AppTheme.WithOpacity(AppTheme.Yellow(light), 0.42),
        SelectionColorKind.Orange => AppTheme.WithOpacity(AppTheme.Orange(light), 0.52),
        SelectionColorKind.Red => AppTheme.WithOpacity(AppTheme.Red(light), 0.58),
        SelectionColorKind.Purple => AppTheme.WithOpacity(AppTheme.Purple(light), 0.48),
        SelectionColorKind.Pink => AppTheme.WithOpacity(AppTheme.Pink(light), 0.48),
        SelectionColorKind.Custom => AppTheme.WithOpacity(Color.FromRgb(c.R, c.G, c.B), 0.45),
        _ => Colors.Transparent,
    };

    /// <summary>
    /// Rounds the wash's alpha times 0.4, so an alpha of 115 becomes 46. A transparent wash stays
    /// at 0, because 0 × 0.4 is 0.
    /// </summary>
    public static Color CompanionWash(this SelectionColor c, bool light)
    {
        var wash = c.Wash(light);
        return Color.FromArgb((byte)Math.Round(wash.A * 0.4), wash.R, wash.G, wash.B);
    }

    /// <summary>
    /// Its solid colour rather than its wash: <see cref="Colors.Transparent"/> for
    /// <see cref="SelectionColorKind.None"/>.
    /// </summary>
    public static Color Base(this SelectionColor c, bool light) => c.Kind switch
    {
        SelectionColorKind.Standard => AppTheme.Selection(light),
        SelectionColorKind.None => Colors.Transparent,
        SelectionColorKind.SubtleGray => AppTheme.Gray(light),
        SelectionColorKind.Blue => AppTheme.Blue(light),
        SelectionColorKind.Green => AppTheme.Green(light),
        SelectionColorKind.Yellow => AppTheme.Yellow(light),
        SelectionColorKind.Orange => AppTheme.Orange(light),
        SelectionColorKind.Red => AppTheme.Red(light),
        SelectionColorKind.Purple => AppTheme.Purple(light),
        SelectionColorKind.Pink => AppTheme.Pink(light),
        SelectionColorKind.Custom => Color.FromRgb(c.R, c.G, c.B),
        _ => Colors.Transparent,
    };

    /// <summary>
    /// Upper-case hex for Custom. Other kinds keep their enum name with only the first character
    /// lowered.
    /// </summary>
    public static string Raw(this SelectionColor c)
    {
        if (c.IsCustom)
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        var name = c.Kind.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Hex is tried before names. The name Custom is refused because it has no RGB bytes, and
    /// anything unreadable falls back to Standard.
    /// </summary>
    public static SelectionColor Parse(string raw) =>
        ColorPickerPanel.TryParseHex(raw, out var color) ? SelectionColor.Custom(color) :
        Enum.TryParse<SelectionColorKind>(raw, ignoreCase: true, out var k) && k != SelectionColorKind.Custom
            ? new SelectionColor(k)
            : SelectionColor.Standard;
}
