using System;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Reaper;

/// <summary>
/// One region or marker carried over to REAPER, with its positions in seconds, beats and
/// bars. Frames are counted at 30 fps.
/// </summary>
public readonly record struct ReaperCue(
    SongKind Kind,
    int Number,
    double Seconds,
    double? End,
    double? Beats,
    double? EndBeats,
    double? Bar,
    double? EndBar,
    string Name)
{
    /// <summary>
    /// At 30 fps, 2.51 s gives 75.3, which rounds to 75. Math.Round sends a half frame to the even
    /// neighbour.
    /// </summary>
    public int StartFrames => (int)Math.Round(Seconds * 30);
    /// <summary>
    /// A cue with no End has no end frame.
    /// </summary>
    public int? EndFrames => End is { } end ? (int)Math.Round(end * 30) : null;
}
