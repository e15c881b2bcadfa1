/*
 * Tracks the Song queued to play next while another plays, and runs the Scan that pulls Markers
 * and Regions from REAPER into the set list. QueueSong, QueueStep and the double-click handlers
 * set QueuedSongId. ArmEndForQueue asks REAPER to stop at the current Song's end.
 * ArmQueueForLoopEnd and UpdateQueueAfterLoop seek to the queued Song near a loop's end, and
 * TakeQueuedOnStop selects or starts it once playback stops. These paths share _queueAfterLoop,
 * _handover, _pendingLaunch, _stopAtEndArmed and _endArmedForQueue. Scan reconciles REAPER's
 * catalogue and parks any new entries in _pendingScanImport until AcceptPendingImport or
 * DeclinePendingImport resolves them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Licensing;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Core {
    public sealed partial class SongStore {
        /// <summary>
        /// With no queued Song, an end armed only for the queue is disarmed. The cancel keys go out
        /// only if stop-at-end is still armed and no handover is under way.
        /// </summary>
        private void ArmEndForQueue() {
            if (QueuedSongId is not { } queued) {
                if (_endArmedForQueue) {
                    _endArmedForQueue = false;
                    if (_stopAtEndArmed && _handover is null)
                        SendLoop(CancelArmedSongEndKeys());
                }
                return;
            }
            // A handover already sent to REAPER keeps the queued Song waiting, and nothing new is
            // armed.
            if (_handover is { Sent: true } && QueuedSongId is { } queuedSongID && IndexOf(queuedSongID) is { } queuedIndexInHandover) {
                ShowLog.Line(
                    $"·  Handover to {ShowLog.Name(_handover.Value.TargetIndex)} already on its way in REAPER — the queued {ShowLog.Name(queuedIndexInHandover)} waits for the next Song end");
                return;
            }
            // Every guard must hold: nothing armed yet, playing, not gating or scanning, no loop
            // run, loop launch, handover or stop-at-end in play, the current Song isn't StopAtEnd,
            // its start and end are known, and the position is before the end. For example,
            // position 95 with end 120 arms; position 121 does not.
            if (!_endArmedForQueue && IsPlaying && !PairingGate.IsGating && !Scanning
                && _loopRun is null && _queueAfterLoop is null && _handover is null && _stopAtEndArmed is false
                && CurrentSong is { StopAtEnd: false } current && EndSeconds(current) is { } end && SongStartSeconds(current) is { } start
                && Midi?.PositionSeconds is { } position && position < end) {
                // When the queued Song is the next playable one and the current Song runs into it,
                // playback already reaches it, so no stop is armed.
                if (QueuedSongId is { } queuedRun && IndexOf(queuedRun) is { } runIndex && CurrentIndex is { } playingIndex && NextPlayableIndex(playingIndex) == runIndex
                    && RunsInto(current, Songs[runIndex])) {
                    ShowLog.Line($"·  {ShowLog.Name(playingIndex)} runs on into the queued {ShowLog.Name(runIndex)} — no end armed");
                    return;
                }
                // _endArmedForQueue marks this arm as belonging to the queue, so the first branch
                // can disarm it when the queue empties.
                _stopAtEndArmed = true;
                _endArmedForQueue = true;
                _armedEndSeconds = end;
                ShowLog.Line(FormattableString.Invariant($"·  {ShowLog.Name(CurrentIndex)} ends at {end:F2} s for the queued Song"));
                SendLoop(new SingleItemList<ReaperAction>(ReaperAction.StopAtEnd(start, end)));
            }
        }

        /// <summary>
        /// While handing over, the launching Song is the queued Song if it is a playable non-note
        /// row, otherwise the handover target. Failing that, it is a pending launch's index, and
        /// failing that, a loop-queued launch whose queued id matches.
        /// </summary>
        public bool IsLaunching(Song song)
            => IsHandingOver && _handover is { } handover
                ? IndexOf(song.Id) is { } index && index == (QueuedSongId is { } queued && IndexOf(queued) is { } queuedIndex && Songs[queuedIndex] is { IsNoteRow: false, NoPlayback: false }
                    ? queuedIndex : handover.TargetIndex)
                : _pendingLaunch is { } launch
                    ? IndexOf(song.Id) is { } launchIndex && launchIndex == launch.Index
                    : _queueAfterLoop is not null && _queuedSongId == song.Id;

        public bool IsLaunchPending => _pendingLaunch is not null || _queueAfterLoop is { Sent: false };

        /// <summary>
        /// True only inside the last bar before the handover end. With EndSeconds 120 and
        /// BarSeconds 2, that is positions from 118 up to but not including 120.
        /// </summary>
        public bool IsHandingOver => _handover is { } h && IsPlaying && CurrentSong?.Id == h.SongId && Midi?.PositionSeconds is { } position
            && position >= h.EndSeconds - h.BarSeconds && position < h.EndSeconds;

        public bool IsQueuedAfterLoop => _queueAfterLoop is { Sent: false };

        public bool QueuingActive => Queuing && IsPlaying;

        /// <summary>
        /// Queuing toggles: picking the queued Song again clears it, and picking the Song that is
        /// playing cancels any queue. Note rows are ignored, and so is everything while Pairing
        /// listens. The click time feeds TakeBackDoubleClickQueue.
        /// </summary>
        public void QueueSong(Song song)
        {
            if (song.IsNoteRow || Pairing.Shared.IsListening)
                return;
            var playing = CurrentSong?.Id;
            if (playing == song.Id && IsPlaying) {
                if (QueuedSongId is not null)
                    CancelQueue();
                return;
            }
            QueuedSongId = QueuedSongId == song.Id ? null : song.Id;
            if (QueuedSongId is not null)
                _queuedByClickAt = DateTime.UtcNow;
            SendQueueState();
        }

        public void PlayByDoubleClick(Song song)
        {
            if (!IsPlaying) {
                Play(song);
                return;
            }
            var playing = CurrentSong?.Id;
            if (playing == song.Id) {
                Stop();
                return;
            }
            // The first click of a double-click may already have queued this Song, and calling
            // QueueSong again would toggle it off, so it is only queued when not already.
            if (QueuingActive && QueuedSongId != song.Id)
                QueueSong(song);
            // The launch is done as presses of TogglePlayStop, with one extra press first when a
            // loop is engaged.
            if (QueuingActive && QueuedSongId == song.Id) {
                ShowLog.Line($"·  Double-click on {ShowLog.Name(IndexOf(song.Id))} while playing — launched as two presses");
                if (IsLoopEngaged)
                    TogglePlayStop();
                TogglePlayStop();
                return;
            }
            Play(song);
        }

        public void TakeBackDoubleClickQueue(Song song)
        {
            // Only a queue set by a click less than a second ago is taken back. Queued at t, a
            // call at t+0.4 s cancels it; a call at t+1.0 s does not.
            if (QueuedSongId != song.Id || (DateTime.UtcNow - _queuedByClickAt).TotalSeconds >= 1)
                return;
            CancelQueue();
        }

        private void ArmQueueForLoopEnd()
        {
            if (QueuingActive is false || QueuedSongId is null || CurrentLoop is not { } loop || Midi is not { } midi)
                return;
            // The loop end and bar length are captured now, so later tempo or loop changes don't
            // move this launch window.
            _queueAfterLoop = new QueuedLoopLaunch { EndSeconds = loop.EndSeconds, BarSeconds = midi.SecondsPerBar };
        }

        private void UpdateQueueAfterLoop(bool fromPress = false)
        {
            // An unsent launch is dropped once playback stops or the queue is cleared.
            ExpireReleasedLoop();
            if (_queueAfterLoop is not { } pending)
                return;
            if (pending.Sent is false && (IsPlaying is false || QueuedSongId is null)) {
                _queueAfterLoop = null;
                return;
            }
            // Without a fresh MIDI position, or during a Scan, nothing changes and the launch
            // waits for a later call.
            if (Scanning || Midi is not { } midi || midi.ReceivedRecently(2) is false || midi.PositionSeconds is not { } position)
                return;
            // Pending navigations defer the launch, and so does the follow-suppression window
            // unless the call comes from a press.
            if (_pendingNavigations != 0 || fromPress is false && DateTime.UtcNow < _followSuppressedUntil)
                return;
            if (pending.Sent is false) {
                // The launch window is the final half bar before the loop end. With EndSeconds 64
                // and BarSeconds 2, that is positions from 63 up to but not including 64.
                if (position < pending.EndSeconds - pending.BarSeconds / 2.0 || position >= pending.EndSeconds)
                    return;
                if (QueuedSongId is not { } queuedID || IndexOf(queuedID) is not { } index) {
                    _queueAfterLoop = null;
                    return;
                }
                var song = Songs[index];
                // A queued Song that can't play drops both the loop launch and the queue.
                if (song.IsNoteRow || song.NoPlayback || SongStartSeconds(song) is not { } start) {
                    _queueAfterLoop = null;
                    QueuedSongId = null;
                    return;
                }
                // Marked sent and stored back, so later calls take the clean-up branch instead of
                // seeking again.
                pending.Sent = true;
                _queueAfterLoop = pending;
                _hasDrivenQuantization = true;
                _pendingLaunch = new PendingLaunch { Index = index, Marker = song.Marker };
                SongLaunchTakesOver();
                _handover = null;
                // Any armed Song end is cancelled, then smooth seek is enabled and the seek to the
                // Song start follows, all in one batch to REAPER.
                var keys = CancelArmedSongEndKeys();
                keys.Add(ReaperAction.SmoothSeek(true));
                keys.Add(ReaperAction.Seek(start));
                SendLoop(keys);
                QueuedSongId = null;
                return;
            }
            // After the seek, leaving the final bar (passing the end or jumping earlier) ends the
            // launch, and quantize is switched off.
            if (position >= pending.EndSeconds || position < pending.EndSeconds - pending.BarSeconds) {
                _queueAfterLoop = null;
                SendLoop(QuantizeOffKeys());
            }
        }

        private void TakeQueuedOnStop()
        {
            // Queue state is cleared before anything else, so later callbacks see no queue.
            _queueAfterLoop = null;
            var queued = QueuedSongId;
            QueuedSongId = null;
            var startsAtSongEnd = _queuedStartsAtSongEnd;
            _queuedStartsAtSongEnd = false;
            if (queued is not { } queuedID || IndexOf(queuedID) is not { } index)
                return;
            CurrentIndex = index;
            // Playback starts only for Autoplay Songs or ones queued to start at the Song end, and
            // never for NoPlayback. Otherwise the Song is just selected later, except for note
            // rows or while gating.
            if (!(Songs[index].Autoplay || startsAtSongEnd) || Songs[index].NoPlayback) {
                if (!PairingGate.IsGating && !Songs[index].IsNoteRow)
                    Application.Current?.Dispatcher.BeginInvoke(
                        new Action(() => { if (!IsPlaying && CurrentIndex == index) Select(Songs[index]); }),
                        DispatcherPriority.Background);
                return;
            }
            // Deferred to the dispatcher. It re-checks that playback is still stopped and the
            // index unchanged, so a navigation or Play in between wins.
            Application.Current?.Dispatcher.BeginInvoke(
                new Action(() => {
                    if (!IsPlaying && CurrentIndex == index)
                        StartPlayback();
                }),
                DispatcherPriority.Background);
        }

        public void ClearQueue()
        {
            _queueAfterLoop = null;
            QueuedSongId = null;
        }

        public void CancelQueue()
        {
            // Paired devices are told to cancel too. A loop launch already sent stays, so
            // UpdateQueueAfterLoop can still switch quantize off.
            Pairing.Shared.Send(new PairAction(PairActionKind.CancelQueue, -1));
            if (_queueAfterLoop is { Sent: false })
                _queueAfterLoop = null;
            QueuedSongId = null;
        }

        public bool QueueStep(int direction)
        {
            if (!QueuingActive)
                return false;
            // Stepping starts from the queued Song if any, else the current one. Landing back on
            // the current Song clears the queue.
            var current = (QueuedSongId is { } queued ? IndexOf(queued) : null) ?? CurrentIndex;
            if (current is not { } index)
                return false;
            if ((direction > 0 ? NextNavIndex(index) : PrevNavIndex(index)) is not { } next)
                return false;
            QueuedSongId = next == CurrentIndex ? null : Songs[next].Id;
            return true;
        }

        public IReadOnlyDictionary<int, int> MarkerPositions => _markerPositions;

        public IReadOnlyDictionary<int, string> MarkerNames => _markerNames;

        public IReadOnlyDictionary<int, RegionSpan> RegionPositions => _regionPositions;

        public IReadOnlyDictionary<int, string> RegionNames => _regionNames;

        public int? PendingImportCount {
            get => _pendingImportCount;
            private set => Set(ref _pendingImportCount, value);
        }

        public int PendingImportMarkerCount => _pendingScanImport?.Markers ?? 0;

        public int PendingImportRegionCount => _pendingScanImport?.Additions.Count(static a => a.New.Kind == SongKind.Region) ?? 0;

        /// <summary>
        /// For example, 1 Marker and 3 Regions gives "The Scan found 1 new Marker and 3 new
        /// Regions."
        /// </summary>
        public string PendingImportMessage =>
            $"The Scan found {Counted(PendingImportMarkerCount, "Marker")} and {Counted(PendingImportRegionCount, "Region")}.";

        private static string Counted(int n, string noun) => $"{n} new {noun}{(n == 1 ? "" : "s")}";

        /// <summary>
        /// The Kinds the last confirmed Scan offered — ticked again in its Import window, so importing Markers
        /// doesn’t mean unticking Regions every time.
        /// </summary>
        public IReadOnlySet<SongKind> LastImportKinds {
            get {
                // The stored value is a comma list. Unknown tokens are ignored, and an empty or
                // fully unknown list falls back to both Kinds.
                var stored = Defaults.String(ImportKindsKey);
                if (string.IsNullOrEmpty(stored))
                    return new HashSet<SongKind> { SongKind.Marker, SongKind.Region };
                var kinds = new HashSet<SongKind>();
                foreach (var raw in stored.Split(',')) {
                    switch (raw) {
                        case "marker":
                            kinds.Add(SongKind.Marker);
                            break;
                        case "region":
                            kinds.Add(SongKind.Region);
                            break;
                    }
                }
                return kinds.Count > 0 ? kinds : new HashSet<SongKind> { SongKind.Marker, SongKind.Region };
            }
            // Raw names are sorted before saving, so the same set always stores the same string.
            private set => Defaults.Set(ImportKindsKey, string.Join(",", value.Select(static k => k.Raw()).OrderBy(static k => k)));
        }

        private void SetPendingScanImport(PendingScanImport? value) {
            _pendingScanImport = value;
            PendingImportCount = value?.Additions.Count;
        }

        /// <summary>
        /// Checks run in order: licence, scan already running or no MIDI, REAPER not running, stale
        /// link, then an empty list, which asks for import options instead of scanning.
        /// </summary>
        public async void Scan() {
            if (!LicenseManager.Instance.TryBeginOperation())
                return;
            if (Scanning || Midi is not { } midi)
                return;
            if (ReaperPresence.IsReaperRunning is false) {
                LastError = "REAPER isn’t running.";
                return;
            }
            if (!midi.ReceivedRecently(3)) {
                LastError = "REAPER isn’t connected. Open Options ▸ Setup ▸ Connect to REAPER to check the link, then run Scan again.";
                return;
            }
            if (Songs.Count == 0) {
                ImportOptionsRequested = true;
                return;
            }
            Scanning = true;
            ScanningMarkers = true;
            _scanCancelled = false;
            try {
                if (!await midi.RefreshCatalogueAsync(2)) {
                    // A cancelled Scan returns without reporting an error.
                    if (!_scanCancelled)
                        LastError = "REAPER is not responding. Check the connection in Options ▸ Setup ▸ Connect to REAPER, then run Scan again.";
                    return;
                }
                if (_scanCancelled)
                    return;
                var cues = CatalogueCues(midi);
                if (cues.Count == 0) {
                    LastError = "No Markers or Regions found. Add them in REAPER’s project, then run Scan again.";
                    return;
                }
                // Undo is recorded before the list is reconciled and the catalogue applied, so one
                // undo restores the pre-Scan list.
                RecordUndo();
                var (result, additions) = ReconcileSetList(cues);
                ApplyCatalogue(cues, true);
                if (additions.Count == 0) {
                    LastError = ScanReport(result);
                    return;
                }
                // New entries wait here for the Import window. Scanning flags reset in finally on
                // every exit.
                SetPendingScanImport(new() { Additions = additions, Result = result, Markers = _newMarkerCount });
            }
            finally {
                Scanning = false;
                ScanningMarkers = false;
            }
        }

        public void AcceptPendingImport(IReadOnlySet<SongKind> kinds) {
            var pending = _pendingScanImport;
            if (pending is null)
                return;
            // The pending import is cleared first, and the ticked Kinds are remembered for the
            // next Import window.
            SetPendingScanImport(null);
            LastImportKinds = kinds;
            var additions = pending.Additions.Where(a => kinds.Contains(a.New.Kind)).ToList();
            if (additions.Count == 0) {
                LastError = ScanReport(pending.Result);
                return;
            }
            RecordUndo();
            var playing = CurrentSong?.Id;
            SetSongs(Inserting(additions, Songs));
            // Insertions shift indices, so the playing Song is looked up again by id.
            CurrentIndex = playing is { } p ? IndexOf(p) : null;
            LastError = ScanReport(pending.Result);
        }

        public void DeclinePendingImport() {
            var pending = _pendingScanImport;
            if (pending is null)
                return;
            SetPendingScanImport(null);
            LastError = ScanReport(pending.Result);
        }

        /// <summary>
        /// Puts each addition back right after the Song at the position it was captured at, rather than at the end
        /// of the list. Additions at position -1 go to the very front.
        /// </summary>
        public static List<Song> Inserting(List<(int Position, Song New)> additions, IReadOnlyList<Song> list) {
            if (additions.Count == 0)
                return list.ToList();
            // Additions are grouped by position, keeping their order. With list [A,B,C] and
            // additions (-1,X), (1,Y), (1,Z), the result is [X,A,B,Y,Z,C]. Only positions -1 to
            // Count-1 are placed.
            var byPosition = new Dictionary<int, List<Song>>();
            foreach (var (position, song) in additions) {
                if (!byPosition.TryGetValue(position, out var group))
                    byPosition[position] = group = new();
                group.Add(song);
            }
            var result = new List<Song>(list.Count + additions.Count);
            if (byPosition.TryGetValue(-1, out var atFront))
                result.AddRange(atFront);
            for (var i = 0; i < list.Count; i++) {
                result.Add(list[i]);
                if (byPosition.TryGetValue(i, out var group))
                    result.AddRange(group);
            }
            return result;
        }

        /// <summary>
        /// Only sets a flag, which Scan checks after the catalogue refresh returns.
        /// </summary>
        public void CancelScan() => _scanCancelled = true;

        public bool Scanning {
            get => _scanning;
            private set => Set(ref _scanning, value);
        }

        public bool ScanningMarkers {
            get => _scanningMarkers;
            private set => Set(ref _scanningMarkers, value);
        }

        public bool Importing {
            get => _importing;
            private set => Set(ref _importing, value);
        }

        /// <summary>
        /// Only sets _importCancelled, for the import code to check.
        /// </summary>
        public void CancelImport() => _importCancelled = true;
    }
}
