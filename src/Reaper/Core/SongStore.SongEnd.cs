using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Core;

/// <summary>
/// The in-memory state of Stage: the song list, the current selection, and
/// every command.
/// </summary>
public sealed partial class SongStore : Observable
{
    /// <summary>
    /// Records the state before an edit and clears the redo stack. Called by the
    /// Song Editor's <c>SongDraft</c> on Save.
    /// </summary>
    public void RecordUndo(AppearanceSnapshot? previous)
    {
        _editorUndoSongId = null;
        _lyricsUndoSession = null;
        // The list is copied so that later edits to _songs leave this snapshot unchanged.
        _undoStack.Add(new AppState(_songs.ToList(), previous, null, null, null));
        // Only the newest 100 steps are kept, and the oldest is dropped first.
        if (_undoStack.Count > 100) _undoStack.RemoveAt(0);
        // A new edit invalidates any redo steps.
        _redoStack.Clear();
        _lastRecord = DateTime.MinValue;
        Raise(nameof(CanUndo));
        Raise(nameof(CanRedo));
    }

    internal void Shutdown()
    {
        _retired = true;
        ShowLog.Line("·  REAPER edition retired");
        // Once retired, the timers and callbacks still held must not write.
        StopPluginWatch();
        _recoveryTimer?.Stop();
        _playbackTimer?.Stop();
        _progressTimer?.Stop();
        _followTimer?.Stop();
        if (_plannedStartTimer is not null) { _plannedStartTimer.Stop(); _plannedStartTimer = null; }
        ShowTimer.Retire();
    }

    private void Persist()
    {
        // Any failure while serialising or storing is swallowed; callers get no signal.
        try { Defaults.SetData(DefaultsKey, ShowJson.Write(_songs)); }
        catch { }
    }

    /// <summary>Whether "Stop at end" is armed; disarming also clears the
    /// arming made for the queue.</summary>
    private bool _stopAtEndArmed
    {
        get => _stopAtEndArmedValue;
        set
        {
            _stopAtEndArmedValue = value;
            if (!value) _endArmedForQueue = false;
        }
    }

    /// <summary>True when the running position has reached the last bar before
    /// the armed end or gone past it — and also when there is no armed end or
    /// no running position to compare.</summary>
    private bool StoppedAtArmedEnd(bool quietly = false)
    {
        // With no armed end, no sync or no running position, the stop is taken as reaching the
        // end, and nothing is logged.
        if (_armedEndSeconds is not { } end || Midi is not { } sync || sync.RunningPositionSeconds is not { } at)
            return true;
        // Example: end 180 s with 2 s per bar counts from 178 s. With 0.5 s per bar the window
        // still opens at 179 s, because it is never shorter than one second.
        var running = at >= end - Math.Max(sync.SecondsPerBar, 1);
        if (!running && !quietly)
            ShowLog.Line(FormattableString.Invariant($"·  Stop in REAPER at {at} s, armed end {end} s — the operator's, not the song's"));
        return running;
    }

    /// <summary>The second the song's end falls at when it is set to stop at
    /// its end; null otherwise.</summary>
    private double? StopEndSeconds(Song song)
    {
        if (!song.StopAtEnd) return null;
        return EndSeconds(song);
    }

    /// <summary>Where the song's output ends: its end marker
    /// (<see cref="EndLocatorSeconds"/>), else its start plus its length — null
    /// for a No playback song.</summary>
    private double? EndSeconds(Song song)
    {
        if (EndLocatorSeconds(song) is { } end) return end;
        if (song.NoPlayback || SongStartSeconds(song) is not { } start) return null;
        // A zero or negative length gives no end, not an end at the start.
        if (song.LengthSeconds is not { } length || length <= 0) return null;
        return start + length;
    }

    /// <summary>The end locator: a region's end, or a marker song's end
    /// marker. Null when the song declares none or it does not fall after the
    /// start.</summary>
    private double? EndLocatorSeconds(Song song)
    {
        if (song.NoPlayback) return null;
        double end;
        if (song.Kind == SongKind.Region)
        {
            if (RegionSpanSeconds(song.Marker) is not { } span || span.End <= span.Start) return null;
            end = span.End;
        }
        else
        {
            if (song.LengthEndMarker is not { } endId) return null;
            if (MarkerSeconds(endId) is not { } e) return null;
            if (MarkerSeconds(song.Marker) is not { } s) return null;
            // An end marker at or before the start marker is ignored.
            if (e <= s) return null;
            end = e;
        }
        return end;
    }

    /// <summary>
    /// Whether a beat position falls on a bar line. An empty time signature
    /// (<paramref name="perBar"/> ≤ 0) never counts as on a bar line.
    /// </summary>
    public static bool IsOnBarLine(double beats, double perBar)
    {
        if (perBar <= 0) return false;
        var r = beats % perBar;
        // The remainder is checked from both sides because floating-point beats can fall just
        // under a bar line. With beats 15.9999 and perBar 4, r is 3.9999 and perBar - r is 0.0001,
        // which counts as on the line when BarTolerance is larger than that.
        return r < BarTolerance || perBar - r < BarTolerance;
    }

    /// <summary>
    /// The coordinated boundary between the song and the one after it, if it
    /// has one. <paramref name="endSeconds"/> is the playing song's end-of-output
    /// second.
    /// </summary>
    private Handover? HandoverTarget(Song song, double endSeconds)
    {
        if (HandoverPair(song) is not { } i) return null;
        if (Midi is null) return null;
        var next = Songs[i];
        // When the follower starts where the song ends, the song runs on into it.
        if (SongStartSeconds(next) is not { } followerStart) return null;
        // A follower that starts within PositionTolerance of the end is reached by playing on,
        // with no bar-line condition.
        if (Math.Abs(followerStart - endSeconds) <= PositionTolerance)
            return new Handover
            {
                SongId = song.Id, TargetIndex = i, TargetMarker = next.Marker,
                TargetStart = followerStart, EndSeconds = endSeconds,
                BarSeconds = Midi.SecondsPerBar, ViaRegion = false, RunsOn = true
            };

        // Two regions hand over without the bar-line check. Otherwise an end whose bar position is
        // unknown (null) refuses the handover just as an end known to be off the line does.
        var fromRegion = song.Kind == SongKind.Region && next.Kind == SongKind.Region;

        // Outside two regions, the handover needs the song's end known to sit
        // on a bar line.
        if (!fromRegion && EndOnBarLine(song) is not true)
            return null;
        return new Handover
        {
            SongId = song.Id, TargetIndex = i, TargetMarker = next.Marker,
            TargetStart = followerStart, EndSeconds = endSeconds,
            BarSeconds = Midi.SecondsPerBar, ViaRegion = fromRegion
        };
    }

    /// <summary>The index of the next playable song the given one may play
    /// into: set to autoplay, not set to No playback, and with a known start.
    /// Null otherwise.</summary>
    private int? HandoverPair(Song song)
    {
        if (IndexOf(song.Id) is not { } current) return null;
        if (NextPlayableIndex(current) is not { } i) return null;
        var next = Songs[i];
        if (!next.Autoplay || next.NoPlayback) return null;
        return SongStartSeconds(next) is not null ? i : null;
    }

    /// <summary>True when <paramref name="next"/> is the song the given one
    /// hands over to, the song stops at its end, and that end is off the bar
    /// line (see <see cref="HandoverBlockedByBarLine"/>).</summary>
    public bool LinksOffGrid(Song song, Song next) =>
        HandoverPair(song) is { } i && Songs[i].Id == next.Id && song.StopAtEnd
        && HandoverBlockedByBarLine(song);

    /// <summary>
    /// An unknown bar position gives false here, so it does not block, yet HandoverTarget still
    /// refuses it. The two methods differ only for a null EndOnBarLine.
    /// </summary>
    public bool HandoverBlockedByBarLine(Song song)
    {
        if (StopEndSeconds(song) is not { } endSeconds
            || HandoverPair(song) is not { } i) return false;
        // Two regions are never held off the bar line.
        if (song.Kind == SongKind.Region && Songs[i].Kind == SongKind.Region) return false;

        if (SongStartSeconds(Songs[i]) is { } followerStart
            && Math.Abs(followerStart - endSeconds) <= PositionTolerance)
            return false;
        // Only an end known to be off the bar line blocks.
        return EndOnBarLine(song) == false;
    }

    /// <summary>The song before <paramref name="song"/> whose off-grid end
    /// blocks a handover into it; null when nothing is in the way.</summary>
    public Song? HandoverIntoBlocker(Song song)
    {
        if (!song.Enabled || song.IsNoteRow || !song.Autoplay || song.NoPlayback) return null;
        if (IndexOf(song.Id) is not { } playing) return null;
        if (PrevPlayableIndex(playing) is not { } j) return null;
        // The previous playable song must hand over to this one and not to some other song between
        // them.
        if (NextPlayableIndex(j) is not { } i || i != playing) return null;
        return HandoverBlockedByBarLine(Songs[j]) ? Songs[j] : null;
    }

    /// <summary>
    /// True when the playing <paramref name="song"/> runs straight into the
    /// <paramref name="next"/> one: by its own link, or when its end locator
    /// falls on the next one's start.
    /// </summary>
    public bool RunsInto(Song song, Song next)
    {
        if (song.RunsInto(next)) return true;
        if (song.IsNoteRow || next.IsNoteRow) return false;
        if (EndLocatorSeconds(song) is not { } end
            || SongStartSeconds(next) is not { } start
            || Math.Abs(end - start) > PositionTolerance) return false;
        // A song that does not stop at its end runs on regardless; one that
        // stops runs into an autoplay song only.
        if (!song.StopAtEnd) return true;
        return next.Autoplay && !next.NoPlayback;
    }

    /// <summary>
    /// <see cref="RunsInto"/>, or the bar-line handover as well.
    /// </summary>
    public bool PlaysInto(Song song, Song next)
    {
        if (RunsInto(song, next)) return true;
        // The bar-line handover is only considered for a song that stops at its end.
        if (StopEndSeconds(song) is not { } endSeconds) return false;
        return HandoverTarget(song, endSeconds) is { } h && Songs[h.TargetIndex].Id == next.Id;
    }

    /// <summary>End of a song's output in armed-end terms: the end of the
    /// handover in effect for it, else its end locator when it stops at its
    /// end or hands over; null otherwise.</summary>
    private double? BoundarySeconds(Song song)
    {
        // A handover in effect for the song overrides its locator end.
        if (_handover is { } h && h.SongId == song.Id) return h.EndSeconds;
        if (EndLocatorSeconds(song) is not { } locatorEnd) return null;
        return song.StopAtEnd || HandoverPair(song) is not null ? locatorEnd : null;
    }

    /// <summary>
    /// True when the running position is inside the boundary bar: the last
    /// bar before the current song's boundary, not including the boundary.
    /// </summary>
    private bool WithinBoundaryBar()
    {
        // There is no boundary bar while stopped, looping or mid-navigation.
        if (!IsPlaying || CurrentLoop is not null || _pendingNavigations != 0) return false;
        if (CurrentSong is not { } song || Midi is not { } sync) return false;
        if (sync.PositionSeconds is not { } position) return false;
        if (BoundarySeconds(song) is not { } end) return false;
        // The window is half-open. Example: boundary 120 s with 2 s per bar gives 118 up to but
        // not including 120.
        return position >= end - sync.SecondsPerBar && position < end;
    }

    /// <summary>The actions that arm the song's end: none when a handover
    /// takes over or there is nothing to arm, else "Stop at end".</summary>
    private List<ReaperAction> ArmSongEndKeys(Song song)
    {
        // All arming state is reset first, so a song with nothing to arm carries nothing over from
        // the previous one. The setter also clears the queue arming.
        _stopAtEndArmed = false;
        _handover = null;
        _handoverDeclined = null;
        _queueHandoverFor = null;
        if (CurrentLoop is not null) return new List<ReaperAction>();
        if (StopEndSeconds(song) is not { } endSeconds || SongStartSeconds(song) is not { } startSeconds)
            return new List<ReaperAction>();
        // Only an end locator can produce a handover; an end reached by start plus length never
        // does. When a handover takes over, no StopAtEnd is sent and nothing is armed.
        if (EndLocatorSeconds(song) is { } locatorEnd && HandoverTarget(song, locatorEnd) is { } handover)
        {
            _handover = handover;
            return new List<ReaperAction>();
        }
        // An off-grid end is only logged; the song's own stop at end is still armed below.
        if (HandoverBlockedByBarLine(song))
        {
            var beat = EndBeats(song) is { } endBeat
                ? endBeat.ToString("0.00", CultureInfo.InvariantCulture)
                : "?";
            var perBar = Midi?.QuarterNotesPerBar ?? 0;
            // Example: end at beat 14.5 with 4 quarter notes per bar logs 2.50 into its bar.
            var intoBar = EndBeats(song) is { } beats && perBar > 0
                ? (beats % perBar).ToString("0.00", CultureInfo.InvariantCulture)
                : "?";
            ShowLog.Line($"·  {ShowLog.Name(IndexOf(song.Id))} ends off the bar line (beat {beat}, {intoBar} into its bar) — no handover, REAPER stops it there");
        }
        _stopAtEndArmed = true;
        // StoppedAtArmedEnd later compares the running position against this value.
        _armedEndSeconds = endSeconds;
        return [ReaperAction.StopAtEnd(startSeconds, endSeconds)];
    }

    private List<ReaperAction> CancelArmedSongEndKeys()
    {
        if (!_stopAtEndArmed) return new List<ReaperAction>();
        _stopAtEndArmed = false;
        return [ReaperAction.StopAtEndOff()];
    }

    private List<ReaperAction> StopArmOffKeys()
    {
        if (!_stopAtEndArmed) return new List<ReaperAction>();
        _stopAtEndArmed = false;
        return [ReaperAction.StopAtEndOff()];
    }

    private List<ReaperAction> QuantizeOffKeys()
    {
        // The handover is cleared even when quantization was never driven.
        _handover = null;
        if (!_hasDrivenQuantization) return new List<ReaperAction>();
        _hasDrivenQuantization = false;
        return [ReaperAction.SmoothSeek(false)];
    }

    private List<ReaperAction> ReleaseKeys()
    {
        var keys = StopArmOffKeys();
        keys.AddRange(LoopOffKeys());
        keys.AddRange(QuantizeOffKeys());
        return keys;
    }

    /// <summary>Seeks to the start of the song at <paramref name="next"/> while
    /// playing and notes it as a pending launch. A launch already pending is
    /// dropped instead.</summary>
    private bool LaunchedNextSong(int next)
    {
        // A second launch request while one is pending cancels the first and sends nothing, so
        // repeating the request toggles it off.
        if (_pendingLaunch is not null)
        {
            _pendingLaunch = null;
            return false;
        }
        if (!IsPlaying || next < 0 || next >= Songs.Count) return false;
        var song = Songs[next];
        if (!song.Autoplay || song.NoPlayback) return false;
        if (SongStartSeconds(song) is not { } start) return false;
        _pendingLaunch = new PendingLaunch { Index = next, Marker = song.Marker };
        SongLaunchTakesOver();
        var keys = ReleaseKeys();
        keys.AddRange(CancelArmedSongEndKeys());
        // The seek goes last, so stop-arm, loop and quantization are released before the jump.
        keys.Add(ReaperAction.Seek(start));
        SendLoop(keys);
        return true;
    }

    /// <summary>
    /// Launches the queued song now: seeks to its start while playing and notes it as a pending
    /// launch. A press while a launch is pending drops it and the queue instead.
    /// </summary>
    public bool LaunchQueued()
    {
        if (!QueuingActive || QueuedSongId is not Guid queued) return false;
        // If the pairing refuses the mirror, nothing changes here either.
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.LaunchQueued))) return false;
        if (_pendingLaunch is not null) { _pendingLaunch = null; QueuedSongId = null; return false; }
        if (IndexOf(queued) is not int index) { QueuedSongId = null; return false; }
        var song = Songs[index];
        if (song.IsNoteRow || song.NoPlayback || SongStartSeconds(song) is not { } start) return false;
        _pendingLaunch = new PendingLaunch { Index = index, Marker = song.Marker };
        SongLaunchTakesOver();
        // Released and disarmed before the seek, so REAPER doesn't stop at the old end instead.
        var keys = ReleaseKeys();
        keys.AddRange(CancelArmedSongEndKeys());
        keys.Add(ReaperAction.Seek(start));
        SendLoop(keys);
        QueuedSongId = null;
        return true;
    }

    /// <summary>Confirms a pending launch once the position falls within the
    /// first bar of the launched song, and makes that song current.</summary>
    private void UpdatePendingLaunch()
    {
        if (_pendingLaunch is not { } pending) return;
        if (!IsPlaying)
        {
            // Stopping playback abandons the pending launch.
            _pendingLaunch = null;
            return;
        }
        if (Scanning) return;
        if (Midi is not { } sync || !sync.ReceivedRecently(2)) return;
        if (sync.PositionSeconds is not { } position) return;
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil) return;
        if (pending.Index < 0 || pending.Index >= Songs.Count) return;
        if (SongStartSeconds(Songs[pending.Index]) is not { } start) return;
        // The launch is confirmed only within the first bar, which is half-open. Example: start 60
        // s with 2 s per bar accepts 60 up to but not including 62.
        if (position < start || position >= start + sync.SecondsPerBar) return;
        // The launch is cleared before the marker check. If the list was edited and that index now
        // holds a different song, the launch is dropped and the current song stays.
        _pendingLaunch = null;
        if (Songs[pending.Index].Marker != pending.Marker) return;
        if (CurrentIndex == pending.Index) return;
        CurrentIndex = pending.Index;
        EnteredSongWhilePlaying(Songs[pending.Index]);
    }
}
