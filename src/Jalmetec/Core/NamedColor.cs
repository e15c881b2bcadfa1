/*
 * A colour choice that is either a named kind or a custom RGB value. The three bytes matter only
 * when Kind is Custom, and every named instance leaves them at zero. Record-struct equality
 * compares all four fields, so a custom colour of 0,0,0 is not equal to Black.
 * NamedColorExtensions resolves these values against a light or dark background and stores them as
 * strings.
 */
using System.Windows.Media;

namespace VelteVo.Jalmetec.Core;

public readonly record struct NamedColor(NamedColorKind Kind, byte R = 0, byte G = 0, byte B = 0)
{
    public static NamedColor Custom(byte r, byte g, byte b) => new(NamedColorKind.Custom, r, g, b);

    /// <summary>
    /// Copies only the red, green and blue channels, so any alpha on the input is lost.
    /// </summary>
    public static NamedColor Custom(Color c) => Custom(c.R, c.G, c.B);

    public bool IsCustom => Kind == NamedColorKind.Custom;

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
    /// Leaves out Orange, Purple, Pink, Teal, Mint, Brown and Amber, as well as Custom.
    /// </summary>
    public static readonly NamedColor[] All = { Automatic, White, Black, Gray, Red, Yellow, Green, Blue };

    /// <summary>
    /// Matches All with Amber added after Red.
    /// </summary>
    public static readonly NamedColor[] AllInk = { Automatic, White, Black, Gray, Red, Amber, Yellow, Green, Blue };
}
