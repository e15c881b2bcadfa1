namespace VelteVo.Jalmetec.Live;

/// <summary>A cue point in the Live set; <see cref="Index"/> is zero-based, <see cref="Number"/> one-based.</summary>
public readonly record struct LiveCuePoint(int Index, double Beats, string Name)
{
    /// <summary>
    /// Index 0 gives Number 1, the one-based cue number.
    /// </summary>
    public int Number => Index + 1;
}
