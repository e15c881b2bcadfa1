/*
 * The transport half of SongStore turns Play, Stop, Select and toggle presses into REAPER action
 * lists, and adopts REAPER's own starts and stops as the Midi sync object reports them. Most
 * presses go first to Pairing.Shared.Send and are abandoned when that returns false. External
 * stops and starts are put off by timers while the app's own navigation is pending or following is
 * suppressed (_pendingNavigations, _followSuppressedUntil). Send failures flow through
 * ReportError, which sets CommError, and FinishSend clears it after a successful non-empty send. A
 * show clock can schedule a planned start that later plays the first playable song.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Licensing;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Core;

public sealed partial class SongStore : Observable
{
    /// <summary>
    /// After retirement, non-null errors are dropped, but null still clears. A non-null message is
    /// logged only when it differs from the one already stored.
    /// </summary>
    public string? LastError
    {
        get => _lastError;
        set
        {
            if (_retired && value != null) return;
            if (value != null && value != _lastError) ShowLog.Line("!  " + value);
            Set(ref _lastError, value);
        }
    }
    public bool CommError
    {
        get => _commError;
        private set => Set(ref _commError, value);
    }

    /// <summary>
    /// True for three seconds after either Play overload is called. For example, a press 2.5
    /// seconds ago counts and one 3 seconds ago does not.
    /// </summary>
    private bool PlayPressedRecently =>
        (DateTime.UtcNow - _lastPlayPressAt).TotalSeconds < 3;

    /// <summary>
    /// Sorts the message by an ordinal search for "running" into REAPER-not-running versus
    /// not-linked, and keeps a warned flag per kind. The first report of a kind, or any report
    /// within three seconds of a Play press, may set LastError, but only when no error is already
    /// shown.
    /// </summary>
    public void ReportError(string message)
    {
        if (_retired) return;
        CommError = true;
        bool isReaperDown = message.Contains("running", System.StringComparison.Ordinal);
        bool alreadyTold = isReaperDown ? _didWarnLiveNotRunning : _didWarnNotLinked;
        if (isReaperDown) _didWarnLiveNotRunning = true; else _didWarnNotLinked = true;
        if (!alreadyTold || PlayPressedRecently)
        {
            // A play/stop press always gets its own one-line explanation;
            // a refresh attempt never overwrites an explanation already on display.
            if (LastError == null) LastError = message;
        }
        if (isReaperDown && IsPlaying && PlayPressedRecently)
        {
            // The app was playing, but only logically - the user pressed Play a moment
            // ago against a REAPER that isn't running.  Say so out loud, and stop
            // claiming playback that isn't happening.
            ShowLog.Line("·  Not playing " + ShowLog.Name(CurrentIndex) + " — REAPER isn't running");
            IsPlaying = false;
        }
    }

    /// <summary>
    /// A ticket for an empty key list has HadWork false, so finishing it can never clear CommError.
    /// </summary>
    private static SendTicket BeginSend(IReadOnlyList<ReaperAction> keys) => new() { HadWork = keys.Count > 0 };

    /// <summary>
    /// Wraps ReportError so that the ticket also remembers that this particular send failed.
    /// </summary>
    private Action<string> ErrorReporter(SendTicket ticket) => message =>
    {
        ticket.Failed = true;
        ReportError(message);
    };

    /// <summary>
    /// CommError is cleared only when a send with actual keys finished and its own reporter never
    /// fired.
    /// </summary>
    private void FinishSend(SendTicket ticket)
    {
        if (!ticket.HadWork || ticket.Failed || !CommError) return;
        CommError = false;
    }
    
    /// <summary>
    /// All callbacks are attached before value.Start() is called, and the plugin watch and follow
    /// timer start after it. Setting null only clears the field and leaves the callbacks on the
    /// previous object.
    /// </summary>
    public ReaperSync? Midi
    {
        get => _midi;
        set
        {
            _midi = value;
            if (value == null) return;

            value.OnTransportStopped = () =>
            {   
                HandleExternalStop();
                UntickSyncWhenAlone();
                SendPositionAfterStop();
            };
            // When the link comes up, CommError clears at once and the alone check runs again
            // after a one-shot one-second timer.
            value.OnLinkUp = () =>
            {
                _syncUntickedAlone = false;
                if (CommError) CommError = false;

                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                timer.Tick += (_, _) =>   
                {
                    timer.Stop();
                    UntickSyncWhenAlone();
                };
                timer.Start();
                RearmWhenReaperIsBack();
            };

            // A start that the restart guard stops is not adopted as playback.
            value.OnTransportStarted = () =>
            {
                if (!StopRestartAfterMainStop()) HandleExternalStart();
            };          
            value.OnCatalogueChanged = CatalogueChanged;

            value.Start();
            StartPluginWatch();
            StartFollowing();
        }
    }
    
    /// <summary>
    /// Ignored while a planned start is pending. While playing, a press only queues the song, and
    /// only when queuing is active. Local state changes only after the pairing send succeeds.
    /// </summary>
    public void Select(Song song)
    {
        if (PlannedStart != null) return;
        if (IsPlaying) { if (QueuingActive) QueueSong(song); return; }
        if (IndexOf(song.Id) is not int index) return;
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.Select, index))) return;
        if (song.IsNoteRow)
        {
            // A note row isn't playable, so don't move REAPER for one either.
            if (CurrentMode == Mode.Check) CurrentIndex = index;
            return;
        }
        // Mirroring is suppressed before the marker sync and the navigation send move REAPER.
        SuppressMirroring(0.4);
        SyncMarkerIfLive();
        Go(index, sending: true);
        SendPositionAfterRowChange();
    }

    // A Play with no selection means continue with the next song.
    public void Play()
    {
        // Recorded before any early return, so even a refused Play makes ReportError show its
        // message and may stop claimed playback.
        _lastPlayPressAt = DateTime.UtcNow;
        if (PlannedStart != null) return;   // the show clock has it
        if (PluginCountIn) return;
        if (!LicenseManager.Instance.TryBeginOperation()) return;

        int? listenerCueBars = null;
        // Check mode on a paired main that is stopped, with a playable song cued at a marker and a
        // count-in set: the bar count goes to the listener before the Play action, and is kept to
        // cue this machine with the same bars.
        if (CurrentMode == Mode.Check
            && Pairing.Shared.IsPaired && !Pairing.Shared.IsListening && !IsPlaying
            && CurrentSong is var maybeSong
            && maybeSong.HasValue
            && maybeSong.Value is var song
            && !song.IsNoteRow && !song.NoPlayback
            && CountInBars is { } bars
            && CuedMarker(song) is not null)
        {
            listenerCueBars = bars;
            Pairing.Shared.Send(new PairAction(PairActionKind.CountIn, bars));
        }

        if (!Pairing.Shared.Send(new PairAction(PairActionKind.Play))) return;
        // The Play action has already been mirrored by this point even when there are no songs or
        // playback is already running.
        if (Songs.Count == 0 || IsPlaying) return;

        // With no selection or a note row selected, the next navigable row is used, or the first
        // one. For example, a note row at index 3 moves to NextNavIndex(3).
        if (CurrentIndex == null || CurrentSong?.IsNoteRow == true)
        {
            var next = (CurrentIndex is int from ? NextNavIndex(from) : null) ?? FirstNavIndex();
            if (next == null) return;
            Go(next.Value, sending: true);
        }

        if (CurrentSong?.NoPlayback == true)
        {
            AdvancePastNoPlaybackSong();
            return;
        }

        // Unpaired Check mode tries the plugin count-in first and then the app's own count-in
        // action. If neither applies, a plain start follows.
        if (CurrentMode == Mode.Check && !Pairing.Shared.IsPaired && StartWithPluginCountIn()) return;

        if (CurrentMode == Mode.Check && !Pairing.Shared.IsPaired
            && CountInStart(null) is { } countIn)
        {
            StartPlayback(countIn: countIn);
            return;
        }

        if (Pairing.Shared.IsPaired)
        {
            // A listener takes the main's count-in, and a main reuses the bars it sent. With bars
            // 2, both sides call CountInStart(2).
            int? cueBars = Pairing.Shared.IsListening ? TakeMainCountIn() : listenerCueBars;
            if (cueBars is { } heardBars && CountInStart(heardBars) is { } cue)
            {
                StartPlayback(countIn: cue);
                return;
            }
        }
        
        StartPlayback();
    }

    /// <summary>
    /// Show mode skips to the next playable row and other modes to the next navigable row. When
    /// none is left, the show is marked finished. Autoplay is honoured only in Show mode.
    /// </summary>
    private void AdvancePastNoPlaybackSong()
    {
        SuppressMirroring(0.4);
        SyncMarkerIfLive();
        if (CurrentIndex is not int index) return;
        var next = CurrentMode == Mode.Show
            ? NextPlayableIndex(index)
            : NextNavIndex(index);
        if (next == null)
        {
            ShowTimer.ShowFinished();
            return;
        }
        Go(next.Value, sending: true);
        if (CurrentMode == Mode.Show && Songs[next.Value].Autoplay)
        {
            StartPlayback();
        }
    }

    // The press mirrors to the other machine, which needs to learn about the song.
    public void Play(Song song)
    {
        // The timestamp and the planned-start guard match the parameterless Play. This overload
        // skips the count-in and note-row navigation logic.
        _lastPlayPressAt = DateTime.UtcNow;
        if (PlannedStart != null) return;   // the show clock has it
        if (!LicenseManager.Instance.TryBeginOperation()) return;
        if (song.IsNoteRow) return;
        if (IndexOf(song.Id) is not int index) return;
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.PlaySong, index))) return;
        SyncMarkerIfLive();
        // When stopped, Go does not send, because StartPlayback sends its own navigation keys. A
        // no-playback song has no StartPlayback, so Go must send.
        Go(index, sending: IsPlaying || song.NoPlayback);
        if (song.NoPlayback) return;
        StartPlayback();
    }

    /// <summary>
    /// Builds one list in order: loop and stop-at-end release, then navigation to the cued marker
    /// or the song, an optional seek, an optional count-in, then Play or Record, then loop and
    /// song-end arming. The list is handed to SendDriving, and IsPlaying is set without waiting for
    /// REAPER.
    /// </summary>
    private void StartPlayback(double? seekTo = null, ReaperAction? countIn = null)
    {
        _lastPlayAt = DateTime.UtcNow;
        ShowLog.Line("·  Play " + ShowLog.Name(CurrentIndex)
            + (CurrentSong is { } startSong ? $" {(startSong.Kind == SongKind.Region ? "region" : "marker")} {startSong.Marker}" : string.Empty)
            + (seekTo is { } at ? FormattableString.Invariant($" at {at:F2}") : string.Empty));
        SuppressMirroring(0.4);
        var song = CurrentSong is { IsNoteRow: false } s ? s : (Song?)null;
        int? cuedMarker = song is { } cued ? CuedMarker(cued) : null;

        // Set only for a plain start from a cued marker whose time is known, as (song id, marker,
        // seconds). Any seek or count-in leaves it null.
        _startingIn = (seekTo == null && countIn == null && song is { } timed
                       && cuedMarker is int startMarker
                       && MarkerSeconds(startMarker) is { } start)
            ? (timed.Id, startMarker, start) : null;

        var keys = ClearLiveLoopKeys();
        if (cuedMarker is int marker)
        {
            keys.Add(ReaperAction.GoToMarker(marker));
        }
        else if (song is { } full)
            keys.AddRange(NavigationKeys(full));

        if (seekTo is { } seconds) keys.Add(ReaperAction.Seek(seconds));
        if (countIn is { } cue) keys.Add(cue);   // metronome beats before the music starts

        keys.Add(RecordArmed ? ReaperAction.Record() : ReaperAction.Play());

        // Loop arming measures from the cued marker's time. It falls back to the song start when
        // there is no cue or the marker time is unknown.
        if (song is { } armed)
            keys.AddRange(ArmLoopKeys(
                armed, (cuedMarker is int rise ? MarkerSeconds(rise) : null) ?? SongStartSeconds(armed)));

        if (song is { } ended)
            keys.AddRange(ArmSongEndKeys(ended));

        SendDriving(keys);

        IsPlaying = true;
        _playheadPast = true;
    }

    /// <summary>
    /// Starts from ReleaseKeys and guarantees a LoopOff at the end and a StopAtEndOff at the front,
    /// unless ReleaseKeys already holds one of that kind.
    /// </summary>
    private List<ReaperAction> ClearLiveLoopKeys()
    {
        var keys = ReleaseKeys();
        if (!keys.Any(key => key.Kind == ReaperActionKind.LoopOff))
            keys.Add(ReaperAction.LoopOff());

        if (!keys.Any(key => key.Kind == ReaperActionKind.StopAtEndOff))
            keys.Insert(0, ReaperAction.StopAtEndOff());
        return keys;
    }

    /// <summary>
    /// The order decides precedence: releasing an engaged loop first, then launching a queued
    /// section or song while playing, then cancelling a plugin count-in, and only then a plain Stop
    /// or Play.
    /// </summary>
    public void TogglePlayStop()
    {
        if (!LicenseManager.Instance.TryBeginOperation()) return;
        if (IsLoopEngaged)
        {
            if (!Pairing.Shared.Send(new PairAction(PairActionKind.ReleaseLoop))) return;
            ArmQueueForLoopEnd();
            NoteLoopLetGo();
            ReleaseLoop();
            UpdateQueueAfterLoop(fromPress: true);
            return;
        }
        if (IsPlaying && LaunchQueuedSection()) return;
        if (IsPlaying && LaunchQueued()) return;
        if (PluginCountIn) { CancelPluginCountIn(); return; }
        if (IsPlaying) Stop();
        else Play();
    }

    public void Stop(bool atSongEnd = false)
    {
        // The Stop is mirrored before anything else, and a plugin count-in is cancelled without
        // logging a Stop.
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.Stop))) return;
        if (PluginCountIn) { CancelPluginCountIn(); return; }
        ShowLog.Line("·  Stop " + ShowLog.Name(CurrentIndex));
        // List mode stops and carries straight on to the next song; any other
        // mode stops in place, or, at the song's own end, back to its start.
        // Queueing overrides both.
        SuppressMirroring(0.5);

        // A queued song wins. _queuedStartsAtSongEnd holds atSongEnd only for the StopForQueue
        // call and is reset straight after it.
        if (QueuedSongId is { } queuedId && IndexOf(queuedId) is { } queuedIndex)
        {
            SyncMarkerIfLive();
            _queuedStartsAtSongEnd = atSongEnd;
            StopForQueue();
            _queuedStartsAtSongEnd = false;
            return;
        }

        // The show is marked finished on the last playable song before the mode decides where to
        // stop.
        if (IsLastPlayable(CurrentIndex))
        {
            ShowTimer.ShowFinished();
        }
        SyncMarkerIfLive();
        if (CurrentMode == Mode.Check)
        {
            if (atSongEnd)
            {
                StopAndRecue();
                return;
            }
            StopInPlace();
            return;
        
        }

        // With a planned start pending, the selection returns to the first playable row. Only when
        // there is none does it stop and recue.
        if (PlannedStart != null)
        {
            if (FirstPlayableIndex() is int first)
            {
                Go(first, sending: true);
                return;
            }
            StopAndRecue();
            return;
        }

        // While REAPER's transport still runs and this is not the song's end, LaunchedNextSong may
        // handle the change itself. Otherwise any pending launch is dropped. The next song then
        // starts only if it is marked Autoplay.
        if (CurrentIndex is int index
            && NextPlayableIndex(index) is int next)
        {
            if (Midi?.TransportRunning == true && !atSongEnd)
            {
                if (LaunchedNextSong(next)) return;
            }
            else _pendingLaunch = null;

            Go(next, sending: true);
            if (Songs[next].Autoplay)
            {
                StartPlayback();
            }
        }
        else StopAndRecue();
    }

    /// <summary>
    /// Waits until the suppression window ends plus 50 ms, never less than atLeastMs. If
    /// suppression ends in 200 ms the wait is 250 ms, and if it has already passed the wait is 50
    /// ms. The stop is replayed only if the app still claims playback while REAPER has stopped.
    /// </summary>
    private void LookAgainAfterPause(int atLeastMs = 50)
    {
        var wait = _followSuppressedUntil - DateTime.UtcNow
                   + TimeSpan.FromMilliseconds(50);
        if (wait < TimeSpan.FromMilliseconds(atLeastMs)) wait = TimeSpan.FromMilliseconds(atLeastMs);
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            { Interval = wait };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (IsPlaying && Midi is { TransportRunning: false })
                HandleExternalStop();
        };
        timer.Start();
    }

    // A listener's REAPER can start again right after the main's Stop.  For a
    // second after that Stop, such a start is stopped at once.
    private void ArmRestartGuard()
        => _restartGuardUntil = DateTime.UtcNow.AddSeconds(1);

    /// <summary>
    /// Acts only on a listener inside the guard window. It records when it stopped, then sends Stop
    /// inside PairingGate.WithMainStop. Returning true makes OnTransportStarted skip
    /// HandleExternalStart.
    /// </summary>
    private bool StopRestartAfterMainStop()
    {
        if (!Pairing.Shared.IsListening || DateTime.UtcNow >= _restartGuardUntil) return false;
        ShowLog.Line("·  Pairing: REAPER started again after the main's Stop — stopped at once");
        _restartGuardStoppedAt = DateTime.UtcNow;
        SuppressMirroring(0.4);
        PairingGate.WithMainStop(() => SendDriving(new SingleItemList<ReaperAction>(ReaperAction.Stop())));
        return true;
    }

    /// <summary>
    /// REAPER's transport stopped without the app asking. Stopped at the armed song end, it is
    /// the song's own end; anywhere else it is the operator's Stop. Either way REAPER is already
    /// stopped, so no Stop is sent back to it.
    /// </summary>
    private void HandleExternalStop()
    {
        if (Scanning || !IsPlaying) return;
        // A listener's REAPER stops with its main; the main's Stop arrives over the pairing.
        if (Pairing.Shared.IsListening) return;
        // The app's own send may be what stopped it: look again once that has settled.
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil)
        {
            LookAgainAfterPause();
            return;
        }
        // Stop and StopAtSongEnd see this flag as true only during this call. The finally block
        // resets it even if they throw.
        _dawStoppedItself = true;
        try
        {
            if (_stopAtEndArmed && StoppedAtArmedEnd()) StopAtSongEnd();
            else Stop();
        }
        finally { _dawStoppedItself = false; }
    }

    // REAPER started playing.
    private void HandleExternalStart()
    {
        if (Scanning || IsPlaying) return;
        // While a navigation is in flight, look again once it has settled.
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil)
        {
            // The wait is the remaining suppression plus 100 ms, with a floor of 250 ms. With 400
            // ms left it is 500 ms, and with 50 ms left it is 250 ms. The retry needs REAPER both
            // running and advancing.
            var wait = _followSuppressedUntil - DateTime.UtcNow + TimeSpan.FromMilliseconds(100);
            if (wait < TimeSpan.FromMilliseconds(250)) wait = TimeSpan.FromMilliseconds(250);
            var again = new System.Windows.Threading.DispatcherTimer { Interval = wait };
            again.Tick += (_, _) =>
            {
                again.Stop();
                if (!IsPlaying && Midi is { TransportRunning: true, IsAdvancing: true })
                    HandleExternalStart();
            };
            again.Start();
            return;
        }

        // A listener whose main has not started a song may have missed that
        // start notification and is seeing late MIDI disguised as a play.
        if (Pairing.Shared.IsListening && _mainPlayingHeard != true) return;
        if (Pairing.Shared.IsListening && Midi?.IsAdvancing != true) return;

        // Only the app's state is changed here; nothing is sent to REAPER.
        IsPlaying = true;
        // Adopt only bookkeeping; never call REAPER while following.
        SyncCurrentFromPosition();
    }

    /// <summary>
    /// When nothing runs, a listener still mirrors StopInPlace and then returns, and a main returns
    /// before sending. Otherwise a queued song is cancelled through Pairing.Shared.Quietly, or a
    /// queued section is cleared, or a pending planned start returns to the first playable row.
    /// Only in the remaining case are the release keys and a Stop sent.
    /// </summary>
    public void StopPlaybackOnly()
    {
        bool running = IsPlaying || Midi?.IsAdvancing == true;
        if (!running)
            ShowLog.Line("·  Stop (Stay on Song): nothing to stop — the app and REAPER both say stopped");
        if (!running && !Pairing.Shared.IsListening) return;
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.StopInPlace))) return;
        if (!running) return;

        if (QueuedSongId != null)
        {
            Pairing.Shared.Quietly(CancelQueue);
            return;
        }

        if (QueuedSection != null)
        {
            QueuedSection = null;
            ShowLog.Line("·  Section queue cleared");
            return;
        }
        ShowLog.Line("·  Stop (Stay on Song) " + ShowLog.Name(CurrentIndex));

        if (PlannedStart != null)
        {
            if (FirstPlayableIndex() is int first)
            {
                Go(first, sending: true);
                return;
            }
        }

        SuppressMirroring(0.4);
        var keys = ReleaseKeys();
        keys.Add(ReaperAction.Stop());
        // The ticket lets this Stop clear CommError once it completes without error.
        var stopTicket = BeginSend(keys);
        ReaperController.Send(keys, ErrorReporter(stopTicket), onComplete: () => FinishSend(stopTicket));
        IsPlaying = false;
        if (IsLastPlayable(CurrentIndex))
        {
            ShowTimer.ShowFinished();
        }
        _playheadPast = true;
    }

    // ===== Show clock =====


    public void ResetShowTimer()
    {
        // Any planned start is cancelled before the reset is mirrored. If playback is running, the
        // timer restarts and is told whether the current song is the first playable one.
        CancelPlannedStart();
        Pairing.Shared.Send(new PairAction(PairActionKind.ResetTimer));
        ShowTimer.Reset();
        if (IsPlaying) ShowTimer.Playing(true, CurrentIndex == FirstPlayableIndex());
    }

    public DateTime? PlannedStart
    {
        get => _plannedStart;
        private set => Set(ref _plannedStart, value);
    }

    /// <summary>
    /// A listener can never schedule, because its main drives the show.
    /// </summary>
    public bool CanScheduleShowStart =>
        FirstPlayableIndex() != null && !Pairing.Shared.IsListening;

    /// <summary>
    /// Accepts H:MM or HH:MM after trimming, with exactly two minute digits. "9:05" gives 9 and 5,
    /// while "9:5", "24:00" and "12:60" fail. On failure the out values may be partly set.
    /// </summary>
    public static bool TryParseClockTime(string text, out int hour, out int minute)
    {
        hour = 0;
        minute = 0;
        var parts = text.Trim().Split(':');
        return parts.Length == 2
               && parts[1].Length == 2
               && int.TryParse(parts[0], out hour)
               && int.TryParse(parts[1], out minute)
               && hour is >= 0 and <= 23
               && minute is >= 0 and <= 59;
    }

    // The next moment the clock reads hour:minute, as local time.  A time
    // already past today is tomorrow - a planned start never fires at once by
    // accident; a deliberate Start now is Play's job.  Zero seconds precise,
    // by design.
    public static DateTime NextOccurrence(int hour, int minute, DateTime now)
    {
        // With the clock at 20:15, a target of 20:00 becomes 20:00 tomorrow. A target equal to now
        // also moves a day, because the comparison is strict. The Kind of now is kept.
        var target = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0, now.Kind);
        return target > now ? target : target.AddDays(1);
    }

    /// <summary>
    /// Any earlier plan is cancelled first, and the selection moves only while stopped. The
    /// countdown gets UTC time, while a 20 ms timer at Send priority compares local time with the
    /// target.
    /// </summary>
    public void ScheduleShowStart(int hour, int minute)
    {
        if (!CanScheduleShowStart) return;
        CancelPlannedStart();
        var target = NextOccurrence(hour, minute, DateTime.Now);
        CurrentMode = Mode.Show;      // the index must stand on a song
        CancelQueue();
        if (!IsPlaying && FirstPlayableIndex() is int first) MoveSelection(first);

        PlannedStart = target;
        ShowTimer.Countdown(target.ToUniversalTime());

        _plannedStartTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Send)
        { Interval = TimeSpan.FromMilliseconds(20) };
        _plannedStartTimer.Tick += (_, _) =>
        {
            if (DateTime.Now >= target) PlannedStartArrived();
        };
        _plannedStartTimer.Start();
    }

    /// <summary>
    /// The timer is always stopped and dropped. The countdown is cleared only if a start was
    /// actually planned.
    /// </summary>
    public void CancelPlannedStart()
    {
        _plannedStartTimer?.Stop();
        _plannedStartTimer = null;
        if (PlannedStart == null) return;
        PlannedStart = null;
        ShowTimer.Countdown(null);
    }

    /// <summary>
    /// A tick that arrives after cancellation finds PlannedStart null and does nothing.
    /// PlannedStart must be cleared before Play(Song), which returns at once while it is set.
    /// </summary>
    private void PlannedStartArrived()
    {
        _plannedStartTimer?.Stop();
        _plannedStartTimer = null;
        if (PlannedStart == null) return;
        PlannedStart = null;
        ShowTimer.Countdown(null);
        if (FirstPlayableIndex() is int first) Play(Songs[first]);
        if (IsPlaying) ShowTimer.Playing(true, true);
    }

    /// <summary>
    /// Runs once; a second call leaves the existing timer. FollowPlayhead then runs every 150 ms at
    /// Background priority.
    /// </summary>
    private void StartFollowing()
    {
        if (_followTimer != null) return;
        _lastFollowedClocks = null;
        _followTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromSeconds(0.15) };
        _followTimer.Tick += (_, _) => FollowPlayhead();
        _followTimer.Start();
    }
    
    /// <summary>
    /// An engaged loop on the current song counts as inside, whatever the position. Otherwise the
    /// position must be in [start, end): with start 60 and end 240, a position of 240 is outside. A
    /// missing position or bound gives false.
    /// </summary>
    private bool PlayheadInsidePlayingSong()
    {
        if (IsPlaying
            && CurrentLoop is var maybeLoop
            && maybeLoop is { Engaged: true } loop
            && CurrentSong is var maybeSong
            && maybeSong is { } song
            && loop.SongId == song.Id)
        {
            return true;
        }

        if (IsPlaying
            && CurrentSong is var maybeCurrentSong
            && maybeCurrentSong is { } currentSong
            && Midi is { PositionSeconds: { } position }
            && SongStartSeconds(currentSong) is { } start
            && EndSeconds(currentSong) is { } ending)
        {
            return position >= start && position < ending;
        }

        return false;
    }
}
