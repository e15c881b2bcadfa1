/*
 * Defines three colour choices, each a kind plus RGB bytes that matter only for the Custom kind,
 * with extension methods that turn a choice into a WPF Color, a display label or a stored string.
 * Raw and Parse form the storage pair: Raw writes #RRGGBB for custom colours and a camel-cased
 * kind name otherwise. Parse tries hex first, then a case-insensitive kind name, then falls back
 * to a default for each type. NamedColor resolves to null for Automatic so callers can apply their
 * own default. Selection and tag colours always yield a colour, drawn from AppTheme or the
 * background's ink helpers.
 */
using System;
using System.Windows.Media;

namespace VelteVo.Reaper.Core;

/// <summary>
/// A kind-tagged colour whose R, G and B default to 0 and are read only when Kind is Custom, so
/// under record equality two presets of the same kind always compare equal.
/// </summary>
public readonly record struct NamedColor(NamedColorKind Kind, byte R = 0, byte G = 0, byte B = 0)
{
    public static readonly NamedColor Automatic = new(NamedColorKind.Automatic);
    public static readonly NamedColor White = new(NamedColorKind.White);
    public static readonly NamedColor Black = new(NamedColorKind.Black);
    public static readonly NamedColor Gray = new(NamedColorKind.Gray);
    public static readonly NamedColor Red = new(NamedColorKind.Red);
    public static readonly NamedColor Orange = new(NamedColorKind.Orange);
    public static readonly NamedColor Yellow = new(NamedColorKind.Yellow);
    public static readonly NamedColor Green = new(NamedColorKind.Green);
    public static readonly NamedColor Blue = new(NamedColorKind.Blue);
    public static readonly NamedColor Purple = new(NamedColorKind.Purple);
    public static readonly NamedColor Pink = new(NamedColorKind.Pink);
    public static readonly NamedColor Teal = new(NamedColorKind.Teal);
    public static readonly NamedColor Mint = new(NamedColorKind.Mint);
    public static readonly NamedColor Brown = new(NamedColorKind.Brown);
    public static readonly NamedColor Amber = new(NamedColorKind.Amber);

    /// <summary>
    /// Eight of the fifteen presets; Orange, Purple, Pink, Teal, Mint, Brown and Amber are left
    /// out, though Parse still accepts their names.
    /// </summary>
    public static readonly NamedColor[] All =
    [
        Automatic, White, Black, Gray, Red, Yellow, Green, Blue
    ];

    /// <summary>
    /// The same as All with Amber inserted after Red; Amber resolves through the background's lamp
    /// ink rather than through AppTheme.
    /// </summary>
    public static readonly NamedColor[] AllInk =
    [
        Automatic, White, Black, Gray, Red, Amber, Yellow, Green, Blue
    ];

    /// <summary>
    /// Custom colours carry their own bytes, which Kind alone cannot reproduce, so Parse refuses
    /// the bare name Custom.
    /// </summary>
    public static NamedColor Custom(byte r, byte g, byte b) => new(NamedColorKind.Custom, r, g, b);

    /// <summary>
    /// Copies only R, G and B and drops the input's alpha, so a half-transparent colour comes back
    /// opaque from Resolve, which builds it with FromRgb.
    /// </summary>
    public static NamedColor Custom(Color c) => Custom(c.R, c.G, c.B);

    public bool IsCustom => Kind == NamedColorKind.Custom;
}

public static class NamedColorExtensions
{
    /// <summary>
    /// Automatic shows as Default; every other preset shows its enum name unchanged, so Amber stays
    /// Amber.
    /// </summary>
    public static string Label(this NamedColor c) => c.Kind switch
    {
        NamedColorKind.Automatic => "Default",
        NamedColorKind.Custom => "Custom",
        _ => c.Kind.ToString()
    };

    // null means Automatic: fall through to the role's default.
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
        NamedColorKind.Amber => BackgroundChoiceExtensions.LampInk(light ? BackgroundChoice.Light : BackgroundChoice.Dark),
        NamedColorKind.Custom => Color.FromRgb(c.R, c.G, c.B),
        _ => null
    };

    /// <summary>
    /// Custom gives two uppercase hex digits per channel, so R=255, G=128, B=0 becomes #FF8000; a
    /// preset gives its kind name with a lowercased first letter, so Automatic becomes automatic.
    /// </summary>
    public static string Raw(this NamedColor c) => c.IsCustom
        ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
        : char.ToLowerInvariant(c.Kind.ToString()[0]) + c.Kind.ToString()[1..];

    /// <summary>
    /// Reverses Raw; hex is tried first, so text the hex parser accepts never reaches the name
    /// match.
    /// </summary>
    public static NamedColor Parse(string raw)
    {
        // Only the parsed R, G and B are kept, through Custom(Color).
        if (ColorPickerPanel.TryParseHex(raw, out var custom))
            return NamedColor.Custom(custom);
        // Matching ignores case, so automatic, AUTOMATIC and Automatic all match; Custom is
        // rejected because a bare name has no bytes to go with it.
        if (Enum.TryParse<NamedColorKind>(raw, true, out var kind) && kind != NamedColorKind.Custom)
            return new NamedColor(kind);
        // Text that neither step accepts becomes Automatic rather than an error.
        return NamedColor.Automatic;
    }
}

/// <summary>
/// Has the same shape as NamedColor, but Standard is the neutral kind and None gives a fully
/// transparent wash; RGB is read only for Custom.
/// </summary>
public readonly record struct SelectionColor(SelectionColorKind Kind, byte R = 0, byte G = 0, byte B = 0)
{
    public static readonly SelectionColor Standard = new(SelectionColorKind.Standard);
    public static readonly SelectionColor None = new(SelectionColorKind.None);
    public static readonly SelectionColor SubtleGray = new(SelectionColorKind.SubtleGray);
    public static readonly SelectionColor Blue = new(SelectionColorKind.Blue);
    public static readonly SelectionColor Green = new(SelectionColorKind.Green);
    public static readonly SelectionColor Yellow = new(SelectionColorKind.Yellow);
    public static readonly SelectionColor Orange = new(SelectionColorKind.Orange);
    public static readonly SelectionColor Red = new(SelectionColorKind.Red);
    public static readonly SelectionColor Purple = new(SelectionColorKind.Purple);
    public static readonly SelectionColor Pink = new(SelectionColorKind.Pink);

    /// <summary>
    /// Includes None but not Red, although the Red preset exists and both Wash and Base handle it.
    /// </summary>
    public static readonly SelectionColor[] All =
    [
        Standard, None, SubtleGray, Blue, Green, Yellow, Orange, Purple, Pink
    ];

    /// <summary>
    /// All without None.
    /// </summary>
    public static readonly SelectionColor[] Selectable =
    [
        Standard, SubtleGray, Blue, Green, Yellow, Orange, Purple, Pink
    ];

    public static SelectionColor Custom(byte r, byte g, byte b) => new(SelectionColorKind.Custom, r, g, b);

    public static SelectionColor Custom(Color c) => Custom(c.R, c.G, c.B);

    public bool IsCustom => Kind == SelectionColorKind.Custom;
}

public static class SelectionColorExtensions
{
    /// <summary>
    /// Multi-word kinds get spaced labels, so SubtleGray shows as Subtle Gray, and Standard shows
    /// as Default.
    /// </summary>
    public static string Label(this SelectionColor c) => c.Kind switch
    {
        SelectionColorKind.Standard => "Default",
        SelectionColorKind.None => "None",
        SelectionColorKind.SubtleGray => "Subtle Gray",
        SelectionColorKind.Custom => "Custom",
        _ => c.Kind.ToString()
    };

    /// <summary>
    /// Takes the kind's base colour at a set opacity, from 0.22 for SubtleGray up to 0.58 for Red;
    /// Standard and Custom both use 0.45, and None or an unknown kind gives Colors.Transparent.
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
        _ => Colors.Transparent
    };

    /// <summary>
    /// A fainter form of Wash that keeps its RGB and scales its alpha to 40%, rounded to a byte.
    /// </summary>
    public static Color CompanionWash(this SelectionColor c, bool light)
    {
        var wash = c.Wash(light);
        // For example, an alpha of 115 becomes 46 and 255 becomes 102, while None's alpha of 0
        // stays 0.
        return Color.FromArgb((byte)Math.Round(wash.A * 0.4), wash.R, wash.G, wash.B);
    }

    /// <summary>
    /// The unfaded colour for each kind, the same one Wash starts from; None and unknown kinds are
    /// transparent.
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
        _ => Colors.Transparent
    };

    /// <summary>
    /// Uses the same scheme as NamedColor's Raw: SubtleGray becomes subtleGray, and a custom 0x33,
    /// 0x66, 0x99 becomes #336699.
    /// </summary>
    public static string Raw(this SelectionColor c) => c.IsCustom
        ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
        : char.ToLowerInvariant(c.Kind.ToString()[0]) + c.Kind.ToString()[1..];

    /// <summary>
    /// Steps in the same order as NamedColor's Parse, but unmatched text falls back to Standard.
    /// </summary>
    public static SelectionColor Parse(string raw)
    {
        if (ColorPickerPanel.TryParseHex(raw, out var custom))
            return SelectionColor.Custom(custom);
        if (Enum.TryParse<SelectionColorKind>(raw, true, out var kind) && kind != SelectionColorKind.Custom)
            return new SelectionColor(kind);
        return SelectionColor.Standard;
    }
}

/// <summary>
/// A tag colour with four presets plus Custom, whose RGB is read only for Custom.
/// </summary>
public readonly record struct TagColor(TagColorKind Kind, byte R = 0, byte G = 0, byte B = 0)
{
    public static readonly TagColor Red = new(TagColorKind.Red);
    public static readonly TagColor Amber = new(TagColorKind.Amber);
    public static readonly TagColor Green = new(TagColorKind.Green);
    public static readonly TagColor Blue = new(TagColorKind.Blue);

    /// <summary>
    /// All four presets; a custom colour comes only from Custom.
    /// </summary>
    public static readonly TagColor[] All = [Red, Amber, Green, Blue];

    public static TagColor Custom(byte r, byte g, byte b) => new(TagColorKind.Custom, r, g, b);

    public static TagColor Custom(Color c) => Custom(c.R, c.G, c.B);

    public bool IsCustom => Kind == TagColorKind.Custom;
}

public static class TagColorExtensions
{
    /// <summary>
    /// The kind name as it stands, or Custom.
    /// </summary>
    public static string Label(this TagColor c) => c.Kind == TagColorKind.Custom ? "Custom" : c.Kind.ToString();

    /// <summary>
    /// Takes the background choice itself rather than a bool. Red and unknown kinds use the
    /// background's tag ink, and Amber uses its lamp ink, matching NamedColor's Amber. Green and
    /// Blue go through AppTheme with IsLight.
    /// </summary>
    public static Color Ink(this TagColor c, BackgroundChoice background) => c.Kind switch
    {
        TagColorKind.Red => BackgroundChoiceExtensions.TagInk(background),
        TagColorKind.Amber => BackgroundChoiceExtensions.LampInk(background),
        TagColorKind.Green => AppTheme.Green(background.IsLight()),
        TagColorKind.Blue => AppTheme.Blue(background.IsLight()),
        TagColorKind.Custom => Color.FromRgb(c.R, c.G, c.B),
        _ => BackgroundChoiceExtensions.TagInk(background)
    };

    public static string Raw(this TagColor c) => c.IsCustom
        ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
        : char.ToLowerInvariant(c.Kind.ToString()[0]) + c.Kind.ToString()[1..];

    public static TagColor Parse(string raw)
    {
        if (ColorPickerPanel.TryParseHex(raw, out var custom))
            return TagColor.Custom(custom);
        if (Enum.TryParse<TagColorKind>(raw, true, out var kind) && kind != TagColorKind.Custom)
            return new TagColor(kind);
        // Unmatched text becomes Red, the first preset.
        return TagColor.Red;
    }
}
