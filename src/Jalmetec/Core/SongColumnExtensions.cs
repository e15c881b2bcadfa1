/*
 * Supplies display labels, storage names and default width fractions for song columns. Any value
 * not named in a switch is labelled "Time" and shown as "Time".
 */
namespace VelteVo.Jalmetec.Core;

public static class SongColumnExtensions
{
    public static string Label(this SongColumn c) => c switch
    {
        SongColumn.Title => "Song Title",
        SongColumn.Note1 => "Cue",
        SongColumn.Note2 => "Note",
        _ => "Time",
    };

    /// <summary>
    /// Differs from Label only for Title, which is shortened to "Song".
    /// </summary>
    public static string ShortLabel(this SongColumn c) => c switch
    {
        SongColumn.Title => "Song",
        SongColumn.Note1 => "Cue",
        SongColumn.Note2 => "Note",
        _ => "Time",
    };

    public static string Raw(this SongColumn c) =>
        char.ToLowerInvariant(c.ToString()[0]) + c.ToString()[1..];

    /// <summary>
    /// Returns null, not a default column, when the text is not a column name.
    /// </summary>
    public static SongColumn? TryParse(string raw) =>
        Enum.TryParse<SongColumn>(raw, ignoreCase: true, out var c) ? c : (SongColumn?)null;

    /// <summary>
    /// Length takes 0.10 and every other column takes 0.30, so Title, Note1, Note2 and Length
    /// together add up to 1.0.
    /// </summary>
    public static double DefaultFraction(this SongColumn c) =>
        c == SongColumn.Length ? 0.10 : 0.30;
}
