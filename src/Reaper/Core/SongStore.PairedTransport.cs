using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Threading;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Core
{
    public sealed partial class SongStore : Observable
    {
        /// <summary>
        /// Waits for this DAW to stop, then reads its position and sends it back a
        /// moment later, so REAPER brings every track to that position's state.
        /// </summary>
        private void SendPositionAfterStop()
        {
            if (Pairing.Shared.IsListening || !Pairing.Shared.LinkUp) return;
            var checkLater = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250),
            };
            checkLater.Tick += (_, _) =>
            {
                checkLater.Stop();
                // State is read again after 250 ms; any of these changes in between cancels the
                // nudge.
                if (Pairing.Shared.IsListening || !Pairing.Shared.LinkUp || IsPlaying) return;
                // While a navigation is still pending, the position read here may not be final.
                if (Midi is not { TransportRunning: false } || _pendingNavigations != 0)
                {
                    return;
                }
                if (Midi.PositionSeconds is not double here)
                {
                    return;
                }
                // 0.6 s covers both seeks, which are sent 150 ms apart.
                SuppressMirroring(0.6);
                // A nudge a second ahead and back again: a lone Seek to where REAPER
                // already stands changes nothing.
                int sendsBefore = _drivingSends;
                // Example: standing at 42.0 s, this seeks to 43.0 s, then back to 42.0 s.
                ReaperController.Send([ReaperAction.Seek(here + 1.0)], ReportError);
                var back = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                back.Tick += (_, _) =>
                {
                    back.Stop();
                    // If a driving send went out during the 150 ms, the seek back is skipped so it
                    // does not undo that send.
                    if (!IsPlaying && Midi is { TransportRunning: false } && _drivingSends == sendsBefore)
                        ReaperController.Send([ReaperAction.Seek(here)], ReportError);
                };
                back.Start();
            };
            checkLater.Start();
        }

        /// <summary>
        /// After a row change while this DAW stands as the main, nudges its playhead
        /// to where it stands, so REAPER refreshes its tracks at that position.
        /// Nothing plays: only the playhead moves.
        /// </summary>
        private void SendPositionAfterRowChange()
        {
            if (IsPlaying || Pairing.Shared.IsListening || !Pairing.Shared.LinkUp) return;
            // Each call takes a new number, so only the latest row change's timers act; older ones
            // see a different count and do nothing.
            int mine = ++_rowChanges;
            // Only a position read after this change counts.
            var askedAt = DateTime.UtcNow;
            var checkLater = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
            checkLater.Tick += (_, _) =>
            {
                checkLater.Stop();
                // A position not refreshed since the change could belong to the previous row, so
                // nothing is sent.
                if (_rowChanges != mine
                    || Pairing.Shared.IsListening || !Pairing.Shared.LinkUp || IsPlaying
                    || Midi is not { TransportRunning: false } || _pendingNavigations != 0 || Midi.PositionUpdatedAt <= askedAt
                    || Midi.PositionSeconds is not double here) return;
                SuppressMirroring(0.6);
                int sendsBefore = _drivingSends;
                ReaperController.Send([ReaperAction.Seek(here + 1.0)], ReportError);
                var back = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                back.Tick += (_, _) =>
                {
                    back.Stop();
                    // A row change or a driving send during the 150 ms cancels the way back, so a
                    // newer position is not overwritten.
                    if (!IsPlaying && Midi is { TransportRunning: false }
                        && _drivingSends == sendsBefore && _rowChanges == mine)
                        ReaperController.Send([ReaperAction.Seek(here)], ReportError);
                };
                back.Start();
            };
            checkLater.Start();
        }

        /// <summary>A listener whose link was lost here presses Play after the next row
        /// changes (see <see cref="PressPlayAfterRowChange"/>).</summary>
        private void StartPressingAfterRowChanges()
        {
            if (!_linkLostHere || !Pairing.Shared.IsListening) return;
            // The lost-link flag is used once: it turns into the press-after-row-changes mode.
            _linkLostHere = false;
            _pressAfterRowChanges = true;
        }

        /// <summary>
        /// After a row change while paired, presses Play in REAPER a moment later —
        /// unless the listener has let go of the main's clock or the main is already
        /// heard playing.
        /// </summary>
        private void PressPlayAfterRowChange()
        {
            if (!_pressAfterRowChanges) return;
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200),
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // State is checked again after 200 ms. A main not yet heard (null) still gets the
                // press.
                if (!_pressAfterRowChanges || !Pairing.Shared.IsListening
                    || !PairingGate.IsGating || PairingGate.SyncReleased || _mainPlayingHeard == true) return;
                ShowLog.Line("·  Pairing: Play pressed in REAPER after the row change (after a reconnect)");
                PairingGate.WithArming(() => ReaperController.Send([ReaperAction.Play()], ReportError));
            };
            timer.Start();
        }

        /// <summary>
        /// A listener that let go of the main's clock follows it again once stopped,
        /// then arms Play after a moment.
        /// </summary>
        private void FollowClockAgainIfReleased()
        {
            if (!Pairing.Shared.IsListening || !PairingGate.IsGating || !PairingGate.SyncReleased) return;
            if (IsPlaying) return;
            ShowLog.Line("·  Pairing: the main stopped — this REAPER follows its clock again");
            PairingGate.SyncReleased = false;
            _mainPlayingHeard = false;
            _syncUntickedAlone = false;
            ReaperController.Send([ReaperAction.TimecodeSync(true)], ReportError);
            var delayed = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1_100),
            };
            delayed.Tick += (_, _) =>
            {
                delayed.Stop();
                // Play is skipped if a restart guard is active or the transport already runs.
                if (!Pairing.Shared.IsListening || !PairingGate.IsGating || System.DateTime.UtcNow < _restartGuardUntil || Midi?.TransportRunning == true)
                    return;
                PairingGate.WithArming(() => ReaperController.Send([ReaperAction.Play()], ReportError));
            };
            delayed.Start();
        }

        private void RearmWhileQuiet(int delayMs, bool again = true)
        {
            if (!Pairing.Shared.IsListening || !PairingGate.IsGating) return;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (!Pairing.Shared.IsListening || !PairingGate.IsGating) return;
                if (Pairing.Shared.IsQuiet)
                {
                    PairingGate.WithArming(() => NotifyPairingChanged(again));
                    return;
                }
                // Retries every 600 ms with no cap, for as long as this DAW listens and gates.
                RearmWhileQuiet(600, again);
            };
            timer.Start();
        }

        /// <summary>
        /// A quiet, gated listener arms its REAPER: Play is pressed so REAPER waits on the main's
        /// clock and starts with it. Arming again first switches Timecode Sync back on, in case
        /// REAPER let go of it meanwhile.
        /// </summary>
        private void NotifyPairingChanged(bool again)
        {
            // Nothing to arm once released, while the main is heard playing, while REAPER already
            // runs, or while a restart guard holds Play back.
            if (PairingGate.SyncReleased || _mainPlayingHeard == true || IsPlaying
                || Midi?.TransportRunning == true || DateTime.UtcNow < _restartGuardUntil) return;
            var keys = new List<ReaperAction>();
            if (again) keys.Add(ReaperAction.TimecodeSync(true));
            keys.Add(ReaperAction.Play());
            ShowLog.Line("·  Pairing: quiet — this REAPER is armed on the main's clock");
            ReaperController.Send(keys, ReportError);
        }

        /// <summary>
        /// After the main restarted with another song: (1) stop,
        /// (2) pick the new song and cue it, (3) Play once the new song has settled.
        /// </summary>
        private void RestartWithMain(int i)
        {
            // Older guards are cleared first; only a guard set after this point can hold back the
            // Play below.
            _restartGuardUntil = DateTime.MinValue;
            _restartGuardStoppedAt = null;
            if (!Pairing.Shared.IsListening || i < 0 || i >= Songs.Count || Songs[i].IsNoteRow) return;
            // The main picked the song, so a local queued launch is dropped.
            if (QueuedSongId is not null) QueuedSongId = null;
            ShowLog.Line($"·  Pairing: the main stopped and started {ShowLog.Name(i)} — this REAPER stopped, cued and armed with it");
            PairingGate.WithMainStop(() => ReaperController.Send([ReaperAction.Stop()], ReportError));
            if (PairingGate.SyncReleased)
            {
                PairingGate.SyncReleased = false;
                ShowLog.Line("·  Pairing: this REAPER follows the main's clock again");
                ReaperController.Send([ReaperAction.TimecodeSync(true)], ReportError);
            }
            // Local state is set to match the Stop sent above before the new row is cued.
            IsPlaying = false;
            CurrentIndex = i;
            StartPlayback();
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250),
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (!Pairing.Shared.IsListening || DateTime.UtcNow < _restartGuardUntil) return;
                PairingGate.WithArming(() => ReaperController.Send([ReaperAction.Play()], ReportError));
            };
            timer.Start();
        }

        /// <summary>
        /// Brings a listener whose playhead reads far off the main's back: the clock
        /// is let go, then the transport is stopped and started again just after the
        /// main's position.
        /// </summary>
        private void ResyncListener(double here, double target)
        {
            // The clock is released first so timecode sync does not pull the playhead back to
            // where it drifted.
            if (!PairingGate.SyncReleased)
            {
                ShowLog.Line("·  Pairing: this REAPER lets go of the main's clock to catch up by itself");
                PairingGate.SyncReleased = true;
                ReaperController.Send([ReaperAction.TimecodeSync(false)], ReportError);
            }
            // Playback re-starts just after the main's playhead.
            _resyncHoldUntil = DateTime.UtcNow.AddSeconds(4);
            // Example: the main at 61.2 s gives a seek to 61.5 s.
            double to = target + 0.3;
            ShowLog.Line($"·  Pairing: {(here - target).ToString("+0.0;-0.0", CultureInfo.InvariantCulture)} s off the main — stopped and started again at {to.ToString("0.0", CultureInfo.InvariantCulture)} s");
            SuppressMirroring(0.4);
            // When the new position lies outside the open loop, the loop is let go
            // here too and the next loop is armed.
            _lastPositionalFrames = null;
            var keys = new List<ReaperAction> { ReaperAction.Stop(), ReaperAction.Seek(to) };
            if (CurrentLoop is { } pendingLoop)
            {
                // A 0.5 s margin on each side. For a loop of 30–40 s, a seek to 40.4 s keeps it,
                // and 40.6 s releases it.
                if (to > pendingLoop.EndSeconds + 0.5 || to < pendingLoop.StartSeconds - 0.5)
                {
                    ShowLog.Line("·  Pairing: the main is out of the loop — let go here too");
                    keys.AddRange(ReleaseKeys());
                    if (CurrentSong is { IsNoteRow: false } resyncSong)
                        keys.AddRange(ArmLoopKeys(resyncSong, to, resyncSong.Id == pendingLoop.SongId ? pendingLoop.Index + 1 : 0));
                }
            }
            PairingGate.WithMainStop(() => ReaperController.Send(keys, ReportError));
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250),
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // Play is sent only once the main has actually been heard playing; an unknown or
                // stopped main leaves this REAPER stopped.
                if (!Pairing.Shared.IsListening || _mainPlayingHeard != true
                    || DateTime.UtcNow < _restartGuardUntil) return;
                PairingGate.WithArming(() => ReaperController.Send([ReaperAction.Play()], ReportError));
            };
            timer.Start();
        }

        /// <summary>
        /// Checks a listener four times a second for running on its own while the main
        /// stands (see <see cref="CheckRunaway"/>), for as long as it listens.
        /// </summary>
        private void WatchForRunaway()
        {
            // Only one watcher exists; it clears itself once this DAW no longer listens, so a
            // later call can start it again.
            if (_runawayTimer is not null) return;
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250),
            };
            timer.Tick += (_, _) =>
            {
                if (!Pairing.Shared.IsListening)
                {
                    timer.Stop();
                    _runawayTimer = null;
                    return;
                }
                CheckRunaway();
            };
            _runawayTimer = timer;
            timer.Start();
        }

        /// <summary>
        /// Whether this listener keeps moving while the main is stopped — answered
        /// with a safety stop once positions at least 0.45 s apart (within the last
        /// 0.6 s) show movement at 0.5–1.5× real time.
        /// </summary>
        private void CheckRunaway()
        {
            bool gating = PairingGate.IsGating;
            // Runaway only counts while gating, the main was last heard stopped (false, not merely
            // unknown), its last Play word is over 1 s old, no restart guard or navigation is
            // pending, and this transport runs with a known position. The value is this DAW's own
            // position; NaN means the check is off.
            double ownPosition = gating && _mainPlayingHeard == false
                && (DateTime.UtcNow - _mainPlayWordAt).TotalSeconds > 1.0
                && DateTime.UtcNow >= _restartGuardUntil
                && _pendingNavigations == 0
                && Midi is { TransportRunning: true, PositionSeconds: double b } ? b : double.NaN;
            if (double.IsNaN(ownPosition))
            {
                // The check's conditions are void at the moment (the main started,
                // the transport stopped, or no position is tracked): past samples
                // are no longer comparable.
                _runawaySamples.Clear();
                return;
            }
            var now = DateTime.UtcNow;
            _runawaySamples.Add((now, ownPosition));
            // Only the last 0.6 s is kept, so a sample taken before a pause cannot stretch the
            // span.
            _runawaySamples.RemoveAll(s => (now - s.Item1).TotalSeconds > 600 / 1000.0);
            var (first, firstPosition) = _runawaySamples[0];
            double span = (now - first).TotalSeconds;
            // At 250 ms ticks this needs about three samples before any verdict.
            if (span < 450 / 1000.0) return; // Too short a span
            double delta = ownPosition - firstPosition;
            // Movement must match real time within 0.5–1.5×. For example, over a 0.5 s span the
            // position must have moved forward between 0.25 s and 0.75 s; a jump from a seek or a
            // frozen playhead does not count.
            if (delta < 0.5 * span || delta > 1.5 * span) return; // Not a uniform movement
            // Samples are cleared so a following stop needs fresh evidence.
            _runawaySamples.Clear();
            ShowLog.Line("·  Pairing: this REAPER runs while the main is stopped — stopped at once");
            SuppressMirroring(0.4);
            PairingGate.WithMainStop(() => SendDriving([ReaperAction.Stop()]));
            IsPlaying = false;
            RearmWhileQuiet(1_200);
        }

        /// <summary>
        /// Brings this listener in line with the main's latest state whenever the row or the
        /// transport state changes.
        /// </summary>
        private void ReconcilePaired(bool mainPlaying, int? mainIndex, double? mainPosition, double staleBy)
        {
            // The watcher is started on every call while listening, since it stops itself once
            // listening ends.
            if (Pairing.Shared.IsListening) WatchForRunaway();
            if (!Pairing.Shared.IsListening)
            {
                _safetyStrikes = 0;
                return;
            }
            // A stop or a new row ends a stuck-resync episode: the next row gets its own two tries.
            if (!mainPlaying || mainIndex != _lastMainIndex)
            {
                _resyncTries = 0;
                _resyncGaveUp = false;
            }
            _lastMainIndex = mainIndex;
            _mainPlayingHeard = mainPlaying;
            bool transport = Midi?.TransportRunning ?? IsPlaying;
            // The restart window gives the main's buried stop time to be applied; once it is
            // past, the local miss detector becomes eligible for a genuinely new Play send.
            if (mainPlaying && DateTime.UtcNow < _restartGuardUntil && DateTime.UtcNow >= _restartGuardUntil.AddSeconds(-0.5))
                _restartGuardUntil = DateTime.MinValue;
            if (_restartGuardStoppedAt is { } guardStoppedAt)
            {
                var guardStoppedFor = DateTime.UtcNow - guardStoppedAt;
                // The stop time is kept for at most 0.5 s. After that it either triggers the
                // restart below or is dropped.
                if (guardStoppedFor.TotalSeconds >= 0.50) _restartGuardStoppedAt = null;
                if (mainPlaying && !transport && guardStoppedFor.TotalSeconds >= 0.50)
                {
                    _restartGuardUntil = DateTime.MinValue;
                    ShowLog.Line("·  Pairing: the main is playing again — this REAPER started again with it");
                    if (mainPosition is double restartAt)
                        ReaperController.Send([ReaperAction.Seek(restartAt + staleBy + 0.3)], ReportError);
                    var armed = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                    armed.Tick += (_, _) =>
                    {
                        armed.Stop();
                        if (!Pairing.Shared.IsListening || _mainPlayingHeard != true || DateTime.UtcNow < _restartGuardUntil) return;
                        PairingGate.WithArming(() => ReaperController.Send([ReaperAction.Play()], ReportError));
                    };
                    armed.Start();
                }
            }
            if (mainPlaying)
            {
                _safetyStrikes = 0;
                // Only start following a running transport whose playhead is actually
                // advancing.
                if (!IsPlaying && transport && (Midi?.IsAdvancing ?? true)) IsPlaying = true;
                if (mainIndex is int i && i >= 0 && i < Songs.Count && CurrentIndex != i && !IsPlaying)
                    Select(Songs[i]);
                if (IsPlaying && transport && _pendingNavigations == 0
                    && DateTime.UtcNow >= _resyncHoldUntil && mainPosition is double mp)
                {
                    var mine = Midi;
                    if (mine is not null && (DateTime.UtcNow - mine.PositionUpdatedAt).TotalSeconds < 1.5
                        && mine.PositionSeconds is double lp)
                    {
                        double target = mp + staleBy;
                        if (Math.Abs(lp - target) > 2.0)
                        {
                            // Far off while both tick: bring the playhead back.
                            if ((DateTime.UtcNow - _offStrikeAt).TotalSeconds >= 0.8)
                            {
                                _offStrikes += 1;
                                _offStrikeAt = DateTime.UtcNow;
                            }

                            if (_offStrikes < 2) return;
                            _offStrikes = 0;
                            // Stuck too: after 2 tries, leave it be.
                            if (_resyncTries < 2)
                            {
                                _resyncTries += 1;
                                // The row is switched before the resync because ResyncListener
                                // builds its loop keys from CurrentSong.
                                if (mainIndex is int ri && ri >= 0 && ri < Songs.Count && CurrentIndex != ri)
                                {
                                    CurrentIndex = ri;
                                    ResetPlaybackRun();
                                }
                                ResyncListener(lp, target);
                            }
                            else if (!_resyncGaveUp)
                            {
                                _resyncGaveUp = true;
                                ShowLog.Line($"·  Pairing: {(lp - target).ToString("+0.0;-0.0", CultureInfo.InvariantCulture)} s off the main — left as it is after 2 tries");
                            }
                        }
                        else _offStrikes = 0;
                    }
                    else _offStrikes = 0;
                }
                else _offStrikes = 0;
            }
            else
            {
                if (IsPlaying)
                {
                    if (!transport || Midi?.IsAdvancing == false)
                    {
                        // The main stopped and this transport stands too: show the stop.
                        IsPlaying = false;
                    }
                }
                // A row is followed only while both sides stand, never under a running transport.
                if (!IsPlaying && !transport && mainIndex is int mainRow
                    && mainRow >= 0 && mainRow < Songs.Count && CurrentIndex != mainRow)
                    Select(Songs[mainRow]);
                // Safety net: a Stop that never reached this client while the main's
                // transport is stopped.
                if (transport && _pendingNavigations == 0 && ReaperLink.Shared.IsLinked(3))
                {
                    var now = DateTime.UtcNow;
                    // Observations are at least 0.8 s apart. The first one after a reset only
                    // records a baseline position (strikes go to 0), so a safety stop comes at the
                    // third observation, roughly 1.6 s after the running transport was first seen.
                    if ((now - _safetyStrikeAt).TotalSeconds >= 0.8)
                    {
                        if (Midi?.PositionSeconds is double position)
                        {
                            if (_safetyStrikePosition is double lastPosition
                                && position - lastPosition is var advance
                                && advance >= 0.5 * (now - _safetyStrikeAt).TotalSeconds
                                && advance <= 1.5 * (now - _safetyStrikeAt).TotalSeconds)
                                _safetyStrikes += 1;
                            else _safetyStrikes = 0;
                        }
                        else _safetyStrikes = (Midi?.OscSilent ?? false) ? _safetyStrikes + 1 : 0;
                        _safetyStrikeAt = now;
                        _safetyStrikePosition = Midi?.PositionSeconds;
                    }
                    // The first strike does not prove a stop: a Stop's own notification may
                    // arrive just behind the clock receipt that started this tick. Wait for
                    // a second observation before treating the running transport as a
                    // lost-stop condition.
                    if (_safetyStrikes >= 2)
                    {
                        ShowLog.Line("·  Pairing: safety stop — the main is stopped and this DAW was playing");
                        _safetyStrikes = 0;
                        SuppressMirroring(0.4);
                        PairingGate.WithMainStop(() => SendDriving([ReaperAction.Stop()]));
                        IsPlaying = false;
                        RearmWhileQuiet(1_200);
                    }
                }
                else
                {
                    _safetyStrikes = 0;
                    _safetyStrikePosition = null;
                }
            }
        }

        /// <summary>Tells the pairing what this DAW has queued.</summary>
        private void SendQueueState()
        {
            // A queued id that is no longer in the list is reported as no queue.
            if (QueuedSongId is Guid id && IndexOf(id) is int i) Pairing.Shared.Send(new PairAction(PairActionKind.Queue, i));
            else Pairing.Shared.Send(new PairAction(PairActionKind.CancelQueue, -1));
        }

        /// <summary>
        /// Takes over the main's pairing state: mode, queuing and row — joining its
        /// playback, or stopping and cueing with it.
        /// </summary>
        private void AdoptPaired(PairState state)
        {
            CurrentMode = state.Show ? Mode.Show : Mode.Check;
            Queuing = state.Queuing;

            // Mode and queuing are taken over even when the row index is out of range.
            if (state.Index is not int i || i < 0 || i >= Songs.Count) return;
            var paired = Songs[i];
            // Example: position 12.0 s reported 0.3 s stale answers at 12.3 s. It stays null when
            // the main is stopped or gives no position.
            double? answersAt = state.Playing && state.Position is double at ? at + state.StaleBy : null;

            if (state.Playing)
            {
                // A running listener is never restarted here; it waits for the main's next Stop or
                // Play.
                if (Pairing.Shared.IsListening && (IsPlaying || Midi?.TransportRunning == true))
                {
                    ShowLog.Line("·  Pairing: this REAPER is running — left as it is until the main’s next Stop or Play");
                    return;
                }
                // Already playing this row: nothing more to start.
                if (IsPlaying && CurrentIndex == i && !Pairing.Shared.IsListening) return;
                // Note rows and rows without playback are never started.
                if (paired.IsNoteRow || paired.NoPlayback) return;
                ShowLog.Line($"·  Pairing: joining {ShowLog.Name(i)}");
                SyncMarkerIfLive();
                Go(i, true);
                StartPlayback(answersAt);
            }
            else
            {
                if (IsPlaying)
                {
                    // A queued launch does not outlive the main's stop.
                    if (QueuedSongId is not null) CancelQueue();
                    StopPlaybackOnly();
                }
                if (CurrentIndex != i) Select(paired);
                if (Pairing.Shared.IsListening)
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FollowClockAgainIfReleased();
                        RearmWhileQuiet(600);
                    }));
            }
        }

        /// <summary>On pairing as the main: cues this REAPER to the start of its own
        /// row — but never while it's running.</summary>
        private void CueAtPairing()
        {
            if (Pairing.Shared.IsListening || IsPlaying || Midi?.TransportRunning == true
                || CurrentSong is not { IsNoteRow: false } song) return;
            ShowLog.Line($"·  Pairing: paired as the main — this REAPER cued to the start of {ShowLog.Name(CurrentIndex)}");
            SuppressMirroring(0.4);
            ReaperController.Send(NavigationKeys(song), ReportError);
        }

        /// <summary>
        /// Queue launching on or off; the change is told to the pairing, and turning it
        /// off cancels the queue.
        /// </summary>
        public bool Queuing
        {
            get => _queuing;
            set
            {
                // An unchanged value sends nothing.
                if (!Set(ref _queuing, value)) return;
                ShowLog.Line($"·  Queuing {(value ? "on" : "off")}");
                Pairing.Shared.Send(new PairAction(PairActionKind.Queuing, value ? 1 : 0));
                // Changes made while the pairing is quiet do not mark the show as unsaved.
                if (!Pairing.Shared.IsQuiet) HasUnsavedChanges = true;
                if (!value) Pairing.Shared.Quietly(CancelQueue);
            }
        }

        /// <summary>
        /// The song whose launch is queued, or null.
        /// </summary>
        public Guid? QueuedSongId
        {
            get => _queuedSongId;
            private set
            {
                if (!Set(ref _queuedSongId, value)) return;
                if (value is not null && QueuedSection is not null) QueuedSection = null;   // Section and song queue never stack
                if (value is Guid queuedLoopSong)
                {
                    // Queued away from a let-go loop of the current song: the launch
                    // waits for that loop's end.
                    if (CurrentSong?.Id != queuedLoopSong && _queueAfterLoop is null
                        && _releasedLoop is { } released && released.Item1 == CurrentSong?.Id)
                    {
                        _queueAfterLoop = released.Item2;
                        ShowLog.Line("·  Queued for the let-go loop's end");
                    }
                }
                ShowLog.Line(value is Guid id ? $"·  Queued {ShowLog.Name(IndexOf(id))}" : "·  Queue cleared");
                ArmEndForQueue();
            }
        }

        public bool IsQueued(Song song) => _queuedSongId == song.Id;
    }
}
