using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;
using Licensing;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Reaper;

/// <summary>
/// Live two-way conversation with REAPER: VelteVo listens for transport and tempo by OSC,
/// the Publisher Script pushes its state and its marker/region catalogue.
/// </summary>
public sealed class ReaperSync : Observable
{
    private bool _isReceiving;
    private bool _syncWorking;
    private bool _oscSilent;
    private bool _transportRunning;
    /// <summary>
    /// A null value means the metronome is unknown. It is reset whenever reception is lost or
    /// cleared.
    /// </summary>
    private bool? _metronomeOn;
    private bool _started;
    private DispatcherTimer? _staleTimer;
    private ReaperLink.ScriptState? _lastState;
    private ReaperLink.Catalogue? _lastCatalogue;
    private int? _lastSyncReported;
    /// <summary>
    /// This is when OSC last changed the transport; state snapshots within 0.5 s of it cannot
    /// overturn it.
    /// </summary>
    private DateTime _oscTransportAt = DateTime.MinValue;
    private IReadOnlyList<ReaperCue> _markers = Array.Empty<ReaperCue>();
    private IReadOnlyList<ReaperCue> _regions = Array.Empty<ReaperCue>();
    private double _tempo = 120;
    private double _quarterNotesPerBar = 4;
    /// <summary>
    /// The starting values agree with each other: 4 quarter notes * 60 / 120 BPM = 2 s.
    /// </summary>
    private double _secondsPerBar = 2;
    private string _projectName = "";
    private string _projectPath = "";
    private string _lastScriptError = "";

    /// <summary>Whether the Publisher Script in REAPER has been heard from recently (its heartbeat).</summary>
    public bool IsReceiving
    {
        get => _isReceiving;
        private set => Set(ref _isReceiving, value);
    }

    /// <summary>Whether reception from REAPER is judged working right now (feedback OSC arriving while linked).</summary>
    public bool SyncWorking
    {
        get => _syncWorking;
        private set => Set(ref _syncWorking, value);
    }

    /// <summary>True when the last probe heard no feedback OSC - the tell-tale of a blocked or misconfigured feedback path, which the heartbeat alone never shows.</summary>
    public bool OscSilent
    {
        get => _oscSilent;
        private set => Set(ref _oscSilent, value);
    }

    public bool TransportRunning
    {
        get => _transportRunning;
        private set => Set(ref _transportRunning, value);
    }

    /// <summary>REAPER's metronome, or <see langword="null"/> while it is not known.</summary>
    public bool? MetronomeOn
    {
        get => _metronomeOn;
        private set => Set(ref _metronomeOn, value);
    }

    public IReadOnlyList<ReaperCue> Markers
    {
        get => _markers;
        private set => Set(ref _markers, value);
    }

    public IReadOnlyList<ReaperCue> Regions
    {
        get => _regions;
        private set => Set(ref _regions, value);
    }

    /// <summary>REAPER's tempo as last heard, in beats per minute; 120 until one has been heard.</summary>
    public double Tempo
    {
        get => _tempo;
        private set => Set(ref _tempo, value);
    }

    /// <summary>Beats per bar as last heard from REAPER; 4 until a catalogue or script state says otherwise.</summary>
    public double QuarterNotesPerBar
    {
        get => _quarterNotesPerBar;
        private set => Set(ref _quarterNotesPerBar, value);
    }

    /// <summary>Length of one bar in seconds, derived from the last heard tempo and time signature.</summary>
    public double SecondsPerBar
    {
        get => _secondsPerBar;
        private set => Set(ref _secondsPerBar, value);
    }

    /// <summary>REAPER's play position as a clock (30 per second), or <see langword="null"/> while none has been heard.</summary>
    public int? PositionClocks { get; private set; }

    /// <summary>REAPER's play position in seconds, or <see langword="null"/> while none has been heard.</summary>
    public double? PositionSeconds { get; private set; }

    /// <summary>The play position from the latest reading taken while REAPER is playing, or <see langword="null"/> before the first; cleared when playback starts.</summary>
    public double? RunningPositionSeconds { get; private set; }

    public string ProjectName
    {
        get => _projectName;
        private set => Set(ref _projectName, value);
    }

    public string ProjectPath
    {
        get => _projectPath;
        private set => Set(ref _projectPath, value);
    }

    /// <summary>Whether REAPER is currently playing AND its position changed recently (transport running but position silent counts as stopped).</summary>
    public bool IsAdvancing => TransportRunning && (DateTime.UtcNow - PositionMovedAt).TotalSeconds < 2.5;

    /// <summary>Called when the transport stops while VelteVo is linked to REAPER.</summary>
    public Action? OnTransportStopped { get; set; }

    /// <summary>Called when playback starts while VelteVo is linked to REAPER.</summary>
    public Action? OnTransportStarted { get; set; }

    /// <summary>Called when a fresh catalogue has been applied (markers/regions changed).</summary>
    public Action? OnCatalogueChanged { get; set; }

    /// <summary>Fired once each time the Publisher Script's heartbeat returns after having been gone.</summary>
    public Action? OnLinkUp { get; set; }

    /// <summary>When REAPER's position last changed.</summary>
    public DateTime PositionMovedAt { get; private set; } = DateTime.MinValue;

    /// <summary>When anything was last heard from REAPER (OSC, state or catalogue).</summary>
    public DateTime LastEvent { get; private set; } = DateTime.MinValue;

    /// <summary>When REAPER's play position was last heard (OSC /time).</summary>
    public DateTime PositionUpdatedAt { get; private set; } = DateTime.MinValue;

    /// <summary>When the catalogue was last heard from the Publisher Script.</summary>
    public DateTime CatalogueUpdatedAt { get; private set; } = DateTime.MinValue;

    private DateTime _lastProbeAt = DateTime.MinValue;
    private DateTime _lastLoggedPosition = DateTime.MinValue;

    /// <summary>Attaches to the shared REAPER link and handles its OSC, state and catalogue events.</summary>
    public void Start()
    {
        if (_started) return;
        if (!RuntimeFlags.StopRequested) return;
        _started = true;
        // The handlers are attached before the link starts, so the first messages are not lost.
        ReaperLink.Shared.OnOsc = HandleOsc;
        ReaperLink.Shared.OnState = HandleState;
        ReaperLink.Shared.OnCatalogue = HandleCatalogue;
        ReaperLink.Shared.Start();

        // Expire IsReceiving by the heartbeat's absence.
        _staleTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(0.5) };
        // A DispatcherTimer ticks on the UI thread, so the flags set in RefreshReceivingFlag raise
        // change notifications there.
        _staleTimer.Tick += (_, _) => RefreshReceivingFlag();
        _staleTimer.Start();
    }

    /// <summary>Stops listening and clears the shared link's handlers.</summary>
    public void Stop()
    {
        _staleTimer?.Stop();
        _staleTimer = null;
        ReaperLink.Shared.OnOsc = null;
        ReaperLink.Shared.OnState = null;
        ReaperLink.Shared.OnCatalogue = null;
        ReaperLink.Shared.Stop();
        _started = false;
        IsReceiving = false;
        SyncWorking = false;
        TransportRunning = false;
        MetronomeOn = null;
    }

    /// <summary>Whether anything has been heard from REAPER within the last <paramref name="seconds"/>.</summary>
    public bool ReceivedRecently(double seconds = 1.5) => (DateTime.UtcNow - LastEvent).TotalSeconds < seconds;

    /// <summary>
    /// Waits for a fresh state snapshot and converts REAPER's position to clocks (30 per
    /// second). The cursor is read while stopped.
    /// </summary>
    public async Task<int?> RequestPositionAsync(double timeout = 2.0)
    {
        // The returned sequence number lets the loop accept only a snapshot answering this request
        // or a later one.
        int seq = ReaperLink.Shared.Send("pos");
        DateTime start = DateTime.UtcNow;
        while ((DateTime.UtcNow - start).TotalSeconds < timeout)
        {
            // Resuming on the captured context keeps reads of _lastState on the thread where the
            // handlers set it.
            await Task.Delay(25).ConfigureAwait(true);
            var s = _lastState;
            if (s is not null && s.Seq >= seq)
            {
                // While playing, the play position is used; while stopped, the edit cursor is
                // used.
                double pos = s.IsPlaying ? s.PlayPosition : s.Cursor;
                // For example, 12.34 s * 30 = 370.2, which rounds to 370 clocks.
                return (int)Math.Round(pos * 30);
            }
        }
        return null;
    }

    /// <summary>Asks REAPER to resend the catalogue; reports whether one arrived within a bounded wait.</summary>
    public async Task<bool> RefreshCatalogueAsync(double timeout = 2.0)
    {
        // The time is captured before sending, so only a catalogue arriving after the request
        // counts.
        DateTime before = CatalogueUpdatedAt;
        ReaperLink.Shared.Send("hello");
        DateTime start = DateTime.UtcNow;
        while ((DateTime.UtcNow - start).TotalSeconds < timeout)
        {
            await Task.Delay(50).ConfigureAwait(true);
            if (CatalogueUpdatedAt > before) return true;
        }
        return false;
    }

    /// <summary>
    /// Clears "hearing from REAPER" right away, so displays draw from a fresh reading rather
    /// than a stale one. The next reading from REAPER brings it straight back.
    /// </summary>
    public void ResetReception()
    {
        IsReceiving = false;
        SyncWorking = false;
        MetronomeOn = null;
        ReaperLink.Shared.ResetLiveness();
    }

    /// <summary>
    /// While REAPER is playing: judges reception working by whether its OSC reports arrived
    /// within the last three seconds.
    /// </summary>
    public void JudgeWhilePlaying()
    {
        // LastOsc is the time the link last received OSC. Three seconds of silence while playing
        // marks reception as not working.
        bool reportingOn = (DateTime.UtcNow - ReaperLink.Shared.LastOsc).TotalSeconds < 3;
        if (SyncWorking != reportingOn) SyncWorking = reportingOn;
    }

    /// <summary>
    /// Follows the Publisher Script's heartbeat: logs its coming and going, probes the feedback
    /// OSC when it returns (and every five seconds while stopped and not yet confirmed working),
    /// and clears the OSC indicators while there is no link.
    /// </summary>
    private void RefreshReceivingFlag()
    {
        bool linked = ReaperLink.Shared.IsLinked(seconds: 3);
        if (IsReceiving != linked)
        {
            IsReceiving = linked;
            if (!linked) MetronomeOn = null; // not heard → OSC may have swallowed our metronome
            double heartAge = (DateTime.UtcNow - ReaperLink.Shared.LastHeartbeat).TotalSeconds;
            // A heartbeat more than a day old, such as one never received, is reported as none
            // yet.
            string heartbeatAgeText = heartAge > 86400 ? "none yet" : $"last {heartAge:F0} s ago";
            if (linked) ShowLog.Line($"·  REAPER: the Publisher Script answers");
            if (linked) OnLinkUp?.Invoke();
            else ShowLog.Line($"·  REAPER: no heartbeat from the Publisher Script ({heartbeatAgeText})");
            // The probe time is stamped so the five-second retry below counts from this probe. The
            // probe runs without being awaited.
            if (linked) { _lastProbeAt = DateTime.UtcNow; _ = ProbeOscAsync(); } // confirm feedback OSC actually lands
        }
        else if (linked && !SyncWorking && !TransportRunning)
        {
            // While stopped and not confirmed working, knock again every five seconds.
            if ((DateTime.UtcNow - _lastProbeAt).TotalSeconds >= 5) { _lastProbeAt = DateTime.UtcNow; _ = ProbeOscAsync(); }
        }
        if (!linked)
        {
            if (SyncWorking) SyncWorking = false; // the feedback channel needs the link; nothing is expected when there is none
            if (OscSilent) OscSilent = false;
        }
    }

    /// <summary>
    /// Asks REAPER (<c>refresh</c>, a full state snapshot pushed back over the feedback channel)
    /// and reports whether any OSC feedback arrived within the window. <see langword="false"/>
    /// means the feedback path is presumed blocked.
    /// </summary>
    public async Task<bool> ProbeOscAsync(double timeout = 1.5)
    {
        if (!ReaperLink.Shared.IsLinked(seconds: 3)) return false; // nothing to ask
        // This takes a stamp before asking; any OSC newer than it, not only the refresh reply,
        // counts as heard.
        DateTime before = ReaperLink.Shared.LastOsc;
        ReaperLink.Shared.Send("refresh");
        DateTime start = DateTime.UtcNow;
        bool heard = false;
        while ((DateTime.UtcNow - start).TotalSeconds < timeout)
        {
            await Task.Delay(50).ConfigureAwait(true);
            if (ReaperLink.Shared.LastOsc > before) { heard = true; break; }
        }
        // OscSilent is written only when it changes, to avoid needless change notifications.
        if (OscSilent == heard) OscSilent = !heard;
        if (!heard && SyncWorking) SyncWorking = false; // the stamp tells the truth: nothing is arriving
        return heard;
    }

    private void HandleOsc(string address, IReadOnlyList<OscArgument> args)
    {
        Mark();
        switch (address)
        {
            case "/time" when args.Count > 0 && args[0].Double is { } t:
            {
                // RunningPositionSeconds changes only while playing. SetTransport clears it when
                // playback starts.
                if (TransportRunning && !(PositionSeconds is { } back && t < back - 1)) RunningPositionSeconds = t; // a jump back of more than a second leaves it as it was
                // Only a change above a millisecond counts as movement; PositionMovedAt feeds
                // IsAdvancing.
                if (PositionSeconds is not { } prev || Math.Abs(t - prev) > 0.001) PositionMovedAt = DateTime.UtcNow;
                PositionSeconds = t;
                PositionClocks = (int)Math.Round(t * 30.0);
                PositionUpdatedAt = DateTime.UtcNow;
                // Logging is limited to about once a second, since /time arrives far more often.
                if ((DateTime.UtcNow - _lastLoggedPosition).TotalSeconds >= 1)
                {
                    _lastLoggedPosition = DateTime.UtcNow;
                    ShowLog.Line("← time " + t.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                break;
            }
            // The argument is read as on/off: above 0.5 means playing.
            case "/play" when args.Count > 0 && args[0].Double is { } p:
                _oscTransportAt = DateTime.UtcNow;
                SetTransport(p > 0.5);
                break;
            // Only a /stop carrying 1 stops the transport; /stop 0 is ignored.
            case "/stop" when args.Count > 0 && args[0].Double is > 0.5:
                _oscTransportAt = DateTime.UtcNow;
                SetTransport(false);
                break;
            case "/tempo/raw" when args.Count > 0 && args[0].Double is { } tempo and > 0:
                if (tempo != Tempo) { Tempo = tempo; RecomputeBarLength(); }
                break;
        }
    }

    private void HandleState(ReaperLink.ScriptState state)
    {
        if (state.Sync is { } sy && sy != _lastSyncReported)
        {
            _lastSyncReported = sy;
            ShowLog.Line("← REAPER sync " + (sy == 1 ? "on" : sy == 0 ? "off" : "unknown"));
        }

        bool? met = state.Metronome is { } m ? m == 1 : null;
        if (met != MetronomeOn)
        {
            if (met is { } on) ShowLog.Line("← REAPER metronome " + (on ? "on" : "off"));
            MetronomeOn = met;
        }

        _lastState = state;
        LastEvent = DateTime.UtcNow;
        // A snapshot overrides the transport only when no OSC transport message came in the last
        // 0.5 s, or when it agrees with it.
        if ((DateTime.UtcNow - _oscTransportAt).TotalSeconds >= 0.5 || state.IsPlaying == TransportRunning)
            SetTransport(state.IsPlaying);
        if (state.Tempo > 0 && state.Tempo != Tempo) Tempo = state.Tempo;
        if (state.BeatsPerBar > 0 && state.BeatsPerBar != QuarterNotesPerBar) QuarterNotesPerBar = state.BeatsPerBar;
        // This always recomputes, because either tempo or bar length may have changed;
        // SecondsPerBar is set only if the result differs.
        RecomputeBarLength();
        if (state.Error != _lastScriptError)
        {
            ShowLog.Line(state.Error.Length == 0 ? "← script error cleared" : "← script error: " + state.Error);
            _lastScriptError = state.Error;
        }
    }

    private void HandleCatalogue(ReaperLink.Catalogue catalogue)
    {
        CatalogueUpdatedAt = DateTime.UtcNow;
        LastEvent = DateTime.UtcNow;

        if (catalogue.Tempo > 0 && catalogue.Tempo != Tempo) Tempo = catalogue.Tempo;
        if (catalogue.BeatsPerBar > 0 && catalogue.BeatsPerBar != QuarterNotesPerBar) QuarterNotesPerBar = catalogue.BeatsPerBar;
        RecomputeBarLength();

        if (catalogue.Project != ProjectName) ProjectName = catalogue.Project;
        if (catalogue.ProjectPath != ProjectPath) ProjectPath = catalogue.ProjectPath;

        // Both lists are sorted by position, so the element-by-element comparison below does not
        // depend on the order REAPER sends.
        var newMarkers = catalogue.Markers.OrderBy(e => e.Position).Select(e => CreateCue(e, SongKind.Marker)).ToList();
        var newRegions = catalogue.Regions.OrderBy(e => e.Position).Select(e => CreateCue(e, SongKind.Region)).ToList();
        bool changed = false;
        // A list is replaced, and OnCatalogueChanged fires, only when the new list differs by
        // ReaperCue's equality.
        if (!newMarkers.SequenceEqual(Markers)) { Markers = newMarkers; changed = true; }
        if (!newRegions.SequenceEqual(Regions)) { Regions = newRegions; changed = true; }
        _lastCatalogue = catalogue;
        if (changed)
        {
            ShowLog.Line($"← catalogue {newMarkers.Count} markers, {newRegions.Count} regions");
            OnCatalogueChanged?.Invoke();
        }
    }

    private void RecomputeBarLength()
    {
        // Tempo is only ever set above zero, but this guard keeps the division safe.
        if (Tempo <= 0) return;
        // For example, 3 quarter notes at 90 BPM give 3 * 60 / 90 = 2 s per bar.
        double spb = QuarterNotesPerBar * 60.0 / Tempo;
        if (spb != SecondsPerBar) SecondsPerBar = spb;
    }

    private void SetTransport(bool running)
    {
        if (running == TransportRunning) return;
        TransportRunning = running;
        // The running position is cleared so no reading from a previous run survives into this
        // one.
        if (running) RunningPositionSeconds = null;
        ShowLog.Line(running ? "← playing" : "← stopped");
        if (running) OnTransportStarted?.Invoke();
        else OnTransportStopped?.Invoke();
    }

    /// <summary>Records that something was heard from REAPER and refreshes the "actively syncing" indicator (sticky while linked).</summary>
    private void Mark()
    {
        LastEvent = DateTime.UtcNow;
        // This only ever sets SyncWorking to true. It is cleared by ResetReception, Stop, a silent
        // probe, JudgeWhilePlaying or loss of the link.
        if (!SyncWorking && ReaperLink.Shared.IsLinked(seconds: 3)) SyncWorking = true;
        if (OscSilent) OscSilent = false; // a datagram arrived: the feedback path works
    }

    /// <summary>Turns one catalogue entry into a cue of the given kind.</summary>
    internal static ReaperCue CreateCue(ReaperLink.Catalogue.Entry e, SongKind kind) =>
        new ReaperCue(kind, e.Number, e.Position, e.End, e.Beats, e.EndBeats, e.Bar, e.EndBar, e.Name);
}
