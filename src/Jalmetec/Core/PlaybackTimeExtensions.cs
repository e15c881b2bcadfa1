namespace VelteVo.Jalmetec.Core;

/// <summary>Labels and raw names for the playback time display.</summary>
public static class PlaybackTimeExtensions
{
    public static string Label(this PlaybackTime t) => t.ToString();

    /// <summary>Stored as the lowercase name, e.g. "remaining"; Parse ignores case, so it reads back.</summary>
    public static string Raw(this PlaybackTime t) => t.ToString().ToLowerInvariant();

    /// <summary>Unknown, null or empty text falls back to Elapsed, so a bad stored value never throws.</summary>
    public static PlaybackTime Parse(string? raw)
        => Enum.TryParse<PlaybackTime>(raw, ignoreCase: true, out var v) ? v : PlaybackTime.Elapsed;
}
