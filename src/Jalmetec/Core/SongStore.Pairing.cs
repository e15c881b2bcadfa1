using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core
{
    /// <summary>The show — the songs and their edit history, shown as the outline, played
    /// and saved. Accessed only from the main thread (its timer ticks there), which keeps
    /// the observable collections honest.</summary>
    public sealed partial class SongStore : Observable
    {
        private bool StartWithPluginCountIn()
        {
            // A null CountInBars means no count-in. The caller gets false and starts some other
            // way.
            if (!MetronomePlugin.Shared.IsFound || CountInBars is not int bars)
                return false;
            if (CurrentSong is not { } song || CuedMarker(song) is not int marker
                || LocatorBeats(marker) is not double beats)
                return false;
            // The count-in state is set before the send, so the callbacks and CallOffCountIn see a
            // running count-in from this point.
            PluginCountIn = true;
            CountingIn = new SectionMark(song.Id, marker);
            _countInUntil = beats;
            _countInFrom = SectionFraction(marker, song);
            ShowLog.Line($"·  Play {ShowLog.Name(CurrentIndex)} with the Metronome plugin's count-in of {bars} bar{(bars == 1 ? "" : "s")}");
            // Jump to the cue with the loops cleared; the count-in starts once that send
            // has gone out.
            SuppressMirroring(0.4);
            SyncMarkerIfLive();
            var actions = ClearLiveLoopKeys();
            actions.Add(LiveAction.GoToMarker(marker));
            SendDriving(actions, () =>
            {
                // A count-in called off before the send went out leaves PluginCountIn false, so
                // the plugin is never started.
                if (!PluginCountIn) return;
                MetronomePlugin.Shared.StartCountIn(bars, null, () =>
                {
                    // Each plugin callback checks PluginCountIn first. After a call-off, or after
                    // the other callback has run, it does nothing.
                    if (!PluginCountIn) return;
                    PluginCountIn = false;
                    StartPlayback(null);
                }, () =>
                {
                    if (!PluginCountIn) return;
                    PluginCountIn = false;
                    // Called off mid-count: start from the held count-in clock if there is one.
                    if (CountInStart() is double held) StartPlayback(held);
                    else { CountingIn = null; _countInUntil = null; StartPlayback(null); }
                });
            });
            return true;
        }

        /// <summary>Call off the plugin's count-in and undo the state it put in (the song
        /// stays loaded, nothing plays).</summary>
        private void CancelPluginCountIn()
        {
            PluginCountIn = false;
            MetronomePlugin.Shared.CancelCountIn();
            CountingIn = null;
            _countInUntil = null;
            ShowLog.Line("·  Count-in called off");
        }

        /// <summary>Called off by the performer. True if a count was running: the caller
        /// swallows that press instead of turning PLAY off.</summary>
        public bool CallOffCountIn()
        {
            if (!PluginCountIn) return false;
            CancelPluginCountIn();
            return true;
        }

        #region Pairing (the Settings cog's listener pairs two copies over the LAN)

        /// <summary>True while this copy is the pairing's listener.</summary>
        public static bool ListenerLocked => Pairing.Shared.IsListening;

        /// <summary>Edits are locked in Show mode and while this copy listens to a paired
        /// main.</summary>
        public bool EditingLocked => CurrentMode == Mode.Show || ListenerLocked;
        #endregion

        #region Pairing

        private void AttachPairing()
        {
            // The hooks are passed by position, so their order here has to match PairingHooks. The
            // seventh reports this copy idle only when nothing plays and no navigation is pending.
            Pairing.Shared.Attach("jalmetec", new PairingHooks(
                () => PairState,
                PerformPaired,
                AdoptPaired,
                ExportShowForPairing,
                ImportSyncedShow,
                ApplySyncedShow,
                () => !IsPlaying && _pendingNavigations == 0,
                // Listening: disarm this copy's song end; back as main: arm it again
                (listen, _) =>
            {
                if (listen) DisarmSongEndForListening();
                else RearmSongEndAsMain();
            },
                // The main's state as it arrives: follow it while listening
                ReconcilePaired,
                up =>
            {
                if (up) DisarmSongEndForListening();
                else RearmSongEndAsMain();
            },
                // A linked DAW's set name only suggests a name for a later Save of an
                // unsaved show — it doesn't retitle a show opened from a file
                name =>
            {
                // A show with a file keeps its name. Only an unsaved show takes the suggestion.
                if (CurrentFilePath == null) SuggestedName = name;
            },
                null,
                null,
                null,
                FollowMetronome));
        }

        /// <summary>This copy's pairing state, as sent to the other copy.</summary>
        private PairState PairState
        {
            get
            {
                // The transport only counts while the DAW is sending
                bool? transport = Midi is { IsReceiving: true } lm ? lm.TransportRunning : null;
                // The queued index is null when nothing is queued or the queued song's index isn't
                // found.
                return new PairState(0d, CurrentIndex, IsPlaying, Midi?.PositionBeats, CurrentMode == Mode.Show,
                                     Queuing, 0d, transport, _queuedSongId is { } qid ? IndexOf(qid) : null, MetronomeOn);
            }
        }

        /// <summary>Back as main: arm the playing song's end again so it hands over to
        /// the queue.</summary>
        private void RearmSongEndAsMain()
        {
            if (!IsPlaying || CurrentSong is not { } song || song.IsNoteRow) return;
            var actions = ArmSongEndKeys(song);
            if (actions.Count == 0)
            {
                // Nothing to arm for the loop: a pending handover keeps its own end,
                // otherwise the end is armed for the queue
                if (_handover is not null)
                    ShowLog.Line("·  Pairing: this song’s end is armed here again — a handover");
                else
                    ArmEndForQueue();
                return;
            }
            ShowLog.Line("·  Pairing: this song’s end is armed here again");
            SendLoop(actions);
        }

        /// <summary>Listening: cancel this copy's armed song end, the main decides where
        /// the song goes.</summary>
        private void DisarmSongEndForListening()
        {
            var actions = CancelArmedSongEndKeys();
            if (actions.Count == 0) return;
            SendLoop(actions);
        }

        /// <summary>Perform the main's action on this copy, through the ordinary entry
        /// points — the queue/arm state every label and lock reads stays this copy's own.</summary>
        private void PerformPaired(PairAction action)
        {
            switch (action.Kind)
            {
                case PairActionKind.Play:
                    // A listener drops IsPlaying first, so Play runs as on a stopped copy.
                    if (Pairing.Shared.IsListening)
                    {
                        IsPlaying = false;
                        // A listener launches the main's last song by identity when its
                        // own current song differs
                        if (_lastMainIndex is { } liveIndex && liveIndex >= 0 && liveIndex < Songs.Count
                            && CurrentIndex != liveIndex)
                        {
                            Play(Songs[liveIndex]);
                            break;
                        }
                    }
                    Play();
                    break;
                case PairActionKind.PlaySong:
                    if (action.Index < 0 || action.Index >= Songs.Count) break;
                    if (Pairing.Shared.IsListening) IsPlaying = false;
                    Play(Songs[action.Index]);
                    break;
                case PairActionKind.Stop:
                    // Stamped so StartIfLinkLeftStopped waits two seconds after a main stop before
                    // restarting Live here.
                    _mainStopArrivedAt = DateTime.UtcNow;
                    PairingGate.WithMainStop(Midi?.TransportRunning == false, () =>
                    {
                        // A Stop within 1.5 s of this listener taking its own song end only stops
                        // playback, instead of a full Stop. The stamp is cleared, so this happens
                        // once per taken end.
                        if (Pairing.Shared.IsListening
                            && _listenerTookEndAt is { } took && (DateTime.UtcNow - took).TotalSeconds < 1.5)
                        {
                            // This copy took its own end just before the Stop arrived
                            _listenerTookEndAt = null;
                            StopPlaybackOnly();
                            return;
                        }
                        // A listener forces IsPlaying so Stop runs even when this copy already
                        // thought it was stopped.
                        if (Pairing.Shared.IsListening) IsPlaying = true;
                        if (IsPlaying) Stop(atSongEnd: false);
                    });
                    break;
                case PairActionKind.StopInPlace:
                    // The main stopped where it stands: stop this run the same way
                    _mainStopArrivedAt = DateTime.UtcNow;
                    PairingGate.WithMainStop(Midi?.TransportRunning == false, () =>
                    {
                        // IsPlaying is forced only when nothing is queued. With a queued song,
                        // StopPlaybackOnly runs anyway.
                        if (Pairing.Shared.IsListening && QueuedSongId is null) IsPlaying = true;
                        if (IsPlaying || QueuedSongId is not null) StopPlaybackOnly();
                    });
                    break;
                case PairActionKind.Select:
                    if (Pairing.Shared.IsListening)
                    {
                        IsPlaying = false;
                        _lastMainIndex = action.Index; // the main's song
                    }
                    // A listener has just cleared IsPlaying, so it always selects an in-range
                    // song. A main selects only while stopped.
                    if (action.Index >= 0 && action.Index < Songs.Count && !IsPlaying)
                        Select(Songs[action.Index]);
                    break;
                case PairActionKind.Queue:
                    // Note rows are never queued.
                    if (action.Index >= 0 && action.Index < Songs.Count
                        && !Songs[action.Index].IsNoteRow)
                        QueuedSongId = Songs[action.Index].Id; // clears the section queue
                    break;
                case PairActionKind.CancelQueue:
                    CancelQueue();
                    break;
                case PairActionKind.Mode:
                    // Index 1 means Show, and any other value means Setup.
                    CurrentMode = action.Index == 1 ? Mode.Show : Mode.Check;
                    break;
                case PairActionKind.ResetTimer:
                    ResetShowTimer();
                    break;
                case PairActionKind.Queuing:
                    Queuing = action.Index == 1; // also clears this copy's own queue when off
                    break;
                case PairActionKind.LaunchQueued:
                    if (Pairing.Shared.IsListening)
                        IsPlaying = true; // displaying the waiting, already running song
                    LaunchQueued();
                    break;
                case PairActionKind.ReleaseLoop:
                    // The same settling a release of the loop here runs
                    if (!IsLoopEngaged) break;
                    ArmQueueForLoopEnd();
                    NoteLoopLetGo();
                    ReleaseLoop();
                    UpdateQueueAfterLoop(fromPress: true);
                    break;
                case PairActionKind.CueSection:
                    if (Pairing.Shared.IsListening) IsPlaying = false;
                    if (!IsPlaying) SelectSection(action.Index);
                    break;
                case PairActionKind.QueueSection:
                    // The section is queued against this copy's current song, and the action is
                    // ignored with no song.
                    if (CurrentSong is not { } song) break;
                    QueuedSection = new SectionMark(song.Id, action.Index);
                    break;
                case PairActionKind.CancelSectionQueue:
                    QueuedSection = null;
                    break;
                case PairActionKind.LaunchSection:
                    if (Pairing.Shared.IsListening)
                        IsPlaying = true; // displaying the waiting, already running song
                    LaunchQueuedSection();
                    break;
                case PairActionKind.PlaySection:
                    PlaySection(action.Index);
                    break;
                case PairActionKind.CountIn:
                    // The main's count-in (in thousandths) and when it arrived
                    _mainCountIn = (action.Index / 1000.0, DateTime.UtcNow);
                    break;
                case PairActionKind.RestartAt:
                    break;
            }
        }

        /// <summary>This copy's current show, serialised for the other copy and named
        /// after its file (or "Show").</summary>
        private (string Name, byte[] Bytes)? ExportShowForPairing()
        {
            // No appearance snapshot means nothing is offered to the other copy.
            if (AppearanceProvider?.Invoke() is not { } snapshot) return null;
            string? path = CurrentFilePath;
            var name = path != null ? Path.GetFileNameWithoutExtension(path) : "Show";
            return (name, ShowJson.Write(MakeShowFile(snapshot)));
        }

        /// <summary>A show received from the other copy: opened from a throwaway temp
        /// file, kept out of the recent files and the last project, and left unsaved under
        /// the suggested name — a later Save writes a chosen file.</summary>
        private void ImportSyncedShow(string name, byte[] bytes, bool askFirst)
        {
            ShowLog.Line("·  Pairing: the Show goes in — "
                + (HasUnsavedChanges ? "unsaved changes here" : "nothing unsaved here")
                + ", " + (askFirst ? "asks first if unsaved" : "no question (edition switched)"));
            if (askFirst && !ConfirmDiscardingChanges())
            {
                // Declined: forget the received show so it isn't offered again
                Pairing.Shared.ForgetReceivedShow();
                return;
            }
            // A GUID in "N" form makes each received show's temp file unique, so two imports never
            // share a file.
            string temp = Path.Combine(Path.GetTempPath(), "veltevo-sync-" + Guid.NewGuid().ToString("N")
                                                           + "." + Editions.FileExtension(Edition.Jalmetec));
            try
            {
                File.WriteAllBytes(temp, bytes);
                // A failed load returns here, and the finally block still deletes the temp file.
                if (LoadShow(temp) is not { } snapshot) return;
                // No file path, so a later Save asks for a file instead of writing to the deleted
                // temp.
                CurrentFilePath = null;
                SuggestedName = name;
                // Paths are compared case-insensitively, as Windows paths are.
                var recents = RecentFiles.Where(p => !string.Equals(p, temp, StringComparison.OrdinalIgnoreCase)).ToList();
                RecentFiles = recents;
                Defaults.Set(RecentKey, recents);
                Raise(nameof(RecentFiles));
                // a received copy is never the project to bring back at the next start
                if (string.Equals(Defaults.String(LastProjectKey), temp, StringComparison.OrdinalIgnoreCase))
                    Defaults.Remove(LastProjectKey);
                HasUnsavedChanges = false;
                ShowFromMain = true;
                AppearanceApplier?.Invoke(snapshot);
            }
            catch (Exception ex) { LastError = "The Show couldn’t be opened. " + ex.Message; }
            finally { try { File.Delete(temp); } catch { } }
        }

        /// <summary>A show update from the other copy: the markers, sections, lyrics,
        /// meters, songs, subtitle, queuing, setlist PDF and appearance are taken over,
        /// with an undo step. Held back while a song runs.</summary>
        private void ApplySyncedShow(byte[] bytes)
        {

            ShowFile? file;
            try { file = ShowJson.Read<ShowFile>(bytes); }
            catch { file = null; }
            // A payload that fails to deserialise, is legacy, or is for another DAW or edition is
            // dropped. Nothing is held back for it.
            if (file == null || file.IsLegacy || file.Daw != ShowFile.DawIdentifier
                || file.Reads != ShowFile.Readability.Fine)
            {
                ShowLog.Line("·  Pairing: an update arrived that this build can’t read; ignored");
                return;
            }
            // Only the latest held update is kept. A newer one arriving while a song runs replaces
            // the older bytes.
            if (IsPlaying || _pendingNavigations != 0)
            {
                // Adopting it now would cut the playing song: hold it until nothing runs
                _heldSyncedShow = bytes;
                ApplyHeldSyncedShow();
                return;
            }
            // After the update, a show opened from a file always counts as unsaved. An unsaved
            // show without a file keeps whatever flag it had.
            bool hadUnsaved = HasUnsavedChanges || CurrentFilePath != null;
            // The undo step is recorded before any replacement, so one undo returns to the show as
            // it was before the update.
            RecordUndo(false);
            // Missing maps become empty. The update replaces this copy's maps instead of merging
            // with them.
            _markerPositions = file.MarkerPositions ?? new Dictionary<int, int>();
            _markerBeats = file.MarkerBeats ?? new Dictionary<int, double>();
            _markerNames = file.MarkerNames ?? new Dictionary<int, string>();
            RaiseMarkerMaps();
            ReplaceSectionNames(file.SectionNames ?? new Dictionary<int, string>());
            ReplaceSectionColors(file.SectionColors ?? new Dictionary<int, string>());
            ReplaceLyrics(LyricsFromFile(file.Lyrics));
            ReplaceMeterBefore(file.MeterBefore);
            ReplaceMixedMeter(file.MixedMeter, true);
            ApplySongs(file.Songs, keepingPlayback: false);
            SetlistSubtitle = file.SetlistSubtitle ?? string.Empty;
            // Quiet: the adopted queuing must not be sent back to the other copy
            Pairing.Shared.Quietly(() => Queuing = file.Queuing == true);
            // The update's setlist PDF, or the current one if it carries none
            SetlistPdf = file.SetlistPdf ?? _setlistPdf;
            if (file.Appearance is { } sync) AppearanceApplier?.Invoke(sync);
            HasUnsavedChanges = hadUnsaved;
            if (CurrentFilePath == null) ShowFromMain = true;
        }

        /// <summary>The held update: checked every 1.5 seconds until no song runs, then
        /// applied.</summary>
        private void ApplyHeldSyncedShow()
        {
            if (_heldSyncedShow == null) return;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) =>
            {
                // One-shot: the timer stops at its first tick, and a re-check starts a fresh one.
                timer.Stop();
                var bytes = _heldSyncedShow;
                // Several held-update timers can be running. The first to find nothing playing
                // applies the bytes and nulls them, and the rest return here.
                if (bytes == null) return;
                if (IsPlaying || _pendingNavigations != 0)
                {
                    ApplyHeldSyncedShow(); // still running — check again shortly
                    return;
                }
                _heldSyncedShow = null;
                // Quiet: the adoption's property raises must not echo back out as
                // a fresh send to the copy whose update this is
                Pairing.Shared.Quietly(() => ApplySyncedShow(bytes));
            };
            timer.Start();
        }

        /// <summary>The main plays this song but this copy's Live transport has stood
        /// still for a while: start it.</summary>
        private void StartIfLinkLeftStopped(bool dawPlaying, int? mainIndex, double staleBy)
        {
            var now = DateTime.UtcNow;
            if (dawPlaying)
            {
                _dawSeenStoppedAt = null;
                return;
            }
            if (_dawSeenStoppedAt is not DateTime stoppedAt)
            {
                _dawSeenStoppedAt = now;
                return;
            }
            // Live must have been seen stopped for at least one second plus the state's age. With
            // staleBy 0.25, Live has to stand still for 1.25 s before this copy starts it.
            if ((now.AddSeconds(-staleBy) - stoppedAt).TotalSeconds < 1) return;
            // not right after the main's stop, nor again right after the last start
            if ((now - _mainStopArrivedAt).TotalSeconds < 2 || (now - _lastLinkStartAt).TotalSeconds < 3) return;
            // Only an explicit stopped transport counts. No MIDI clock or an unknown transport
            // state never restarts Live.
            if (!PairingGate.IsGating || Midi is not { TransportRunning: false } || _pendingNavigations != 0) return;
            if (mainIndex is not int index || CurrentIndex != index) return;
            _lastLinkStartAt = now;
            ShowLog.Line("·  Pairing: the main plays and this Live stood still — started it");
            PairingGate.WithArming(() => SendLoop([LiveAction.Play()]));
        }

        /// <summary>The main's state as it arrives, followed while listening: its song is
        /// selected, a drift is corrected, and a DAW left playing here while the main is
        /// stopped is stopped after two checks in a row.</summary>
        private void ReconcilePaired(bool mainPlaying, int? mainIndex, double? mainPosition, double staleBy)
        {
            // Strikes are reset when not listening, so a later listen starts counting from zero.
            if (!Pairing.Shared.IsListening)
            {
                _safetyStrikes = 0;
                _driftStrikes = 0;
                return;
            }
            _lastMainIndex = mainIndex;
            // Without MIDI, this copy's IsPlaying flag stands in for the DAW's transport.
            bool dawPlaying = Midi?.TransportRunning ?? IsPlaying;
            if (mainPlaying)
            {
                _safetyStrikes = 0;
                if (!IsPlaying && dawPlaying) IsPlaying = true;
                // The main's song is selected only while this copy isn't playing. While playing,
                // drift correction moves it.
                if (mainIndex is int playingIndex && playingIndex >= 0 && playingIndex < Songs.Count
                    && CurrentIndex != playingIndex && !IsPlaying)
                    Select(Songs[playingIndex]);
                ReconcileDrift(mainIndex, mainPosition, staleBy);
                StartIfLinkLeftStopped(dawPlaying, mainIndex, staleBy);
                return;
            }
            _driftStrikes = 0;
            if (IsPlaying && !dawPlaying) IsPlaying = false;
            if (!IsPlaying && !dawPlaying && mainIndex is int stoppedIndex
                && stoppedIndex >= 0 && stoppedIndex < Songs.Count && CurrentIndex != stoppedIndex)
                Select(Songs[stoppedIndex]);
            if (dawPlaying && _pendingNavigations == 0)
            {
                // Strikes are taken at most every 0.8 s, so the safety stop needs two checks at
                // least 0.8 s apart.
                if ((DateTime.UtcNow - _safetyStrikeAt).TotalSeconds >= 0.8)
                {
                    double? position = Midi?.PositionBeats;
                    // a strike counts on if the playhead moved since the last one
                    bool moved = _safetyStrikes == 0 || position is not double atNow
                        || _safetyStrikePosition is not double atLast || Math.Abs(atNow - atLast) > LoopEnter;
                    if (moved) _safetyStrikes++;
                    else _safetyStrikes = 1;
                    _safetyStrikeAt = DateTime.UtcNow;
                    _safetyStrikePosition = position;
                }
                if (_safetyStrikes >= 2)
                {
                    ShowLog.Line("·  Pairing: safety stop — the main is stopped and this DAW was playing");
                    _safetyStrikes = 0;
                    // The safety stop goes out as a driving send under the main-stop gate, and
                    // IsPlaying is dropped here without waiting for the DAW.
                    SuppressMirroring(0.4);
                    PairingGate.WithMainStop(() => SendDriving([LiveAction.Stop()], null));
                    IsPlaying = false;
                }
            }
            else
            {
                _safetyStrikes = 0;
            }
        }

        /// <summary>Reconcile this copy's playback with the main's while both play: two
        /// polls in a row a beat or more off join the main where it should be now. Three
        /// joins, each within five seconds of the last, and the correction gives up until
        /// the main changes song.</summary>
        private void ReconcileDrift(int? mainIndex, double? mainPosition, double staleBy)
        {
            // Any missing input resets the strikes, so two off polls must be consecutive usable
            // ones.
            if (!IsPlaying || _pendingNavigations != 0 || _pendingLaunch != null
                || mainIndex is not int i || i < 0 || i >= Songs.Count
                || mainPosition is not double mp || Midi?.PositionBeats is not double pos
                || Midi is not { Tempo: > 0 } clk)
            { _driftStrikes = 0; return; }
            // the main moved to another song: the correction may be tried afresh
            if (_driftGaveUpOn is int gaveUpOn && gaveUpOn != i) { _driftGaveUpOn = null; _driftJoins = 0; }
            // Worked example: the main reported beat 64, the state is 0.5 s old and the tempo is
            // 120, so expected = 64 + 0.5 × 120 / 60 = 65.
            double expected = mp + staleBy * clk.Tempo / 60.0;   // the main's value, extrapolated to now
            bool wrongSong = CurrentIndex != i;
            // A wrong song inside the boundary bar is not drift, since the song change may be
            // landing at that moment.
            if (Math.Abs(pos - expected) < 1.0
                || (wrongSong && WithinBoundaryBar())) { _driftStrikes = 0; return; }
            if (_driftGaveUpOn is int) { _driftStrikes = 0; return; }   // given up until the main changes song
            // The first off poll only counts. A single late or jittery state never moves the
            // playhead.
            if (++_driftStrikes < 2) return;   // two polls in a row: ride out a jitter in the channel
            _driftStrikes = 0;
            // A join within five seconds of the previous one counts on, otherwise the count starts
            // again at 1. The third such join gives up on this song index. _lastDriftJoinAt is
            // stamped only by a real join, not by giving up.
            _driftJoins = (DateTime.UtcNow - _lastDriftJoinAt).TotalSeconds < 5
                ? _driftJoins + 1 : 1;
            if (_driftJoins >= 3)
            {
                _driftGaveUpOn = i;
                ShowLog.Line("·  Pairing: the corrections aren't holding — left as it is until the main changes Song");
                return;
            }
            _lastDriftJoinAt = DateTime.UtcNow;
            ShowLog.Line(FormattableString.Invariant($"·  Pairing: {(wrongSong ? "on the wrong song" : "a beat or more off")} — joining the main at {expected:F2}"));
            JoinWhilePlaying(i, expected);
        }
        #endregion

        /// <summary>Jump this copy to song i and start it at the given beat — the marker,
        /// the catch-up seek and the song's loop keys go out in one driving send.</summary>
        private void JoinWhilePlaying(int i, double? beats)
        {
            if (i < 0 || i >= Songs.Count) return;
            var next = Songs[i];
            if (next.IsNoteRow || next.NoPlayback) return;   // nothing of it to run
            SuppressMirroring(0.5);
            SyncMarkerIfLive();
            // Order of the send: loop keys cleared, jump to the marker, catch-up seek, then the
            // song's loop keys armed from the join beat.
            var actions = ClearLiveLoopKeys();
            actions.Add(LiveAction.GoToMarker(next.Marker));
            if (beats is double at)
                // the catch-up seek comes before the arming
                actions.Add(LiveAction.Seek(at));
            // With no join beat, the loop keys are armed from the marker's locator beats.
            actions.AddRange(ArmLoopKeys(next, beats ?? LocatorBeats(next.Marker)));
            SendDriving(actions);   // the whole catch-up in one broadcast
            // The playback run is reset only when the song changes, so a same-song catch-up keeps
            // its run.
            if (CurrentIndex != i) { CurrentIndex = i; ResetPlaybackRun(); }
            _currentMarker = next.Marker;
            IsPlaying = true;
            _playheadPast = true;
            _lastSyncedPosition = Midi?.PositionClocks;
            _lastFollowedClocks = Midi?.PositionClocks;   // not a seek this copy made
        }

        /// <summary>Tell the other copy where this copy's queue is, as a song index — or
        /// that it was cleared.</summary>
        private void SendQueueState()
        {
            // A queued id whose index isn't found is sent as a cleared queue.
            if (QueuedSongId is { } qid && IndexOf(qid) is int qi)
            {
                Pairing.Shared.Send(new PairAction(PairActionKind.Queue, qi));
                return;
            }
            // The index carries nothing for a cancel.
            Pairing.Shared.Send(new PairAction(PairActionKind.CancelQueue, -1));
        }

        /// <summary>Take the main's state on this copy when PAIRING STARTS (its hello): the
        /// same rule a fresh tick lands by, played once — a Setup copy mirrors the song
        /// and its queue without running (its transport is down and stays); a paired
        /// Playing copy joins the main's song wherever it stands.</summary>
        private void AdoptPaired(PairState state)
        {
            // Mode and queuing are adopted even when the main's index is out of range here.
            CurrentMode = state.Show ? Mode.Show : Mode.Check;
            Queuing = state.Queuing;   // clears this copy's queue when off
            if (state.Index is not int i || i < 0 || i >= Songs.Count) return;
            var song = Songs[i];
            // Without a MIDI clock the tempo is taken as 120. Position 32 reported 1 s ago gives
            // beat 34.
            double? beats = state.Position is double p ? p + state.StaleBy * (Midi?.Tempo ?? 120) / 60.0 : null;
            if (state.Playing)
            {
                // A listener whose Live transport runs counts as playing, even if its IsPlaying
                // flag is off.
                if (Pairing.Shared.IsListening && (IsPlaying || (Midi?.TransportRunning ?? false)))
                {
                    // a playing listener joins the main unless it already runs that very
                    // song within a beat of it
                    if (IsPlaying && CurrentIndex == i && beats is double atb
                        && Midi?.PositionBeats is double atNow && Math.Abs(atNow - atb) < 1.0)
                    {
                        ShowLog.Line("·  Pairing: already with the main in " + ShowLog.Name(i));
                        return;
                    }
                    ShowLog.Line("·  Pairing: joining " + ShowLog.Name(i) + " while playing");
                    JoinWhilePlaying(i, beats);
                    return;
                }
                if (IsPlaying && CurrentIndex == i && !Pairing.Shared.IsListening) return;   // already doing as the main does
                if (song.IsNoteRow || song.NoPlayback) return; // nothing of it to run
                ShowLog.Line("·  Pairing: joining " + ShowLog.Name(i));
                SyncMarkerIfLive();
                Go(i, sending: true);
                StartPlayback(beats);
            }
            else
            {
                // The queue is cancelled before stopping, so the stop doesn't hand over to a
                // queued song.
                if (IsPlaying)
                {
                    if (QueuedSongId is not null) CancelQueue();
                    StopPlaybackOnly();
                }
                if (CurrentIndex != i) Select(song);
            }
        }

        public bool Queuing
        {
            get => _queuing;
            set
            {
                // An unchanged value returns here without logging, sending or marking changes.
                if (!Set(ref _queuing, value, nameof(Queuing))) return;
                ShowLog.Line("·  Queuing " + (value ? "on" : "off"));
                Pairing.Shared.Send(new PairAction(PairActionKind.Queuing, value ? 1 : 0));
                // A quiet change, such as an adopted setting, doesn't mark the show unsaved.
                if (!Pairing.Shared.IsQuiet) HasUnsavedChanges = true;
                // Turning queuing off also clears the queue, quietly.
                if (!value) Pairing.Shared.Quietly(CancelQueue);
            }
        }

        public Guid? QueuedSongId
        {
            get => _queuedSongId;
            private set
            {
                // An unchanged value logs nothing and doesn't rearm the song end.
                if (!Set(ref _queuedSongId, value, nameof(QueuedSongId))) return;
                // a queued song replaces a queued section
                if (value is not null && QueuedSection is not null) QueuedSection = null;
                // another song queued while this song's let-go loop still runs: launch it
                // at that loop's end
                if (value is Guid id && id != CurrentSong?.Id
                    && _queueAfterLoop is null
                    && _releasedLoop is (Guid loopSongId, var loopLaunch) && loopSongId == CurrentSong?.Id)
                {
                    _queueAfterLoop = loopLaunch;
                    ShowLog.Line("·  Queued for the let-go loop's end");
                }
                if (value is Guid queued)
                    ShowLog.Line("·  Queued " + ShowLog.Name(IndexOf(queued)));
                else
                    ShowLog.Line("·  Queue cleared");
                // Runs on every change, including a cleared queue, so the armed end always matches
                // the queue.
                ArmEndForQueue();
            }
        }
    }
}
