/*
 * Gives each tag colour an ink for a background, plus a label and a round-trip string. Red and
 * Amber share inks with BackgroundChoice, while Green and Blue come from AppTheme's light or dark
 * shade.
 */
using System.Windows.Media;

namespace VelteVo.Jalmetec.Core;

public static class TagColorExtensions
{
    public static string Label(this TagColor c) => c.Kind == TagColorKind.Custom ? "Custom" : c.Kind.ToString();

    /// <summary>
    /// Any unlisted kind draws with Red's ink.
    /// </summary>
    public static Color Ink(this TagColor c, BackgroundChoice background) => c.Kind switch
    {
        TagColorKind.Red => BackgroundChoiceExtensions.TagInk(background),
        TagColorKind.Amber => BackgroundChoiceExtensions.LampInk(background),
        TagColorKind.Green => AppTheme.Green(background.IsLight()),
        TagColorKind.Blue => AppTheme.Blue(background.IsLight()),
        TagColorKind.Custom => Color.FromRgb(c.R, c.G, c.B),
        _ => BackgroundChoiceExtensions.TagInk(background),
    };

    public static string Raw(this TagColor c) =>
        c.IsCustom ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : char.ToLowerInvariant(c.Kind.ToString()[0]) + c.Kind.ToString()[1..];

    /// <summary>
    /// Hex is tried first, and the name Custom is refused. Unreadable text falls back to Red.
    /// </summary>
    public static TagColor Parse(string raw) =>
        ColorPickerPanel.TryParseHex(raw, out var c) ? TagColor.Custom(c) :
        Enum.TryParse<TagColorKind>(raw, ignoreCase: true, out var k) && k != TagColorKind.Custom ? new TagColor(k) :
        TagColor.Red;
}
