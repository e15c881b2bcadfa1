using System.Text.Json;
using System.Windows.Threading;
using Licensing;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core;

/// <summary>
/// The Jalmetec song list: owns the songs, the markers scanned from the
/// session, the selection and the transport state, and talks to Live
/// through <see cref="LiveController"/>.
/// </summary>
public sealed partial class SongStore : Observable
{
    /// <summary>
    /// Start: plays the selected song — or, with nothing playable selected,
    /// the next one — with a count-in where one is set.
    /// </summary>
    public void Play()
    {
        _lastPlayPressAt = DateTime.UtcNow;
        // While a start is scheduled, presses are ignored, but the press time above is still
        // recorded.
        if (PlannedStart != null) return;
        if (PluginCountIn) return;
        if (!LicenseManager.Instance.TryBeginOperation()) return;

        // The Main hands its count-in to the listeners before the Play itself.
        double? sentCountIn = null;
        if (CurrentMode == Mode.Check && Pairing.Shared.IsPaired && !Pairing.Shared.IsListening && !IsPlaying
            && CurrentSong is { IsNoteRow: false, NoPlayback: false }
            && CountInPoint() is { } point)
        {
            sentCountIn = point;
            // The count-in goes out scaled by 1000 and rounded, so a point of 2.5 is sent as 2500.
            // It is sent only by a paired, non-listening station that is not yet playing.
            Pairing.Shared.Send(new PairAction(PairActionKind.CountIn, (int)Math.Round(point * 1000)));
        }

        // Play is passed to the paired stations before the local checks, so they receive it even
        // when nothing plays here. If Send refuses, nothing happens locally.
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.Play, -1))) return;
        if (Songs.Count == 0 || IsPlaying) return;

        // Nothing selected, or a note row: move on to the next song first.
        if (CurrentIndex == null || CurrentSong is { IsNoteRow: true })
        {
            var target = (CurrentIndex is int index ? NextNavIndex(index) : null) ?? FirstNavIndex();
            if (target is not int go) return;
            Go(go, true);
        }

        if (CurrentSong is { NoPlayback: true })
        {
            AdvancePastNoPlaybackSong();
            return;
        }

        if (CurrentMode == Mode.Check && !Pairing.Shared.IsPaired && StartWithPluginCountIn()) return;

        if (CurrentMode == Mode.Check && !Pairing.Shared.IsPaired && CountInStart() is { } countInStart)
        {
            StartPlayback(countInStart);
            return;
        }

        // A listener takes the count-in the Main sent earlier, while the Main uses the one it sent
        // itself at the top.
        if (Pairing.Shared.IsPaired
            && (Pairing.Shared.IsListening ? TakeMainCountIn() : sentCountIn) is { } countIn
            && BeginCountIn(countIn) is { } countInFrom)
        {
            StartPlayback(countInFrom);
            return;
        }

        StartPlayback();
    }

    /// <summary>
    /// A song without playback: steps on past it — and in the show, starts the
    /// next song when that one plays on its own.
    /// </summary>
    private void AdvancePastNoPlaybackSong()
    {
        SuppressMirroring();
        SyncMarkerIfLive();
        if (CurrentIndex is not int index) return;

        var next = CurrentMode == Mode.Show ? NextPlayableIndex(index) : NextNavIndex(index);
        if (next is not int target)
        {
            ShowTimer.ShowFinished();
            return;
        }

        Go(target, true);
        if (CurrentMode == Mode.Show && Songs[target].Autoplay)
            StartPlayback();
    }

    /// <summary>Plays the given song from its locator.</summary>
    public void Play(Song song)
    {
        _lastPlayPressAt = DateTime.UtcNow;
        if (PlannedStart != null) return;
        if (!LicenseManager.Instance.TryBeginOperation()) return;
        if (song.IsNoteRow) return;
        if (IndexOf(song.Id) is not int index) return;
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.PlaySong, index))) return;

        SyncMarkerIfLive();
        Go(index, IsPlaying || song.NoPlayback);
        if (song.NoPlayback) return;
        StartPlayback();
    }

    /// <summary>
    /// Sends Live to the current song's (cued) locator, optionally seeks, and
    /// starts playing or recording, arming the song's loop and end keys.
    /// </summary>
    private void StartPlayback(double? seekTo = null)
    {
        _lastPlayAt = DateTime.UtcNow;
        ShowLog.Line("·  Play " + ShowLog.Name(CurrentIndex)
            + (CurrentSong is { } current ? $" locator {current.Marker}" : string.Empty)
            + (seekTo is { } at ? FormattableString.Invariant($" at {at:F2}") : string.Empty));
        SuppressMirroring();

        Song? song = CurrentSong is { IsNoteRow: false } playable ? playable : null;
        int? marker = song is { } cuedSong ? CuedMarker(cuedSong) ?? cuedSong.Marker : null;

        // A cued section inside the song: remember where the song is starting in.
        _startingIn = song is { } startSong && marker is int startMarker && startMarker != startSong.Marker
            && seekTo == null && LocatorBeats(startMarker) is { } startBeats
            ? (startSong.Id, startMarker, startBeats)
            : null;

        // The keys go in this order: release keys with the loop switched off, the locator, the
        // optional seek, Play or Record, and then the song's loop and end keys. The seek must come
        // after the locator jump, or the jump would override it.
        var keys = ClearLiveLoopKeys();
        if (marker is int locator) keys.Add(LiveAction.GoToMarker(locator));
        if (seekTo is { } seek) keys.Add(LiveAction.Seek(seek));
        keys.Add(RecordArmed ? LiveAction.Record() : LiveAction.Play());
        if (song is { } armed && marker is int armedMarker)
            keys.AddRange(ArmLoopKeys(armed, LocatorBeats(armedMarker), 0));
        if (song is { } ending)
            keys.AddRange(ArmSongEndKeys(ending));
        SendDriving(keys);

        // IsPlaying is set as soon as the keys are sent, without waiting for Live to answer.
        IsPlaying = true;
        _playheadPast = true;
    }

    /// <summary>The release keys, always with Live's loop switched off.</summary>
    private List<LiveAction> ClearLiveLoopKeys()
    {
        var keys = ReleaseKeys();
        if (!keys.Any(key => key.Kind == LiveActionKind.LoopOff))
            keys.Add(LiveAction.LoopOff());
        return keys;
    }

    /// <summary>
    /// The Play/Stop button: releases an engaged loop, launches what is queued,
    /// cancels a count-in, or else stops or plays.
    /// </summary>
    public void TogglePlayStop()
    {
        if (!LicenseManager.Instance.TryBeginOperation()) return;

        // A jump is still under way: carried out once it has landed.
        if (_pendingNavigations != 0)
        {
            // This is a toggle, not a set: two presses during one jump cancel out, and an odd
            // number leaves one Play/Stop to run when the jump lands.
            _deferredPlayStop = !_deferredPlayStop;
            return;
        }

        if (IsLoopEngaged)
        {
            if (!Pairing.Shared.Send(new PairAction(PairActionKind.ReleaseLoop, -1))) return;
            ArmQueueForLoopEnd();
            NoteLoopLetGo();
            ReleaseLoop();
            UpdateQueueAfterLoop(true);
            return;
        }

        // A queued section is launched before a queued song.
        if (IsPlaying && LaunchQueuedSection()) return;
        if (IsPlaying && LaunchQueued()) return;

        if (PluginCountIn)
        {
            CancelPluginCountIn();
            return;
        }

        if (IsPlaying)
        {
            Stop(false);
            return;
        }

        Play();
    }

    /// <summary>
    /// Stops the playback: starts a queued song, or — in the show — moves on to
    /// the next song and plays it when it plays on its own.
    /// </summary>
    public void Stop(bool atSongEnd = false)
    {
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.Stop, -1))) return;

        if (PluginCountIn)
        {
            CancelPluginCountIn();
            return;
        }

        ShowLog.Line("·  Stop " + ShowLog.Name(CurrentIndex));
        SuppressMirroring(0.5);

        if (QueuedSongId is { } queued && IndexOf(queued) != null)
        {
            SyncMarkerIfLive();
            // The at-song-end flag is set only for the length of StopForQueue and is reset
            // straight after it.
            _queuedStartsAtSongEnd = atSongEnd;
            StopForQueue();
            _queuedStartsAtSongEnd = false;
            return;
        }

        // The end of the show is reported only when stopping on the last playable song.
        if (IsLastPlayable(CurrentIndex)) ShowTimer.ShowFinished();
        SyncMarkerIfLive();

        if (CurrentMode == Mode.Check)
        {
            if (atSongEnd) StopAndRecue();
            else StopInPlace();
            return;
        }

        if (PlannedStart != null)
        {
            // With a start scheduled, Stop goes back to the first playable song rather than moving
            // on.
            if (FirstPlayableIndex() is int first) Go(first, true);
            else StopAndRecue();
            return;
        }

        if (CurrentIndex is int index && NextPlayableIndex(index) is int next)
        {
            // Only while Live's transport is still running and the stop was not at the song end
            // does it try a launch; if the launch fails, it falls through to a plain Go. In the
            // other case any pending launch is dropped.
            if (Midi?.TransportRunning == true && !atSongEnd)
            {
                if (LaunchedNextSong(next)) return;
            }
            else
            {
                _pendingLaunch = null;
            }

            Go(next, true);
            if (Songs[next].Autoplay) StartPlayback();
            return;
        }

        StopAndRecue();
    }

    /// <summary>
    /// Looks at Live's transport again once the follow suppression has run out:
    /// if Live has stopped while the app still plays, that stop is taken over.
    /// </summary>
    private void LookAgainAfterPause(int atLeastMs = 50)
    {
        // This waits out the rest of the suppression plus 50 ms, and never less than atLeastMs. If
        // 300 ms of suppression remain, it waits 350 ms; if the suppression has already expired,
        // it waits 50 ms by default.
        var wait = _followSuppressedUntil - DateTime.UtcNow + TimeSpan.FromMilliseconds(50);
        if (wait < TimeSpan.FromMilliseconds(atLeastMs)) wait = TimeSpan.FromMilliseconds(atLeastMs);

        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = wait };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (IsPlaying && Midi is { TransportRunning: false }) HandleExternalStop();
        };
        timer.Start();
    }

    /// <summary>
    /// Live stopped without the app asking. At the armed song end the stop is the song's end,
    /// anywhere else the operator's stop; either way Live is already still, so the stop paths send
    /// no Stop of their own. During a jump Live stands still for a moment, so the stop is looked at
    /// again once the follow suppression has run out.
    /// </summary>
    private void HandleExternalStop()
    {
        if (!IsPlaying || Scanning) return;
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil)
        {
            LookAgainAfterPause();
            return;
        }
        var atSongEnd = _stopAtEndArmed && StoppedAtArmedEnd();
        ShowLog.Line(atSongEnd ? "·  Live stopped at the song's end" : "·  Live was stopped in Live");
        _dawStoppedItself = true;
        try
        {
            // The song's own end goes where the tick's does, so an autoplaying next song starts.
            if (atSongEnd) StopAtSongEnd();
            else Stop(false);
        }
        finally { _dawStoppedItself = false; }
        // A gated pairing's Live may drift off the cue while it stands still.
        if (PairingGate.IsGating && !IsPlaying) RecueOnceAtRest();
    }

    /// <summary>Live started on its own: the app plays along from where the playhead is.</summary>
    private void HandleExternalStart()
    {
        if (Scanning || IsPlaying || _pendingNavigations != 0
            || DateTime.UtcNow < _followSuppressedUntil) return;
        if (PairingGate.IsGating) return;

        IsPlaying = true;
        SyncCurrentFromPosition();
    }

    /// <summary>
    /// Stop (Stay on Song): stops Live where it is, without moving on. Clears a
    /// queued song or section first, if there is one.
    /// </summary>
    public void StopPlaybackOnly()
    {
        bool running = IsPlaying || (Midi?.TransportRunning ?? false);
        if (!running)
            ShowLog.Line("·  Stop (Stay on Song): nothing to stop — the app and Live both say stopped (Live "
                + (Midi is { IsReceiving: true } ? "answering" : "not answering") + ")");

        // A listener still passes the press on when nothing is running here; after that it returns
        // at the next check.
        if (!running && !Pairing.Shared.IsListening) return;
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.StopInPlace, -1))) return;
        if (!running) return;

        // With a queue set, the first press only clears the queued song or section; it takes a
        // further press to stop Live.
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

        if (PlannedStart != null && FirstPlayableIndex() is int first)
        {
            Go(first, true);
            return;
        }

        SuppressMirroring();
        var keys = ReleaseKeys();
        keys.Add(LiveAction.Stop());
        var ticket = BeginSend(keys);
        // This send is not counted as a jump, so only the SuppressMirroring above keeps the follow
        // off.
        LiveController.Send(keys, ErrorReporter(ticket), () => FinishSend(ticket));

        IsPlaying = false;
        if (IsLastPlayable(CurrentIndex)) ShowTimer.ShowFinished();
        _playheadPast = true;
    }

    /// <summary>Resets the show timer, here and on the paired stations.</summary>
    public void ResetShowTimer()
    {
        CancelPlannedStart();
        Pairing.Shared.Send(new PairAction(PairActionKind.ResetTimer, -1));
        ShowTimer.Reset();
        if (IsPlaying)
            ShowTimer.Playing(true, CurrentIndex == FirstPlayableIndex());
    }

    /// <summary>
    /// The show's wall-clock start while it is scheduled, else null. Start is
    /// ignored while one is set.
    /// </summary>
    public DateTime? PlannedStart
    {
        get => _plannedStart;
        private set => Set(ref _plannedStart, value);
    }

    /// <summary>The scheduled start as a time of day, to prefill the schedule sheet.</summary>
    public (int hours, int minutes)? ListenerClockStart => PlannedStart is { } at ? (at.Hour, at.Minute) : null;

    /// <summary>Whether the shared show's start time can be set from here.</summary>
    public bool CanScheduleShowStart => FirstPlayableIndex() != null
        && !Pairing.Shared.IsListening;      // the Main sets the timer alone

    /// <summary>"19:30" in the operator's input as a time of day, else false.</summary>
    public static bool TryParseClockTime(string text, out int hour, out int minute)
    {
        hour = 0; minute = 0;
        var parts = text.Trim().Split(':');
        // The minutes must be exactly two characters, so "7:05" is accepted while "19:5" and
        // "19:30:00" are rejected.
        return parts.Length == 2 && parts[1].Length == 2
            && int.TryParse(parts[0], out hour) && int.TryParse(parts[1], out minute)
            && hour is >= 0 and <= 23 && minute is >= 0 and <= 59;
    }

    /// <summary>Today's occurrence of the time — or tomorrow's, once it has passed.</summary>
    public static DateTime NextOccurrence(int hour, int minute, DateTime now)
    {
        // The Kind is copied from now. A time equal to now counts as passed: at exactly 19:30:00 a
        // request for 19:30 gives tomorrow's 19:30.
        var today = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0, now.Kind);
        return today > now ? today : today.AddDays(1);
    }

    /// <summary>
    /// Schedules the show to begin on its own at the given time of day: the
    /// window switches to the show with its first song selected, and the
    /// show starts by itself. Runs on the local clock; an already scheduled
    /// start is replaced.
    /// </summary>
    public void ScheduleShowStart(int hour, int minute)
    {
        if (!CanScheduleShowStart) return;
        // This stops any earlier schedule's timer, so only one timer ever polls.
        CancelPlannedStart();
        var at = NextOccurrence(hour, minute, DateTime.Now);

        CurrentMode = Mode.Show;
        CancelQueue();
        if (!IsPlaying && FirstPlayableIndex() is int first)
            MoveSelection(first);                 // what the arrival will play

        PlannedStart = at;
        ShowTimer.Countdown(at.ToUniversalTime());
        // What the app does at the appointed time: start the playback, as a
        // plain Start would.
        _plannedStartTimer = new DispatcherTimer(DispatcherPriority.Send)
        { Interval = TimeSpan.FromMilliseconds(20) };
        _plannedStartTimer.Tick += (_, _) =>
        {
            if (DateTime.Now >= at) PlannedStartArrived();
        };
        _plannedStartTimer.Start();
    }

    /// <summary>Drops the scheduled start; a no-op when there is none.</summary>
    public void CancelPlannedStart()
    {
        // The timer is dropped even when nothing is scheduled; the countdown is cleared only when
        // a start was set.
        _plannedStartTimer?.Stop();
        _plannedStartTimer = null;
        if (PlannedStart is null) return;
        PlannedStart = null;
        ShowTimer.Countdown(null);
    }

    /// <summary>The scheduled moment has come round: run the plain Start.</summary>
    private void PlannedStartArrived()
    {
        _plannedStartTimer?.Stop();
        _plannedStartTimer = null;
        if (PlannedStart is null) return;
        // PlannedStart is cleared before Play runs, because Play returns at once while a start is
        // scheduled.
        PlannedStart = null;
        ShowTimer.Countdown(null);
        if (FirstPlayableIndex() is int first) Play(Songs[first]);
        // The timer is told the show is playing only if Play actually started playback.
        if (IsPlaying)
            ShowTimer.Playing(true, true);
    }

    private void StartFollowing()
    {
        // Calling this twice is harmless. Clearing the last position makes sure the first tick is
        // not skipped as unchanged.
        if (_followTimer != null) return;
        _lastFollowedClocks = null;
        _followTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromSeconds(0.15) };
        _followTimer.Tick += (_, _) => FollowPlayhead();
        _followTimer.Start();
    }

    /// <summary>
    /// Whether the playhead is still inside the song already playing: in its
    /// engaged loop, or between its locator and its end locator.
    /// </summary>
    private bool PlayheadInsidePlayingSong()
    {
        // A loop: inside the section still going around — the song's end is
        // further onwards, and the row is not to be followed around.
        if (IsPlaying && CurrentLoop is { Engaged: true } run
            && CurrentSong is { } running && run.SongId == running.Id) return true;

        // The end locator is exclusive: a playhead exactly on it is treated as outside the song.
        if (IsPlaying && CurrentSong is { } song && Midi is { PositionBeats: { } beats }
            && LocatorBeats(song.Marker) is { } from
            && EndLocatorBeats(song) is { } end
            && beats >= from && beats < end)
            return true;
        return false;
    }

    /// <summary>
    /// The follow: with Live playing on its own — a pedal, the keyboard, the
    /// UI button — the window's row follows the song the playhead is in. A
    /// jump's window is left to its own round trip; the tick where nothing
    /// changed costs nothing.
    /// </summary>
    private void FollowPlayhead()
    {
        if (Scanning || _pendingNavigations != 0
            || DateTime.UtcNow < _followSuppressedUntil
            || Midi is not { PositionClocks: { } now }) return;

        // Nothing playing and the window in front of the user: what she chose
        // (a hover, a pick in the list) is never overwritten.
        if (!IsPlaying && AppActivation.IsActive) return;

        // A count-in is the app's own playback; the playhead sits before the
        // song's start until the roll is done.
        if (CountingIn != null) return;

        // While playing with a loop run under way, the row is held.
        if (IsPlaying && _loopRun != null) return;

        // The same position: nothing to recompute this tick.
        if (_lastFollowedClocks is { } last && now == last) return;
        // The position is recorded before the checks below, so a position they reject is not
        // looked at again until the playhead moves.
        _lastFollowedClocks = now;

        if (SongIndexAtClocks(now) is not { } at || at == CurrentIndex) return;

        // A launch under way: Live's position still trails it.
        if (_pendingLaunch != null) return;

        // The playhead at a song's boundary bar: left to the turnaround.
        if (WithinBoundaryBar()) return;

        if (StopAtEndDue()) return;

        // A listener held at the armed song end: the row stays.
        if (ListenerHoldsAtArmedEnd()) return;

        // Still inside the playing song: not the song after it.
        if (PlayheadInsidePlayingSong()) return;

        bool changedSong = IsPlaying && _loopRun == null;
        // If the playhead ran on into the queued song, the queue counts as spent.
        if (changedSong && QueuedSongId is { } queued && IndexOf(queued) == at)
        {
            ShowLog.Line("·  Queue spent: ran on into " + ShowLog.Name(at));
            QueuedSongId = null;
        }

        ShowLog.Line("·  The playhead is in " + ShowLog.Name(at) + " — the row follows");
        CurrentIndex = at;
        if (changedSong) EnteredSongWhilePlaying(Songs[at]);
    }

    /// <summary>
    /// The song the playhead has moved into while playing — a song running on
    /// into the next one: that song's loop and end keys are armed again.
    /// </summary>
    private void EnteredSongWhilePlaying(Song song)
    {
        ResetPlaybackRun();
        SongLaunchTakesOver();

        var keys = ReleaseKeys();
        // The keys are armed from the current playhead, falling back to the song's locator when
        // Live gives no beats.
        keys.AddRange(ArmLoopKeys(song, Midi?.PositionBeats ?? LocatorBeats(song.Marker), 0));
        keys.AddRange(ArmSongEndKeys(song));
        SendLoop(keys);
    }

    /// <summary>
    /// A locator or transport event must settle before the position
    /// refreshes: during a jump the playhead still sits in the old song for a
    /// moment, and following it would point the window back at the song being
    /// left. Holds the follow off for the given time.
    /// </summary>
    public void SuppressMirroring(double seconds = 0.4)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // A call can only extend the suppression, never shorten it.
        if (until > _followSuppressedUntil) _followSuppressedUntil = until;
    }

    /// <summary>
    /// Sends keys that move Live's playhead and counts the round trip: until
    /// Live has answered, the follow stays off, and a short suppression covers
    /// the tail. Once the last one has landed, a pending section locate, a
    /// pending jump target or a deferred Play/Stop is carried out.
    /// </summary>
    private void SendDriving(IReadOnlyList<LiveAction> keys, Action? onLanded = null)
    {
        if (keys.Count == 0) return;
        var ticket = BeginSend(keys);
        _pendingNavigations++;
        LiveController.Send(keys, ErrorReporter(ticket), () =>
        {
            FinishSend(ticket);
            onLanded?.Invoke();
            // The counter is clamped at zero and drops only after onLanded has run. The follow-ups
            // below wait for the last outstanding jump; at most one of them runs per landing, and
            // a jump target takes precedence over a section locate.
            _pendingNavigations = Math.Max(0, _pendingNavigations - 1);
            if (_pendingNavigations != 0) return;
            // Settle time: Live's change notifications trail the locator event
            // on busy sessions — the follow stays quiet past the trail.
            _followSuppressedUntil = DateTime.UtcNow.AddSeconds(0.35);
            if (_pendingNavTarget == null && _pendingSectionLocate is int section)
            {
                _pendingSectionLocate = null;
                LocateToSection(section);
            }
            else if (_pendingNavTarget is int target)
            {
                _pendingNavTarget = null;
                SyncMarkerIfLive();
                Go(target, true);
            }
            else if (_deferredPlayStop)
            {
                _deferredPlayStop = false;
                TogglePlayStop();              // the user's pause, re-checked at landing
            }
        });
    }

    /// <summary>
    /// Puts the row on the song the playhead is in, and the marker on the
    /// position Live reports.
    /// </summary>
    private void SyncCurrentFromPosition()
    {
        if (Midi?.PositionClocks is { } clocks
            && SongIndexAtClocks(clocks) is { } index)
            CurrentIndex = index;                   // the row follows the song

        SyncMarkerFromPosition();                   // the LED too
    }

    /// <summary>
    /// The index of the song whose locator the playhead is closest behind —
    /// note marks share positions with the markers around them, so a shared
    /// position keeps the current row.
    /// </summary>
    private int? SongIndexAtClocks(int clocks)
    {
        int? bestIndex = null;
        int bestClocks = int.MinValue;
        for (int i = 0; i < Songs.Count; i++)
        {
            var song = Songs[i];
            if (CurrentMode == Mode.Show && !song.Enabled) continue;
            if (!MarkerPositions.TryGetValue(song.Marker, out int markerClocks)
                || markerClocks > clocks + 2) continue;
            // If two markers share a position, the current row wins; otherwise the earliest row at
            // that position is kept. A marker up to 2 clocks ahead still counts, so a playhead at
            // 998 matches a marker at 1000.
            if (bestIndex is not null
            && (markerClocks < bestClocks || (markerClocks == bestClocks && i != CurrentIndex)))
            continue;

            bestIndex = i;
            bestClocks = markerClocks;
        }

        // If no marker position places the playhead, the lookup falls back to Live's beat
        // position.
        return bestIndex ?? SongIndexByLiveBeats();
    }

    /// <summary>
    /// The index of the song whose locator sits closest behind where the
    /// playhead now stands in Live, by beats — for when the mirrored marker
    /// positions cannot place the playhead on a row.
    /// </summary>
    private int? SongIndexByLiveBeats()
    {
        if (Midi?.PositionBeats is not { } position) return null;

        int? best = null;
        double bestBeats = double.MinValue;

        for (int i = 0; i < Songs.Count; i++)
        {
            var song = Songs[i];
            if (CurrentMode == Mode.Show && !song.Enabled) continue;
            if (song.IsNoteRow) continue;            // a note row has no locator
            if (LocatorBeats(song.Marker) is not { } beats
                || beats > position + LoopEnter) continue;
            if (best == null || beats > bestBeats) { best = i; bestBeats = beats; }
        }

        return best;
    }

    /// <summary>Whether Live has recently sent a position not yet synced.</summary>
    private bool HasLivePosition =>
        Midi is { } mirror && mirror.ReceivedRecently(2)
        && mirror.PositionClocks is int c && c != _lastSyncedPosition;

    /// <summary>
    /// Re-reads the marker from the playhead when a fresh, not-yet-synced
    /// position has arrived from Live.
    /// </summary>
    private void SyncMarkerIfLive()
    {
        if (!HasLivePosition) return;
        SyncMarkerFromPosition();
    }

    /// <summary>
    /// The number of the last marker at or before the given position, by the
    /// marker positions the MIDI mirror carries.
    /// </summary>
    private int? MarkerNumberAtClocks(int clocks)
    {
        int? best = null;
        int bestClocks = int.MinValue;
        foreach (var (number, position) in MarkerPositions)
        {
            // This uses the same 2-clock tolerance as the song lookup.
            if (position > clocks + 2) continue;  // not yet reached
            if (best == null || position > bestClocks) { best = number; bestClocks = position; }
        }
        return best;
    }

    /// <summary>
    /// Position → marker: the current marker, and whether the playhead has
    /// moved past it, from the position Live reports.
    /// </summary>
    private void SyncMarkerFromPosition()
    {
        if (Midi?.PositionClocks is not { } clocks
            || MarkerPositions.Count == 0
            || MarkerNumberAtClocks(clocks) is not { } number)
        {
            _currentMarker = null;
            _playheadPast = false;
            return;
        }

        _lastSyncedPosition = clocks;
        _currentMarker = number;
        // The playhead counts as past once it is more than 2 clocks beyond the marker: with the
        // marker at 960, 962 is not past and 963 is.
        _playheadPast = clocks > (MarkerPositions.TryGetValue(number, out int position) ? position : clocks) + 2;
    }

    private int? NextPlayableIndex(int index)
    {
        for (int i = index + 1; i < Songs.Count; i++)
            if (Songs[i].Enabled && !Songs[i].IsNoteRow) return i;
        return null;
    }

    private int? PrevPlayableIndex(int index)
    {
        for (int i = index - 1; i >= 0; i--)
            if (Songs[i].Enabled && !Songs[i].IsNoteRow) return i;
        return null;
    }
}
