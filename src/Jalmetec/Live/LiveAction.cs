namespace VelteVo.Jalmetec.Live;

/// <summary>What to send to Jalmetec Live when a button on the set is tapped.</summary>
public readonly struct LiveAction
{
    public LiveActionKind Kind { get; }
    /// <summary>Locator number for <see cref="LiveActionKind.GoToMarker"/> and <see cref="LiveActionKind.LaunchMarker"/>, otherwise 0.</summary>
    public int Marker { get; }
    /// <summary>Start of a <see cref="LiveActionKind.Loop"/> action, or the beats of a seek or nudge.</summary>
    public double LoopStart { get; }
    /// <summary>End of a <see cref="LiveActionKind.Loop"/> action.</summary>
    public double LoopEnd { get; }
    /// <summary>Absolute beats end time for Stop At End, or null.</summary>
    public double? EndBeats { get; }
    /// <summary>
    /// Set only by Quantize and, as its on/off flag, by Metronome.
    /// </summary>
    public bool QuantizeToBar { get; }

    /// <summary>
    /// Private, so only the factories below build actions; fields a kind does not use stay 0, null
    /// or false.
    /// </summary>
    private LiveAction(LiveActionKind kind, int marker = 0, double start = 0, double end = 0, double? endBeats = null, bool quantizeToBar = false)
    {
        Kind = kind;
        Marker = marker;
        LoopStart = start;
        LoopEnd = end;
        EndBeats = endBeats;
        QuantizeToBar = quantizeToBar;
    }

    public static LiveAction PreviousMarker() => new(LiveActionKind.PreviousMarker);
    public static LiveAction NextMarker() => new(LiveActionKind.NextMarker);
    public static LiveAction GoToMarker(int number) => new(LiveActionKind.GoToMarker, marker: number);
    /// <summary>
    /// Seek and Nudge carry their beats in LoopStart; there is no separate field.
    /// </summary>
    public static LiveAction Seek(double beats) => new(LiveActionKind.Seek, start: beats);
    public static LiveAction Nudge(double beats) => new(LiveActionKind.Nudge, start: beats);
    public static LiveAction Play() => new(LiveActionKind.Play);
    public static LiveAction Stop() => new(LiveActionKind.Stop);
    public static LiveAction Record() => new(LiveActionKind.Record);
    public static LiveAction Loop(double start, double end) => new(LiveActionKind.Loop, start: start, end: end);
    public static LiveAction LoopOff() => new(LiveActionKind.LoopOff);
    /// <summary>
    /// A null value is passed through unchanged as EndBeats.
    /// </summary>
    public static LiveAction StopAtEnd(double? beats) => new(LiveActionKind.StopAtEnd, endBeats: beats);
    public static LiveAction Quantize(bool bar) => new(LiveActionKind.Quantize, quantizeToBar: bar);
    public static LiveAction LaunchMarker(int number) => new(LiveActionKind.LaunchMarker, marker: number);
    /// <summary>
    /// The on/off state rides in QuantizeToBar, so readers must check Kind before interpreting that
    /// field.
    /// </summary>
    public static LiveAction Metronome(bool on) => new(LiveActionKind.Metronome, quantizeToBar: on);
}
