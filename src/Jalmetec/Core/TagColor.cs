/*
 * A tag colour: one of four named kinds, or a custom RGB value whose bytes are used only when Kind
 * is Custom.
 */
using System.Windows.Media;

namespace VelteVo.Jalmetec.Core;

public readonly record struct TagColor(TagColorKind Kind, byte R = 0, byte G = 0, byte B = 0)
{
    public static TagColor Custom(byte r, byte g, byte b) => new(TagColorKind.Custom, r, g, b);

    public static TagColor Custom(Color c) => Custom(c.R, c.G, c.B);

    public bool IsCustom => Kind == TagColorKind.Custom;

    public static readonly TagColor Red = new(TagColorKind.Red);
    public static readonly TagColor Amber = new(TagColorKind.Amber);
    public static readonly TagColor Green = new(TagColorKind.Green);
    public static readonly TagColor Blue = new(TagColorKind.Blue);

    /// <summary>
    /// Lists the four named kinds and leaves out Custom.
    /// </summary>
    public static readonly TagColor[] All = { Red, Amber, Green, Blue };
}
