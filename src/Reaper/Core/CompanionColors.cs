/*
 * Extension methods for the background choice and the song column, giving labels, stored strings,
 * and the colours and proportions the background drives. Light is tested explicitly, so the ink,
 * strength and text helpers treat any other value as dark, while WindowColor and PanelColor return
 * black for values other than Dark and Light.
 */
using System;
using System.Windows.Media;

namespace VelteVo.Reaper.Core;

public static class BackgroundChoiceExtensions
{
    public static string Label(this BackgroundChoice c) => c.ToString();
    public static bool IsLight(this BackgroundChoice c) => c == BackgroundChoice.Light;

    public static Color WindowColor(this BackgroundChoice c) => c switch
    {
        BackgroundChoice.Dark => AppTheme.White(0.14),
        BackgroundChoice.Light => AppTheme.White(0.885),
        _ => Colors.Black
    };

    // Alternate rows are tinted.
    public static Color StripeColor(this BackgroundChoice c) => c switch
    {
        BackgroundChoice.Dark => AppTheme.White(0.165),
        BackgroundChoice.Light => AppTheme.White(0.835),
        _ => AppTheme.White(0.05)
    };

    // Whether rows alternate.
    public static bool StripesRows(this BackgroundChoice c) => false;

    public static Color PanelColor(this BackgroundChoice c) => c switch
    {
        BackgroundChoice.Dark => AppTheme.White(0.085),
        BackgroundChoice.Light => AppTheme.White(0.96),
        _ => Colors.Black
    };

    /// <summary>
    /// Fixed RGB rather than AppTheme values; Light gets the darker of the two reds.
    /// </summary>
    public static Color TagInk(this BackgroundChoice c) =>
        c == BackgroundChoice.Light ? Color.FromRgb(0xC7, 0x29, 0x17) : Color.FromRgb(0xFF, 0x6B, 0x5E);

    /// <summary>
    /// Also feeds the Amber kind of NamedColor and TagColor.
    /// </summary>
    public static Color LampInk(this BackgroundChoice c) =>
        c == BackgroundChoice.Light ? Color.FromRgb(0xB2, 0x87, 0x36) : Color.FromRgb(0xFF, 0xC2, 0x4D);

    // How strongly the lit cell on a playing row may tilt toward its own song
    // colour.
    public static double ShowLightStrength(this BackgroundChoice c) =>
        c == BackgroundChoice.Light ? 0.38 : 0.5;

    // Panel-adjacent text: secondary labels, help text, hints.
    public static Color TextColor(this BackgroundChoice c)
    {
        // The foreground target is black on Light and white otherwise.
        double fg = c == BackgroundChoice.Light ? 0 : 1;
        // Reads only the panel colour's red channel, as a gray level from 0 to 1.
        double pt = c.PanelColor().R / 255.0;
        // Blends 84.7% foreground with 15.3% panel; a panel red of 22 gives pt ≈ 0.086, so the
        // level is 0.847 + 0.153 × 0.086 ≈ 0.860.
        return AppTheme.White(fg * 0.847 + pt * (1 - 0.847));
    }

    public static string Raw(this BackgroundChoice c) => c.ToString().ToLowerInvariant();

    /// <summary>
    /// Matching ignores case, and anything unrecognised becomes Dark.
    /// </summary>
    public static BackgroundChoice Parse(string raw) =>
        Enum.TryParse<BackgroundChoice>(raw, true, out var v) ? v : BackgroundChoice.Dark;
}

public static class SongColumnExtensions
{
    /// <summary>
    /// Note1 shows as Cue and Note2 as Note; every other value, listed or not, shows as Time.
    /// </summary>
    public static string Label(this SongColumn c) => c switch
    {
        SongColumn.Title => "Song Title",
        SongColumn.Note1 => "Cue",
        SongColumn.Note2 => "Note",
        _ => "Time"
    };

    // Shorter wording where space is tight.
    public static string ShortLabel(this SongColumn c) => c switch
    {
        SongColumn.Title => "Song",
        SongColumn.Note1 => "Cue",
        SongColumn.Note2 => "Note",
        _ => "Time"
    };

    public static string Raw(this SongColumn c) => char.ToLowerInvariant(c.ToString()[0]) + c.ToString()[1..];

    /// <summary>
    /// Returns null for unknown text instead of a default, so the caller picks the fallback.
    /// </summary>
    public static SongColumn? TryParse(string raw) => Enum.TryParse<SongColumn>(raw, true, out var v) ? v : null;

    // Default width share: Time stays narrow, text columns take the remainder.
    public static double DefaultFraction(this SongColumn c) => c == SongColumn.Length ? 0.1 : 0.3;
}
