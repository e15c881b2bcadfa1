namespace VelteVo.Jalmetec.Model;

/// <summary>The indexes of Song.NoteData for the setlist's note fields.</summary>
public static class NoteField
{
    /// <summary>Note 1, the cue field, which holds the lyrics cues.</summary>
    public const int Lyrics = 0;
    /// <summary>Note 2, the band's notes.</summary>
    public const int Notes = 1;
}
