using System.Linq;

namespace VelteVo.Jalmetec.Live;

/// <summary>
/// The Live Link channel as the app sees it: whether a sync control is on the
/// other end, whether its transport is running, what the metronome is doing,
/// and — when asked — the song's structure. Screens observe it instead of
/// keeping their own view of the link.
///
/// Knowing the link is alive is not enough for the structure to be used, because
/// the song in Live may have no cue points and the control sends nothing then.
/// So reception is a sign of life and what comes out of it are facts that can be
/// absent.
/// </summary>
public sealed class LiveSync : Observable {

  /// <summary>Messages that restate state. Each is logged only when it differs
  /// from the last one logged for the same subject.</summary>
  static readonly System.Collections.Generic.HashSet<string> StatusVerbs
      = new() { "hello", "playing", "record", "metronome", "tempo", "sig", "cues", "cue" };

  /// <summary>
  /// While this holds, no list is being collected and cue messages are ignored.
  /// </summary>
  const int NoCuesExpected = -1;

  bool _isReceiving;

  /// <summary>The link has been heard from recently.</summary>
  public bool IsReceiving {
    get => _isReceiving;
    private set => Set(ref _isReceiving, value);
  }

  /// <summary>Raised once when reception comes back up, so a screen that kept
  /// its own copy of the song can ask again.</summary>
  public System.Action? OnHeardAgain { get; set; }

  bool _syncWorking;

  /// <summary>The control is there and answering.</summary>
  public bool SyncWorking {
    get => _syncWorking;
    private set => Set(ref _syncWorking, value);
  }

  bool _transportRunning;

  /// <summary>The song's transport is rolling.</summary>
  public bool TransportRunning {
    get => _transportRunning;
    private set => Set(ref _transportRunning, value);
  }

  System.Collections.Generic.IReadOnlyList<LiveCuePoint> _cuePoints = System.Array.Empty<LiveCuePoint>();

  /// <summary>The song's cue points, ordered by index.</summary>
  public System.Collections.Generic.IReadOnlyList<LiveCuePoint> CuePoints {
    get => _cuePoints;
    private set => Set(ref _cuePoints, value);
  }

  /// <summary>
  /// 120 BPM until Live reports a tempo.
  /// </summary>
  double _tempo = 120.0;

  /// <summary>The song's tempo, in BPM, as Live reports it.</summary>
  public double Tempo {
    get => _tempo;
    private set => Set(ref _tempo, value);
  }

  bool? _metronomeOn;

  /// <summary>Whether Live's metronome is on; null while unknown.</summary>
  public bool? MetronomeOn {
    get => _metronomeOn;
    private set => Set(ref _metronomeOn, value);
  }

  /// <summary>
  /// 4.0, that is 4/4, until a signature is reported.
  /// </summary>
  double _beatsPerBar = 4.0;

  /// <summary>The length of a bar in quarter-note beats.</summary>
  public double BeatsPerBar {
    get => _beatsPerBar;
    private set => Set(ref _beatsPerBar, value);
  }

  /// <summary>The playhead as last reported, in the link's clock units. Null
  /// until the first report.</summary>
  public int? PositionClocks { get; private set; }

  /// <summary>The playhead in beats, when the link reports it.</summary>
  public double? PositionBeats { get; private set; }

  /// <summary>
  /// The count announced by the last "cues" message, or NoCuesExpected.
  /// </summary>
  int _expectedCues = NoCuesExpected;
  readonly System.Collections.Generic.List<LiveCuePoint> _incomingCues = new();

  /// <summary>Raised with the bar length whenever a time signature is
  /// reported.</summary>
  public System.Action<double>? OnSignature { get; set; }

  /// <summary>The playhead in beats while the transport runs, ignoring readings
  /// that jump back by more than a beat. Cleared when playback starts.</summary>
  public double? RunningPositionBeats { get; private set; }

  /// <summary>UTC time of the last message received. Used for the liveness
  /// check.</summary>
  public System.DateTime LastEvent { get; private set; } = System.DateTime.MinValue;

  /// <summary>UTC time of the last playhead report, whether or not it
  /// moved.</summary>
  public System.DateTime PositionUpdatedAt { get; private set; } = System.DateTime.MinValue;

  /// <summary>Raised when the transport stops, once per change.</summary>
  public System.Action? OnTransportStopped { get; set; }

  /// <summary>Raised when the transport starts, once per change.</summary>
  public System.Action? OnTransportStarted { get; set; }

  /// <summary>Raised when the song's cue points change, so a held copy of them
  /// can be redone.</summary>
  public System.Action? OnCuePointsChanged { get; set; }

  /// <summary>Re-judges reception twice a second.</summary>
  System.Windows.Threading.DispatcherTimer? _staleTimer;

  bool _started;

  /// <summary>
  /// Opens the listener, once.
  /// </summary>
  public void Start() {
    // Stop clears the flag, so Start can open the listener again.
    if (_started) {
      return;
    }
    if (!Licensing.RuntimeFlags.StopRequested) {
      return;
    }
    _started = true;
    // The handler is attached before the link starts, so no early message is dropped.
    LiveLink.Shared.OnMessage = Handle;
    LiveLink.Shared.Start();

    // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so this must run on
    // a thread that has one.
    _staleTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) {
      Interval = System.TimeSpan.FromSeconds(0.5)
    };
    _staleTimer.Tick += (_, _) => RefreshReceivingFlag();
    _staleTimer.Start();
  }

  /// <summary>Stops the reception and resets the link state.</summary>
  public void Stop() {
    _staleTimer?.Stop();
    _staleTimer = null;
    // The handler is detached first, so nothing reaches Handle while the link stops.
    LiveLink.Shared.OnMessage = null;
    LiveLink.Shared.Stop();
    _started = false;

    // Tempo, bar length, cue points and positions are left as they were.
    IsReceiving = false;
    SyncWorking = false;
    TransportRunning = false;
    MetronomeOn = null;
  }

  /// <summary>True if a message arrived in the last <paramref name="seconds"/>
  /// seconds.</summary>
  public bool ReceivedRecently(double seconds = 1.5) =>
      (System.DateTime.UtcNow - LastEvent).TotalSeconds < seconds;

  /// <summary>
  /// Asks Live for the playhead and waits for a report newer than the request,
  /// asking again every 0.3 s. Returns null if none arrives in time.
  /// </summary>
  public async System.Threading.Tasks.Task<int?> RequestPositionAsync(double timeout = 2.0) {
    // Both times are taken before the first ask, so any report after this point counts, even one
    // that did not move.
    var before = PositionUpdatedAt;
    var start = System.DateTime.UtcNow;
    var lastAsked = System.DateTime.MinValue;
    while ((System.DateTime.UtcNow - start).TotalSeconds < timeout) {
      // lastAsked starts at MinValue, so the first pass asks at once.
      if ((System.DateTime.UtcNow - lastAsked).TotalSeconds > 0.3) {
        LiveLink.Shared.Send("pos");
        lastAsked = System.DateTime.UtcNow;
      }
      await System.Threading.Tasks.Task.Delay(25).ConfigureAwait(true);
      if (PositionUpdatedAt > before) {
        return PositionClocks;
      }
    }
    return null;
  }

  /// <summary>Asks for an up-to-date copy, and reports whether one arrived. The
  /// answer is sent in several messages, so one that does not make it the first
  /// time leaves a copy from an earlier exchange in place.</summary>
  public async System.Threading.Tasks.Task<bool> RefreshCuePointsAsync(double timeout = 2.0) {
    // Read before sending, so an answer that lands before the first poll still counts.
    var before = CuePointsUpdatedAt;
    LiveLink.Shared.Send("cues");
    var start = System.DateTime.UtcNow;
    while ((System.DateTime.UtcNow - start).TotalSeconds < timeout) {
      await System.Threading.Tasks.Task.Delay(50).ConfigureAwait(true);
      if (CuePointsUpdatedAt > before) {
        return true;
      }
    }
    return false;
  }

  /// <summary>UTC time of the last complete cue point list received.</summary>
  public System.DateTime CuePointsUpdatedAt { get; private set; } = System.DateTime.MinValue;

  /// <summary>Forgets the reception state, so it is judged afresh. The
  /// metronome state is forgotten too.</summary>
  public void ResetReception() {
    // LastEvent is kept. If a message came in the last 2.5 s, the next tick sets IsReceiving again
    // without raising OnHeardAgain.
    IsReceiving = false;
    SyncWorking = false;
    MetronomeOn = null;
    LiveLink.Shared.ResetLiveness();
  }

  /// <summary>
  /// Judges the sync from the last three seconds, so a single dropped report
  /// does not count against it.
  /// </summary>
  public void JudgeWhilePlaying() {
    // This window is wider than the 2.5 s the stale timer uses.
    var judged = ReceivedRecently(3.0);
    if (SyncWorking != judged) {
      SyncWorking = judged;
    }
  }

  void RefreshReceivingFlag() {
    var receiving = ReceivedRecently(2.5);
    if (IsReceiving != receiving) {
      IsReceiving = receiving;
    }
    if (!receiving && SyncWorking) {
      SyncWorking = false;
    }
    if (!receiving && MetronomeOn is not null) {

      // The metronome is only reported when it changes, so its state is
      // unknown once reception is lost.
      MetronomeOn = null;
    }
  }

  /// <summary>The last text logged for each subject, so a repeated report is
  /// not logged again.</summary>
  readonly System.Collections.Generic.Dictionary<string, string> _lastLoggedStatus = new();

  /// <summary>When a position was last written to the log. Positions are
  /// logged at most once a second.</summary>
  System.DateTime _lastLoggedPosition = System.DateTime.MinValue;
  void Handle(string line) {
    // This check must come before Mark below, because Mark sets IsReceiving and the log memory
    // would then never be cleared.
    if (!IsReceiving) {

      // The other end is judged rejoined from this message, so what each
      // subject last said is stale and must not hide the next report.
      _lastLoggedStatus.Clear();
    }
    Mark();

    var verb = line.Split(' ', 2)[0];
    if (verb == "pos") {
      if (System.DateTime.UtcNow - _lastLoggedPosition >= System.TimeSpan.FromSeconds(1.0)
          && (!_lastLoggedStatus.TryGetValue("pos", out var previousPosition) || previousPosition != line)) {
        _lastLoggedPosition = System.DateTime.UtcNow;
        _lastLoggedStatus["pos"] = line;
        ShowLog.Line("← " + line);
      }
    }
    else if (StatusVerbs.Contains(verb)) {
      var parts = line.Split(' ', 3);
      // Each cue index is deduplicated on its own, so "cue 3 …" is keyed "cue 3" and does not hide
      // "cue 4 …".
      var key = verb == "cue" && parts.Length > 1 ? $"cue {parts[1]}" : verb;
      if (!_lastLoggedStatus.TryGetValue(key, out var previous) || previous != line) {
        _lastLoggedStatus[key] = line;
        ShowLog.Line("← " + line);
      }
    }
    else {
      ShowLog.Line("← " + line);
    }

    // Four parts at most, so a cue name keeps its spaces: "cue 2 32.5 Big Chorus" gives the name
    // "Big Chorus".
    var fields = line.Split(' ', 4);
    if (fields.Length == 0) {
      return;
    }
    var inv = System.Globalization.CultureInfo.InvariantCulture;
    switch (fields[0]) {
      case "playing":

        // Any change of Live's transport, whoever caused it.
        SetTransport(fields.Length > 1 && fields[1] == "1");
        break;
      case "pos":
        if (fields.Length > 1 && int.TryParse(fields[1], System.Globalization.NumberStyles.Integer, inv, out var clock)) {
          PositionClocks = clock;

          if (fields.Length > 2 && double.TryParse(fields[2], System.Globalization.NumberStyles.Float, inv, out var beats)) {

            // Only while the transport runs, and not when the reading jumps
            // back by more than a beat.
            if (TransportRunning && !(PositionBeats is double previousBeats && beats < previousBeats - 1.0)) {
              RunningPositionBeats = beats;
            }
            // Always updated, even when skipped above, so the next reading is compared against the
            // jumped value.
            PositionBeats = beats;
          }
          // Stamped only when the clock parses; RequestPositionAsync waits on this time, not on
          // the value changing.
          PositionUpdatedAt = System.DateTime.UtcNow;
        }
        break;
      case "sig": {
        if (fields.Length > 2
            && double.TryParse(fields[1], System.Globalization.NumberStyles.Float, inv, out var num)
            && double.TryParse(fields[2], System.Globalization.NumberStyles.Float, inv, out var den)
            && num > 0.0 && den > 0.0) {
          // Worked example: 6/8 gives 6 × 4 / 8 = 3.0 beats, and 7/4 gives 7.0. A zero or negative
          // part is rejected, which keeps the division away from zero.
          BeatsPerBar = num * 4.0 / den;
          OnSignature?.Invoke(BeatsPerBar);
        }
        break;
      }
      case "cues":
        // The count; the cue points follow one per message.
        _expectedCues = fields.Length > 1 && int.TryParse(fields[1], System.Globalization.NumberStyles.Integer, inv, out var expected) ? expected : 0;
        // A new count discards any partial list still being collected.
        _incomingCues.Clear();
        if (_expectedCues == 0) {
          // No cue messages follow a zero count, so the empty list is published here. This also
          // stamps the time, so a waiting refresh returns true.
          PublishCues(System.Array.Empty<LiveCuePoint>());
          _expectedCues = NoCuesExpected;
        }
        break;
      case "cue":
        if (_expectedCues != NoCuesExpected && fields.Length >= 3
            && int.TryParse(fields[1], System.Globalization.NumberStyles.Integer, inv, out var cueIndex)
            && double.TryParse(fields[2], System.Globalization.NumberStyles.Float, inv, out var cueBeats)) {
          var cueName = fields.Length > 3 ? fields[3] : string.Empty;

          // A repeated index means the list was interrupted; the partial list
          // is given up on.
          if (_incomingCues.Any(c => c.Index == cueIndex)) {
            _incomingCues.Clear();
            _expectedCues = NoCuesExpected;
            break;
          }
          _incomingCues.Add(new LiveCuePoint(cueIndex, cueBeats,
            cueName));
          // Once the count is reached, collection stops, and further cue messages are ignored
          // until the next count.
          if (_incomingCues.Count == _expectedCues) {

            // The pieces may arrive out of order.
            var list = new System.Collections.Generic.List<LiveCuePoint>();
            list.AddRange(_incomingCues.OrderBy(c => c.Index));
            PublishCues(list);
            _incomingCues.Clear();
            _expectedCues = NoCuesExpected;
          }
        }
        break;
      case "tempo": {
        if (fields.Length > 1 && double.TryParse(fields[1], System.Globalization.NumberStyles.Float, inv, out var tempo)) {
          Tempo = tempo;
        }
        break;
      }
      case "metronome":
        // Anything but "1", including a missing value, counts as off.
        MetronomeOn = fields.Length > 1 && fields[1] == "1";
        break;
      case "bye":

        // The other end says goodbye; the link counts as down until it is
        // heard from again.
        SetTransport(false);
        // With IsReceiving down, the next message goes through Mark and raises OnHeardAgain.
        IsReceiving = false;
        SyncWorking = false;
        MetronomeOn = null;
        // Without this, the next stale tick would find a recent message and set IsReceiving again
        // before the other end has spoken.
        LastEvent = System.DateTime.MinValue;
        break;
    }
  }

  void PublishCues(System.Collections.Generic.IReadOnlyList<LiveCuePoint> list) {
    // Stamped before the comparison, so an unchanged answer still counts as arrived for
    // RefreshCuePointsAsync.
    CuePointsUpdatedAt = System.DateTime.UtcNow;
    // An unchanged list keeps the current instance and raises no change.
    if (list.SequenceEqual(CuePoints)) {
      return;
    }
    CuePoints = list;
    OnCuePointsChanged?.Invoke();
  }

  void SetTransport(bool running) {
    // A repeated "playing" report raises no event.
    if (running == TransportRunning) {
      return;
    }
    TransportRunning = running;

    // Cleared when playback starts, so a reading from an earlier run is not
    // taken for the new one.
    if (running) {
      // Cleared before OnTransportStarted runs, so its handlers see no reading yet.
      RunningPositionBeats = null;
    }
    if (running) {
      OnTransportStarted?.Invoke();
    }
    else {
      OnTransportStopped?.Invoke();
    }
  }

  void Mark() {
    LastEvent = System.DateTime.UtcNow;
    if (!IsReceiving) {
      IsReceiving = true;
      // Raised after IsReceiving is set, so a handler that asks again sees the link up.
      OnHeardAgain?.Invoke();
    }

    // Any message counts as the sync working; the stale check takes it back
    // down when messages stop.
    if (!SyncWorking) {
      SyncWorking = true;
    }
  }
}
