/*
 * A selection highlight choice: a named kind or a custom RGB value, with the bytes used only for
 * Custom. Named instances keep zero bytes, so equality between two Custom values depends on their
 * RGB. SelectionColorExtensions turns these into solid colours, washes and stored strings.
 */
using System.Windows.Media;

namespace VelteVo.Jalmetec.Core;

public readonly record struct SelectionColor(
    SelectionColorKind Kind, byte R = 0, byte G = 0, byte B = 0)
{
    public static SelectionColor Custom(byte r, byte g, byte b) =>
        new(SelectionColorKind.Custom, r, g, b);

    /// <summary>
    /// Copies only the RGB channels and drops alpha.
    /// </summary>
    public static SelectionColor Custom(Color c) => Custom(c.R, c.G, c.B);

    public bool IsCustom => Kind == SelectionColorKind.Custom;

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
    /// Includes None but leaves out Red and Custom.
    /// </summary>
    public static readonly SelectionColor[] All =
        { Standard, None, SubtleGray, Blue, Green, Yellow, Orange, Purple, Pink };

    /// <summary>
    /// Matches All without None, so None and Red cannot be picked from this list.
    /// </summary>
    public static readonly SelectionColor[] Selectable =
        { Standard, SubtleGray, Blue, Green, Yellow, Orange, Purple, Pink };
}
