using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// Bar arithmetic for the setlist's start and end choices, which Jalmetec Live names by the bar
/// a Locator stands on.
/// </summary>
public static class TrimmableLength
{
    /// <summary>
    /// Live's beats are quarter notes and the setlist counts its bars in four of them, the same
    /// default the store uses when Live reports no signature.
    /// </summary>
    const double BeatsPerBar = 4;

    /// <summary>
    /// The zero-based bar a position falls in; callers add one for display. A note row has no
    /// position of its own, so it reads bar 0.
    /// </summary>
    public static int BarNumber(Song song, double beats) =>
        song.IsNoteRow ? 0 : (int)Math.Floor(Math.Max(0, beats) / BeatsPerBar + 1e-9);
}
