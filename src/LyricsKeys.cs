namespace VelteVo;

/// <summary>
/// Counts typing sessions in the lyrics bar. A session starts each time the bar takes the keyboard
/// back after letting it go; the stores merge lyric edits into one undo step only within a session.
/// </summary>
public static class LyricsKeys
{
    /// <summary>The current session's number; the lyrics bar bumps it.</summary>
    public static int TypingSession { get; set; }
}
