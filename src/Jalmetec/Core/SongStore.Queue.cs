using System.Windows.Threading;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core;

/// The queue of Songs waiting to follow the one playing, and the Locator positions kept
/// from the last scan.
public sealed partial class SongStore : Observable {
    public bool QueuingActive => Queuing && IsPlaying;

    public void QueueSong(Song song) {
        if (song.IsNoteRow) return;
        // Presses are ignored while Pairing is listening.
        if (Pairing.Shared.IsListening) return;
        // The Song on the floor has nothing to do with the queue: pressing it while it
        // plays only cancels whatever was queued.
        if (CurrentSong?.Id == song.Id && IsPlaying) {
            if (QueuedSongId != null) CancelQueue();
            return;
        }

        // Pressing the queued Song again unqueues it.
        QueuedSongId = QueuedSongId == song.Id ? null : song.Id;
        if (QueuedSongId != null) _queuedByClickAt = DateTime.UtcNow;
        SendQueueState();
    }

    public void PlayByDoubleClick(Song song) {
        if (!IsPlaying) { Play(song); return; }
        if (CurrentSong?.Id == song.Id) { Stop(atSongEnd: false); return; }
        if (QueuingActive) {
            if (QueuedSongId != song.Id) QueueSong(song);
            // QueueSong may refuse, so the queue is checked again rather than assumed.
            if (QueuedSongId == song.Id) {
                ShowLog.Line("·  Double-click on " + ShowLog.Name(IndexOf(song.Id))
                    + " while playing — launched as two presses");
                // With a loop engaged, one extra press is sent first.
                if (IsLoopEngaged) TogglePlayStop();
                TogglePlayStop();
                return;
            }
        }
        Play(song);
    }

    /// A double-click is taken back only while the single click has not yet been played.
    public void TakeBackDoubleClickQueue(Song song) {
        // The take-back window is 1 second from the press that set the queue.
        if (QueuedSongId != song.Id || (DateTime.UtcNow - _queuedByClickAt).TotalSeconds >= 1) return;
        CancelQueue();
    }

    /// Arms the queued Song to follow at the end of the loop that is current, measured
    /// against the bar of the reading from Live.
    private void ArmQueueForLoopEnd() {
        if (!QueuingActive || QueuedSongId == null) return;
        if (CurrentLoop is not { } run) return;
        var midi = Midi;
        if (midi == null) return;
        // End and bar length are fixed at arming. Later readings do not move the window.
        _queueAfterLoop = new QueuedLoopLaunch { EndBeats = run.EndBeats, BarBeats = midi.BeatsPerBar };
    }

    private void UpdateQueueAfterLoop(bool fromPress = false) {
        ExpireReleasedLoop();
        if (_queueAfterLoop is not { } pending) return;

        if (!pending.Sent && (!IsPlaying || QueuedSongId == null)) { _queueAfterLoop = null; return; }
        if (Scanning) return;
        if (Midi is not { } liveTransport || !liveTransport.ReceivedRecently()) return;
        if (liveTransport.PositionBeats is not { } position) return;
        if (_pendingNavigations != 0 || (!fromPress && DateTime.UtcNow < _followSuppressedUntil)) return;

        if (!pending.Sent) {
            // The queued launch is sent only inside the last half bar before the loop's end. With
            // EndBeats 64 and 4 beats a bar, it is sent for a position from 62 up to, but not
            // including, 64.
            if (position < pending.EndBeats - pending.BarBeats / 2 || position >= pending.EndBeats) return;
            if (QueuedSongId is not Guid queued || IndexOf(queued) is not int queueTarget) {
                _queueAfterLoop = null; return;
            }
            var queuedSong = Songs[queueTarget];
            if (queuedSong.IsNoteRow || queuedSong.NoPlayback || LocatorBeats(queuedSong.Marker) == null) {
                _queueAfterLoop = null;
                QueuedSongId = null;
                return;
            }
            // A Locator off the bar line has no quantized launch to send. Live stops the
            // running body at the loop's end and the queued Song is started there.
            if (LocatorBeats(queuedSong.Marker) is not { } queuedBeats
                || !LocatorOnBarLine(pending.EndBeats, CurrentSong, pending.BarBeats)
                || !LocatorOnBarLine(queuedBeats, queuedSong, pending.BarBeats)) {
                _queueAfterLoop = null;
                _handover = null;
                // Marks this Song so QueueEndHold will not restore the stop for it.
                _handoverDeclined = CurrentSong?.Id;
                _stopAtEndArmed = true;
                _armedEndBeats = pending.EndBeats;
                _startQueuedOnStop = queued;
                ShowLog.Line($"·  {ShowLog.Name(queueTarget)} starts off the bar line — Live stops {ShowLog.Name(CurrentIndex)} at the loop's end, then starts it");
                SendLoop([LiveAction.StopAtEnd(pending.EndBeats)]);
                return;
            }
            pending.Sent = true;
            _queueAfterLoop = pending;
            _hasDrivenQuantization = true;
            _pendingLaunch = new PendingLaunch { Index = queueTarget, Marker = queuedSong.Marker };
            SongLaunchTakesOver();
            _handover = null;
            // The armed end is released before the quantized launch, so Live does not stop
            // the body there instead of launching the queued Song.
            var actions = CancelArmedSongEndKeys();
            actions.Add(LiveAction.Quantize(true));
            actions.Add(LiveAction.LaunchMarker(queuedSong.Marker));
            SendLoop(actions);
            QueuedSongId = null;
            return;
        }

        // Once sent, quantize is turned off when the playhead reaches the end or falls more than a
        // bar before it. With end 64 and a 4-beat bar, that happens at 64 or later, or below 60.
        if (position >= pending.EndBeats || position < pending.EndBeats - pending.BarBeats) {
            _queueAfterLoop = null;
            SendLoop(QuantizeOffKeys());
        }
    }

    /// The body is gone. A queued start is taken now: the queued Song becomes current and
    /// is started when it autoplays or was armed to start on this stop.
    private void TakeQueuedOnStop() {
        _queueAfterLoop = null;
        var queuedWasStarting = QueuedSongId;
        QueuedSongId = null;
        // The start on stop counts only when it was armed for the Song that was queued.
        var startWhenStopped = _startQueuedOnStop != null && _startQueuedOnStop == queuedWasStarting;
        _startQueuedOnStop = null;
        var queuedAtEnd = _queuedStartsAtSongEnd;
        _queuedStartsAtSongEnd = false;
        if (queuedWasStarting is not Guid id || IndexOf(id) is not int index) return;

        // The queued Song becomes current even when it is not started.
        CurrentIndex = index;
        var started = Songs[index];
        if (!(started.Autoplay || startWhenStopped || queuedAtEnd) || started.NoPlayback) return;

        // Off this tick, so the transport report Live sent as play stopped has been read
        // before it is asked to play again.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => {
            // Checked again because playback or the current Song may change before this runs.
            if (!IsPlaying && CurrentIndex == index) StartPlayback(null);
        }), DispatcherPriority.Background);
    }

    public void ClearQueue() {
        _queueAfterLoop = null;
        QueuedSongId = null;
    }

    /// Cancel the queue and anything the queue left committed. A Song armed to stop for a
    /// queued start gets its own end back.
    public void CancelQueue() {
        Pairing.Shared.Send(new PairAction(PairActionKind.CancelQueue));
        // A sent launch is already committed in Live. It stays, so quantize is still turned off
        // after the loop's end.
        if (_queueAfterLoop is { Sent: false }) _queueAfterLoop = null;
        if (_startQueuedOnStop != null && IsPlaying && CurrentSong is { } armedSong) {
            _startQueuedOnStop = null;
            var actions = CancelArmedSongEndKeys();
            // The song's own end is re-armed after the end armed for the queued start is released.
            actions.AddRange(ArmSongEndKeys(armedSong));
            SendLoop(actions);
        }
        // Cleared even when not playing, in which case no keys are sent.
        _startQueuedOnStop = null;
        QueuedSongId = null;
    }

    /// Moves the queue one navigable Song forward or back, from the queued Song or else the
    /// current one. Landing on the current Song empties the queue.
    public bool QueueStep(int direction) {
        if (!QueuingActive) return false;
        // A queued id no longer in the Show falls back to the current Song, and then to -1.
        int index = (QueuedSongId is Guid guid ? IndexOf(guid) : null) ?? CurrentIndex ?? -1;
        if (index == -1) return false;
        var target = direction > 0 ? NextNavIndex(index) : PrevNavIndex(index);
        if (target == null) return false;
        QueuedSongId = target == CurrentIndex ? null : Songs[target.Value].Id;
        return true;
    }

    public bool LaunchQueued() {
        if (!QueuingActive || QueuedSongId is not Guid queued) return false;
        // If the send fails, nothing changes locally.
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.LaunchQueued))) return false;
        // A press while a launch is pending clears it and the queue, and returns false.
        if (_pendingLaunch != null) { _pendingLaunch = null; QueuedSongId = null; return false; }
        if (IndexOf(queued) is not int index) { QueuedSongId = null; return false; }
        var song = Songs[index];
        if (song.IsNoteRow || song.NoPlayback) return false;
        if (LocatorBeats(song.Marker) is not { } startBeats) return false;
        _pendingLaunch = new PendingLaunch { Index = index, Marker = song.Marker };
        SongLaunchTakesOver();
        // Keys are released and the armed end is cancelled before the launch, in this order, so
        // Live does not stop at the end instead.
        var actions = ReleaseKeys();
        actions.AddRange(CancelArmedSongEndKeys());
        actions.Add(LiveAction.LaunchMarker(song.Marker));
        SendLoop(actions);
        QueuedSongId = null;
        return true;
    }

    public bool IsQueued(Song song) => _queuedSongId == song.Id;

    public bool IsLaunching(Song song) {
        if (IsHandingOver && _handover is { } handover) {
            if (IndexOf(song.Id) is not int index) return false;
            // During a handover, a playable queued Song is shown as launching instead of the
            // handover target.
            return index == (QueuedSongId is Guid queued && IndexOf(queued) is int queuedIndex
                && Songs[queuedIndex] is { IsNoteRow: false, NoPlayback: false }
                ? queuedIndex : handover.TargetIndex);
        }
        if (_pendingLaunch is { } pending) return IndexOf(song.Id) == pending.Index;
        return _queueAfterLoop != null && _queuedSongId == song.Id;
    }
    public bool IsLaunchPending => _pendingLaunch != null || _queueAfterLoop is { Sent: false };
    /// <summary>
    /// A handover is shown only while the body it belongs to is the one playing and the
    /// playhead is within the last bar before its end.
    /// </summary>
    public bool IsHandingOver => _handover is { } handover && IsPlaying
        && CurrentSong?.Id == handover.SongId
        && (Midi?.PositionBeats ?? double.MaxValue) < handover.EndBeats
        && (Midi?.PositionBeats ?? double.MinValue) >= handover.EndBeats - handover.BarBeats;
    public bool IsQueuedAfterLoop => _queueAfterLoop is { Sent: false };

    private void ArmEndForQueue() {
        if (QueuedSongId == null) {
            // The queue was cancelled: an end armed for it is released unless a handover
            // holds it.
            if (!_endArmedForQueue) return;
            // Only an end this queue armed is released here.
            _endArmedForQueue = false;
            if (_stopAtEndArmed && _handover == null) SendLoop(CancelArmedSongEndKeys());
            return;
        }
        if (!_endArmedForQueue && IsPlaying && !Scanning
            && _loopRun == null && _queueAfterLoop == null && _handover == null && !_stopAtEndArmed
            && CurrentSong is { } running
            && !running.StopAtEnd
            && EndLocatorBeats(running) is { } bodyEndBeats
            && Midi?.PositionBeats is { } position && position < bodyEndBeats) {
            // A Song running on into the queued one that follows it gets no end.
            if (QueuedSongId is Guid queuedId && IndexOf(queuedId) is int queueTarget
                && CurrentIndex is int current && NextPlayableIndex(current) == queueTarget
                && PlaysInto(running, Songs[queueTarget])) {
                ShowLog.Line($"·  {ShowLog.Name(current)} runs on into the queued {ShowLog.Name(queueTarget)} — no end armed");
                return;
            }
            _stopAtEndArmed = true;
            // Marks the end as armed for the queue so that cancelling the queue can release it.
            _endArmedForQueue = true;
            _armedEndBeats = bodyEndBeats;
            ShowLog.Line(FormattableString.Invariant($"·  {ShowLog.Name(CurrentIndex)} ends at beat {bodyEndBeats:F2} for the queued Song"));
            SendLoop([LiveAction.StopAtEnd(bodyEndBeats)]);
            WatchQueueEnd(bodyEndBeats);
        }
    }

    /// Watches the end armed for the queue on a 100 ms timer.
    private void WatchQueueEnd(double end) {
        _queueEndWatch?.Stop();
        string? said = null;
        var started = DateTime.UtcNow;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _queueEndWatch = timer;
        timer.Tick += (_, _) => {
            // A newer watch replaces this one, and the old timer stops itself on its next tick.
            if (_queueEndWatch != timer) { timer.Stop(); return; }
            // Gives up after 5 s, about 50 ticks.
            if (DateTime.UtcNow - started >= TimeSpan.FromSeconds(5)) { timer.Stop(); return; }
            var reason = QueueEndHold(end);
            if (reason != null) {
                // Each reason is logged once, when it changes.
                if (reason != said) ShowLog.Line($"·  the stop isn't taken (beat {end:F2}): {reason}");
                said = reason;
                return;
            }
            timer.Stop();
            if (said != null) ShowLog.Line($"·  the stop is back (beat {end:F2})");
            // The stop is sent again only if Live will stop there.
            if (!LiveWillStopAt(end)) {
                ShowLog.Line($"·  {ShowLog.Name(CurrentIndex)} doesn't stop at beat {end:F2} — passed to the next follow action");
                return;
            }
            SendLoop([LiveAction.StopAtEnd(end)]);
        };
        timer.Start();
    }

    /// <summary>Whether Live still stops at <paramref name="endBeats"/>: that end is still armed, no
    /// handover has taken it, and the playhead has not passed it.</summary>
    private bool LiveWillStopAt(double endBeats)
        => _stopAtEndArmed && _handover is null
           && _armedEndBeats is double armed && Math.Abs(armed - endBeats) <= 0.001
           && Midi?.PositionBeats is double position && position < endBeats;

    private static string? Why(string reason) => reason;

    private string? QueueEndHold(double end) {

        if (!IsPlaying) return Why("the app has this Song as not playing");
        if (_playbackTimer is not { IsEnabled: true }) return Why("the playback tick isn't running");
        if (Scanning) return Why("scanning");
        if (Midi is not { } reading || !reading.ReceivedRecently()) return Why("no reading from Live in 2 s");
        if (reading.PositionBeats is not { } position) return Why("no position");
        if (_pendingNavigations != 0) return Why($"{_pendingNavigations} send(s) to Live pending");
        if (DateTime.UtcNow < _followSuppressedUntil) return Why("follow paused");
        // A handover for the Song on the floor does not hold the end back.
        if (_handover is { } handover) {
            // A handover for the current Song ends the checks here with no hold.
            return CurrentSong?.Id == handover.SongId ? null : Why("a handover armed for another Song");
        }
        if (!_stopAtEndArmed) return Why("the end isn't armed");
        if (CurrentLoop != null) return Why("a loop is current");
        if (_queueAfterLoop != null) return Why("a queue after a loop");
        if (_startQueuedOnStop != null) return Why("a queued start on stop");
        if (CurrentSong is not { } playing) return Why("no current Song");
        if (_handoverDeclined == playing.Id) return Why("the handover was declined for this Song");
        if (QueuedSongId is not Guid queued) return Why("the queue is gone");
        if (queued == playing.Id) return Why("the queued Song is the current one");
        if (IndexOf(queued) is not int target) return Why("the queued Song isn't in the Show");
        if (_armedEndBeats is not double armedEnd) return Why("no armed end beat");
        // The watched end must match the armed end within 0.001 beats.
        if (Math.Abs(armedEnd - end) > 0.001) return FormattableString.Invariant($"the armed end is {armedEnd:F2}");
        var barBeats = reading.BeatsPerBar;
        // Before the last half bar, nothing holds the end. With end 64 in 4/4, the bar-line checks
        // only start at beat 62.
        if (position < end - barBeats / 2) return null;
        var queuedSong = Songs[target];
        if (queuedSong.IsNoteRow || queuedSong.NoPlayback) return Why("the queued Song can't play");
        if (LocatorBeats(queuedSong.Marker) is not double queuedBeats) return Why("the queued Song has no Locator");
        if (!LocatorOnBarLine(end, playing, barBeats)) return Why("the end is off the bar line");
        if (!LocatorOnBarLine(queuedBeats, queuedSong, barBeats)) return Why("the queued Song's Locator is off the bar line");
        return null;
    }

    /// <summary>
    /// Only assigning a whole dictionary persists the scan. Changing entries in place is not
    /// written until the next assignment.
    /// </summary>
    private Dictionary<int, int> _markerPositions {
        get => _keptPositions;
        set { _keptPositions = value; PersistScan(); }
    }
    private Dictionary<int, double> _markerBeats {
        get => _keptBeats;
        set { _keptBeats = value; PersistScan(); }
    }
    private Dictionary<int, string> _markerNames {
        get => _keptNames;
        set { _keptNames = value; PersistScan(); }
    }
    private void PersistScan() {
        try { Defaults.SetData(ScanKey, ShowJson.Write(new ScanMemory(_keptPositions, _keptBeats, _keptNames))); }
        catch { }
    }
    private void RestoreScan() {
        if (Defaults.Data(ScanKey) is not { } bytes) return;
        try {
            if (ShowJson.Read<ScanMemory>(bytes) is not { } scan) return;
            // Missing members read as empty. The fields are set directly, so restoring does not
            // write the scan back.
            _keptPositions = scan.Positions ?? new();
            _keptBeats = scan.Beats ?? new();
            _keptNames = scan.Names ?? new();
        } catch { }
    }

    public bool Scanning { get => _scanning; private set => Set(ref _scanning, value); }
    public bool ScanningMarkers { get => _scanningMarkers; private set => Set(ref _scanningMarkers, value); }
    public bool Importing { get => _importing; private set => Set(ref _importing, value); }
    public void CancelScan() => _scanCancelled = true;
    public void CancelImport() => _importCancelled = true;
    public IReadOnlyDictionary<int, int> MarkerPositions => _markerPositions;
    public IReadOnlyDictionary<int, double> MarkerBeats => _markerBeats;
    public IReadOnlyDictionary<int, string> MarkerNames => _markerNames;
    public int LocatorRenumberings { get => _locatorRenumberings; private set => Set(ref _locatorRenumberings, value); }
    public int? PendingImportCount { get => _pendingImportCount; private set => Set(ref _pendingImportCount, value); }
    public string PendingImportMessage {
        // A null count reads "Import 0 Locators".
        get { int count = PendingImportCount ?? 0; return $"Import {count} Locator{(count == 1 ? "" : "s")} as new Songs?"; }
    }
    private void SetPendingScanImport(PendingScanImport? value) {
        _pendingScanImport = value;
        // Clearing the import also clears the count to null.
        PendingImportCount = value?.Markers;
    }
}
