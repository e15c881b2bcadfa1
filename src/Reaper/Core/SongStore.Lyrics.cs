using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Core;

/// <summary>
/// Playback tracking and stage lyrics.
///
/// One sheet per song section. A song's sections are taken from its
/// arrangement or, where none is set, from its opening marker. Lyrics are
/// edited only in Check mode.
///
/// The key is "songGUID:marker" (LyricsKey).
/// </summary>
public sealed partial class SongStore
{
    public void ReleaseLoop()
    {
        if (CurrentLoop is not { } loop
            || CurrentSong is not { } song
            || song.Id != loop.SongId)
        {
            return;
        }
        List<ReaperAction> actions = ReleaseKeys();
        // After releasing, arming starts from the loop after this one, then the song end.
        actions.AddRange(ArmLoopKeys(song, Midi?.PositionSeconds, loop.Index + 1));
        actions.AddRange(ArmSongEndKeys(song));
        SendLoop(actions);
    }

    private void UpdateLoopState()
    {
        if (CurrentLoop is not { } loop || !IsPlaying)
        {
            return;
        }
        if (Midi is not { } link || !link.ReceivedRecently(2d)
            || link.PositionSeconds is not { } position
            || _pendingNavigations != 0
            || DateTime.UtcNow < _followSuppressedUntil)
        {
            return;
        }
        // Half a second of tolerance either side. Falling before the start counts only once the
        // loop is engaged.
        if (position > loop.EndSeconds + 0.5
            || loop.Engaged && position < loop.StartSeconds - 0.5)
        {
            // While the pairing gate holds and sync is not released, the loop is kept even with
            // the playhead outside it.
            if (Pairing.Shared.IsListening && PairingGate.IsGating && !PairingGate.SyncReleased)
            {
                return;
            }
            ReleaseLoop();
            return;
        }
        // Engages slightly early, LoopEnter seconds before the loop start.
        if (!loop.Engaged && position >= loop.StartSeconds - LoopEnter)
        {
            CurrentLoop = loop with { Engaged = true };
            _loopedThisRun = true;
        }
    }

    /// <summary>
    /// The length of all enabled songs together; unknown as soon as one of
    /// them has no known length.
    /// </summary>
    public int? SetLengthSeconds
    {
        get
        {
            int total = 0;
            int counted = 0;
            foreach (VelteVo.Reaper.Model.Song song in Songs)
            {
                if (song.IsNoteRow || !song.Enabled)
                {
                    continue;
                }
                if (SongLengthSeconds(song) is not { } seconds)
                {
                    return null;
                }
                total += seconds;
                counted++;
            }
            // With no enabled songs at all the set length is unknown, not zero.
            return counted > 0 ? total : null;
        }
    }

    public int? SongLengthFrames(VelteVo.Reaper.Model.Song song)
    {
        if (song.Kind == VelteVo.Reaper.Model.SongKind.Region)
        {
            if (song.NoPlayback)
            {
                return null;
            }
            if (!RegionPositions.TryGetValue(song.Marker, out RegionSpan span)
                || span.End <= span.Start)
            {
                return null;
            }
            return span.End - span.Start;
        }
        if (song.LengthEndMarker is { } endMarker)
        {
            if (!MarkerPositions.TryGetValue(song.Marker, out int start))
            {
                return null;
            }
            if (!MarkerPositions.TryGetValue(endMarker, out int end) || end <= start)
            {
                return null;
            }
            return end - start;
        }
        if (song.LengthSeconds is not { } seconds)
        {
            return null;
        }
        return seconds * FramesPerSecond;
    }

    public int? SongLengthSeconds(VelteVo.Reaper.Model.Song song)
    {
        if (SongLengthFrames(song) is not { } frames)
        {
            return null;
        }
        // Rounds half away from zero. At 30 frames per second, 45 frames is 1.5 s, which reports
        // 2.
        return (int)Math.Round(frames / (double)FramesPerSecond, MidpointRounding.AwayFromZero);
    }

    public bool CanStopAtEnd(VelteVo.Reaper.Model.Song song)
        => !song.NoPlayback && song.HasDuration;

    private void ResetPlaybackRun()
    {
        _playbackStartDate = DateTime.UtcNow;
        PlaybackElapsedSeconds = 0;
        PlaybackReachedSeconds = 0;
        _lastElapsedFrames = null;
        _repeatedFrames = 0;
        _lastPositionalFrames = null;
        _loopedThisRun = false;
        _endCrossingArmedFor = null;
    }

    private void StartPlaybackTicker()
    {
        ResetPlaybackRun();
        _playbackTimer?.Stop();
        // Old timers are stopped first so ticks never run twice. Send is the highest dispatcher
        // priority.
        _playbackTimer = new DispatcherTimer(DispatcherPriority.Send) { Interval = PlaybackTickInterval };
        _playbackTimer.Tick += (_, _) => PlaybackTick();
        _playbackTimer.Start();
        _progressTimer?.Stop();
        _progressTimer = new DispatcherTimer(DispatcherPriority.Send) { Interval = ProgressTickInterval };
        _progressTimer.Tick += (_, _) => UpdateProgressLine();
        _progressTimer.Start();
    }

    public ProgressMotion? PlaybackProgress { get; private set; }

    public event Action? PlaybackProgressChanged;

    /// <summary>
    /// Moves the progress line toward a newly reported fraction. A small drift
    /// is eased out by running the line a little faster or slower; a large one
    /// makes it jump.
    /// </summary>
    private void NoteProgress(Guid song, double fraction, double perSecond)
    {
        fraction = Math.Clamp(fraction, 0d, 1d);
        long now = Stopwatch.GetTimestamp();
        if (PlaybackProgress is { } motion && motion.Song == song
            && _lastNotedProgress is { } last)
        {
            // A repeated report of the same fraction must not restart the motion, or the line
            // would stall between reports.
            if (fraction == last)
            {
                return;
            }
            _lastNotedProgress = fraction;
            double shown = motion.FractionAt(now);
            double drift = fraction - shown;
            // A drift of more than half a second's worth of progress is not eased; the line jumps
            // straight to the reported fraction.
            if (Math.Abs(drift) > 0.5 * perSecond)
            {
                PlaybackProgress = ProgressMotion.From(song, fraction, now, perSecond, perSecond);
            }
            else
            {
                // Eases out the drift in about 0.2 s on top of the normal rate. With perSecond
                // 0.01 and a drift of 0.001, the rate is 0.01 + 0.005 = 0.015. The clamp keeps the
                // line from running backwards and caps it at twice the normal speed.
                double rate = Math.Clamp(perSecond + drift / 0.2, 0d, 2d * perSecond);
                PlaybackProgress = ProgressMotion.From(song, shown, now, rate, perSecond);
            }
        }
        else
        {
            _lastNotedProgress = fraction;
            PlaybackProgress = ProgressMotion.From(song, fraction, now, perSecond, perSecond);
        }
        PlaybackProgressChanged?.Invoke();
    }

    private void RunProgressLineOn(ProgressMotion motion)
    {
        motion = motion with { RunUntil = Stopwatch.GetTimestamp() + ProgressMotion.CoastTicks };
        PlaybackProgress = motion;
        PlaybackProgressChanged?.Invoke();
    }

    /// <summary>
    /// The progress timer's tick: the line follows REAPER's playhead through the current song.
    /// An unchanged position between REAPER's reports keeps the line running on; with no fresh
    /// position it coasts to a halt.
    /// </summary>
    private void UpdateProgressLine()
    {
        if (!IsPlaying || CurrentSong is not { IsNoteRow: false } song
            || SongLengthFrames(song) is not { } length || length <= 0)
        {
            ClearProgressLine();
            return;
        }
        if (PositionElapsedFrames() is not { } elapsed) return;
        double fraction = Math.Clamp((double)elapsed / length, 0d, 1d);
        if (PlaybackProgress is { } motion && motion.Song == song.Id && _lastNotedProgress == fraction)
            RunProgressLineOn(motion);
        else
            NoteProgress(song.Id, fraction, FramesPerSecond / (double)length);
    }

    private void ClearProgressLine()
    {
        _lastNotedProgress = null;
        // Cleared even without a line, so the next report starts a fresh motion.
        if (PlaybackProgress is null)
        {
            return;
        }
        PlaybackProgress = null;
        PlaybackProgressChanged?.Invoke();
    }

    private void StopPlaybackTicker()
    {
        _startingIn = null;
        _playbackTimer?.Stop();
        _playbackTimer = null;
        _progressTimer?.Stop();
        _progressTimer = null;
        _playbackStartDate = null;
        PlaybackElapsedSeconds = null;
        PlaybackReachedSeconds = null;
        ClearProgressLine();
        _lastElapsedFrames = null;
        _repeatedFrames = 0;
        _lastPositionalFrames = null;
    }

    private void PlaybackTick()
    {
        if (!IsPlaying)
        {
            return;
        }
        // While navigating, the start time keeps moving forward. This restarts both the fallback
        // clock and the 3 s wait before judging.
        if (_pendingNavigations > 0)
        {
            _playbackStartDate = DateTime.UtcNow;
        }
        int? positional = PositionElapsedFrames();
        CountLoopWrap(positional);
        int? reached = ReachedFrames();
        int? elapsed = positional is { } frames
            ? frames + _repeatedFrames
            : FallbackElapsedFrames();
        if (elapsed is { } current)
        {
            _lastElapsedFrames = current;
        }
        // Elapsed and reached seconds are published at most once per wall-clock second.
        long second = WallSecond.Now();
        if (second != _lastPublishedRowSecond)
        {
            _lastPublishedRowSecond = second;
            // Integer division truncates to whole seconds; a null elapsed publishes null.
            int? elapsedSeconds = elapsed / FramesPerSecond;
            if (PlaybackElapsedSeconds != elapsedSeconds)
            {
                PlaybackElapsedSeconds = elapsedSeconds;
            }
            if (reached is { } reachedFrames)
            {
                int reachedSeconds = reachedFrames / FramesPerSecond;
                if (PlaybackReachedSeconds != reachedSeconds)
                {
                    PlaybackReachedSeconds = reachedSeconds;
                }
            }
        }
        // The link is judged only after 3 s of undisturbed playback.
        if (!Scanning && Midi is { } link && _pendingNavigations == 0
            && _playbackStartDate is { } started
            && (DateTime.UtcNow - started).TotalSeconds >= 3d)
        {
            link.JudgeWhilePlaying();
        }
        UpdateLoopState();
        UpdateHandover();
        UpdatePendingLaunch();
        UpdateQueueAfterLoop(false);
        CountInTick();
        SectionLaunchTick();
        SectionQueueTick();
        if (StopAtEndDue())
        {
            StopAtSongEnd();
        }
    }

    private int? ReachedFrames()
    {
        int? positional = PositionElapsedFrames();
        // Once a loop has run, the wall-clock fallback would overcount, so reached time comes only
        // from the transport position.
        if (!_loopedThisRun)
        {
            return positional ?? FallbackElapsedFrames();
        }
        return positional;
    }

    /// <summary>
    /// A handover from this song to the next is under way, so its end runs on into the next
    /// song rather than stopping.
    /// </summary>
    private bool HandoverApplies(VelteVo.Reaper.Model.Song song) => _handover is { } h && h.SongId == song.Id;

    private bool StopAtEndDue()
    {
        // While the pairing gate holds, a song is never stopped at its end.
        if (PairingGate.IsGating)
        {
            return false;
        }
        if (!IsPlaying || Scanning || _pendingNavigations != 0
            || CurrentLoop is not null
            || CurrentSong is not { StopAtEnd: true } song)
        {
            return false;
        }
        // The position has not updated since play was pressed, so it may still describe the
        // previous song.
        if (Midi is { } link && link.PositionUpdatedAt <= _lastPlayAt)
        {
            return false;
        }
        if (HandoverApplies(song))
        {
            return false;
        }
        // An end locator, when it can be judged, decides alone; the song length is used only
        // without one.
        if (ReachedEndLocator(song) is { } atLocator)
        {
            return EndCrossed(song, atLocator);
        }
        if (SongLengthFrames(song) is not { } length)
        {
            return false;
        }
        if (PositionElapsedFrames() is { } elapsed)
        {
            return EndCrossed(song, elapsed >= length);
        }
        // The wall-clock estimate is trusted only while no loop has run in this playback.
        if (!_loopedThisRun && FallbackElapsedFrames() is { } fallback)
        {
            return fallback >= length;
        }
        return false;
    }

    /// <summary>
    /// The end counts only once the song was seen before it, so a song that
    /// starts past its end does not stop at once.
    /// </summary>
    private bool EndCrossed(VelteVo.Reaper.Model.Song song, bool atEnd)
    {
        if (!atEnd)
        {
            // Seeing the song before its end arms the crossing for this song only. A song that
            // starts already past its end never stops at once.
            _endCrossingArmedFor = song.Id;
            return false;
        }
        return _endCrossingArmedFor == song.Id;
    }

    private bool? ReachedEndLocator(VelteVo.Reaper.Model.Song song)
    {
        if (Midi is not { } link || !link.ReceivedRecently(2d))
        {
            return null;
        }
        if (link.PositionUpdatedAt <= _lastPlayAt)
        {
            return null;
        }
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil)
        {
            return null;
        }
        if (link.PositionSeconds is not { } position)
        {
            return null;
        }
        if (EndLocatorSeconds(song) is not { } end)
        {
            return null;
        }
        return position >= end;
    }

    private void CountLoopWrap(int? positional)
    {
        if (positional is not { } frames)
        {
            return;
        }
        try
        {
            if (CurrentLoop is null && !_loopedThisRun)
            {
                return;
            }
            // The position went backwards, so the loop wrapped. The jump is added to the repeated
            // frames so that elapsed keeps growing. Example: last 1200, now 300 adds 900.
            if (_lastPositionalFrames is { } last && frames < last)
            {
                _repeatedFrames += last - frames;
                ShowTimer.AddLooped((last - frames) / (double)FramesPerSecond);
            }
        }
        finally
        {
            // Recorded even when no loop is counted, so the first wrap after a loop starts is
            // measured against a fresh position.
            _lastPositionalFrames = frames;
        }
    }

    private int? PositionElapsedFrames()
    {
        if (Midi is not { } link || !link.ReceivedRecently(2d))
        {
            return null;
        }
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil)
        {
            return null;
        }
        if (link.PositionClocks is not { } clocks || CurrentSong is not { } song)
        {
            return null;
        }
        // Before the song's start there is no positional elapsed time.
        if (SongStartFrames(song) is not { } start || clocks < start)
        {
            return null;
        }
        return clocks - start;
    }

    private int? FallbackElapsedFrames()
    {
        // After a loop the wall clock no longer matches the song, so the last known elapsed value
        // is held instead.
        if (_loopedThisRun)
        {
            return _lastElapsedFrames;
        }
        if (_playbackStartDate is not { } started)
        {
            return null;
        }
        // Never negative, even if the clock steps back.
        return Math.Max(0, (int)((DateTime.UtcNow - started).TotalSeconds * FramesPerSecond));
    }

    public IReadOnlyDictionary<string, SectionLyrics> Lyrics => _lyrics;

    /// <summary>
    /// Swaps in new lyrics and raises a change, but only when they differ
    /// from the ones held.
    /// </summary>
    private void ReplaceLyrics(Dictionary<string, SectionLyrics> lyrics)
    {
        if (SectionLyrics.Same(lyrics, _lyrics)) return;
        _lyrics = lyrics;
        Raise(nameof(Lyrics));
    }

    /// <summary>
    /// Keys in a project file are "songGUID:marker". The GUID part is
    /// upper-cased so it matches LyricsKey; entries without a GUID part or
    /// without lyrics are dropped.
    /// </summary>
    private static Dictionary<string, SectionLyrics> LyricsFromFile(
        Dictionary<string, SectionLyrics>? file)
    {
        Dictionary<string, SectionLyrics> result = new();
        if (file is null)
        {
            return result;
        }
        foreach ((string key, SectionLyrics value) in file)
        {
            int colon = key.IndexOf(':');
            if (colon > 0 && value is not null)
            {
                // The slice from the colon on keeps the colon and marker. A key without a colon,
                // or starting with one, is dropped.
                result[key[..colon].ToUpperInvariant() + key[colon..]] = value;
            }
        }
        return result;
    }

    /// <summary>
    /// Upper-case "D" format, the same shape LyricsFromFile gives file keys.
    /// </summary>
    public static string LyricsKey(Guid song, int marker)
        => $"{song.ToString("D").ToUpperInvariant()}:{marker}";

    // The section these lyrics belong to right now. While playing, the
    // section follows the transport. While the playhead is outside the song,
    // the section last shown for it stays, or else its first section.
    public string LyricsKey(VelteVo.Reaper.Model.Song song)
    {
        var sections = ArrangementSections(song);
        int marker;
        if (sections.Count > 1)
        {
            if (IsPlaying)
            {
                int playing = JumpingSectionMarker
                    ?? LiveSectionMarker(song) ?? sections[0].Id;
                if (PlayheadOutside(song))
                {
                    // A held section is reused only if it was shown for this song.
                    marker = _lyricsShown is ({ } shown, var held) && shown == song.Id
                        ? held
                        : sections[0].Id;
                }
                else
                {
                    marker = playing;
                    // Remembered so the section stays on screen once the playhead leaves the song.
                    _lyricsShown = (song.Id, playing);
                }
            }
            else
            {
                marker = CuedMarker(song) ?? sections[0].Id;
            }
        }
        else
        {
            // With one section or none there is nothing to follow, so the key is fixed.
            marker = sections.Count == 1 ? sections[0].Id : OpeningId(song);
        }
        return LyricsKey(song.Id, marker);
    }

    // Whether the transport sits before the song's start or past its end, by
    // a small margin either side. During a section jump, a count-in or a
    // start-in for this song, or without a fresh position, it reports inside.
    private bool PlayheadOutside(VelteVo.Reaper.Model.Song song)
    {
        if (JumpingSectionMarker is not null
            || _countingIn is { Song: var inId } && inId == song.Id
            || _startingIn is { } starting && starting.Item1 == song.Id)
        {
            return false;
        }
        if (Midi is not { } link || link.PositionUpdatedAt <= _lastPlayAt
            || link.PositionSeconds is not { } position)
        {
            return false;
        }
        if (SongStartSeconds(song) is not { } start)
        {
            return false;
        }
        // A 5 ms margin either side so the boundaries themselves count as inside.
        if (position < start - 0.005)
        {
            return true;
        }
        return EndSeconds(song) is { } end && position >= end + 0.005;
    }

    public SectionLyrics? LyricsEntry(string key)
        => _lyrics.GetValueOrDefault(key);

    /// <summary>
    /// Lyrics are edited only in Check mode and never while the listener
    /// lock is on.
    /// </summary>
    private bool LyricsEditable
        => !ListenerLocked
           && CurrentMode == Mode.Check;

    private void StoreLyrics(string key, SectionLyrics? entry)
    {
        // Works on a copy. ReplaceLyrics compares against _lyrics, so changing it in place would
        // make the change look like no change.
        var lyrics = new Dictionary<string, SectionLyrics>(_lyrics);
        if (entry is null)
        {
            lyrics.Remove(key);
        }
        else
        {
            lyrics[key] = entry;
        }
        ReplaceLyrics(lyrics);
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Stores the typed words of a section, keeping its scale. Typing on in
    /// the same section counts as one undo step.
    /// </summary>
    public void SetLyrics(string key, byte[] rtf, string align)
    {
        if (!LyricsEditable)
        {
            return;
        }
        SectionLyrics entry = new(rtf, align,
            _lyrics.GetValueOrDefault(key)?.Scale);
        if (SectionLyrics.Same(entry, _lyrics.GetValueOrDefault(key)))
        {
            return;
        }
        // Only a new key or a different kind of edit opens a new undo step. Continued typing in
        // one section merges into the open one.
        if (_lyricsUndoSession is not ({ } lastKey, var lastSession)
            || lastKey != key
            || lastSession != LyricsKeys.TypingSession)
        {
            RecordUndo(false);
        }
        _lyricsUndoSession = (key, LyricsKeys.TypingSession);
        StoreLyrics(key, entry);
    }

    public void SetLyricsAlign(string key, string align)
    {
        if (!LyricsEditable)
        {
            return;
        }
        SectionLyrics? current = _lyrics.GetValueOrDefault(key);
        SectionLyrics entry = new(current?.Rtf ?? [], align, current?.Scale);
        if (SectionLyrics.Same(entry, current))
        {
            return;
        }
        RecordUndo(false);
        StoreLyrics(key, entry);
    }

    public void SetLyricsScale(string key, double scale, string align)
    {
        if (!LyricsEditable)
        {
            return;
        }
        SectionLyrics? current = _lyrics.GetValueOrDefault(key);
        // An existing alignment wins over the one passed in.
        SectionLyrics entry = new(current?.Rtf ?? [], current?.Align ?? align, scale);
        if (SectionLyrics.Same(entry, current))
        {
            return;
        }
        RecordUndo(false);
        StoreLyrics(key, entry);
    }

    public void ClearLyricsScale(string key)
    {
        // Nothing to undo or store when the section has no scale.
        if (!LyricsEditable
            || _lyrics.GetValueOrDefault(key) is not { Scale: not null } current)
        {
            return;
        }
        RecordUndo(false);
        StoreLyrics(key, new SectionLyrics(current.Rtf, current.Align, null));
    }

    /// <summary>
    /// A duplicated song inherits the original's lyrics, re-keyed to the copy.
    /// </summary>
    private void CopyLyrics(Guid source, Guid copy)
    {
        // The key for marker 0 minus its last character, i.e. "GUID:", which matches every section
        // of the song.
        string prefix = LyricsKey(source, 0)[..^1];
        List<KeyValuePair<string, SectionLyrics>> own = _lyrics
            .Where(p => p.Key.StartsWith(prefix, System.StringComparison.Ordinal))
            .ToList();
        if (own.Count == 0)
        {
            return;
        }
        Dictionary<string, SectionLyrics> lyrics = new(_lyrics);
        string stem = LyricsKey(copy, 0)[..^1];
        foreach ((string key, SectionLyrics entry) in own)
        {
            // Keeps the marker part, so each section maps to the same section of the copy.
            lyrics[stem + key[prefix.Length..]] = entry;
        }
        ReplaceLyrics(lyrics);
    }

    /// <summary>
    /// When a change gives a song another first section, the words filed under
    /// the old first section move to the new one, unless the new one already
    /// has words of its own.
    /// </summary>
    private void CarryFirstSectionLyrics(VelteVo.Reaper.Model.Song before,
        VelteVo.Reaper.Model.Song after)
    {
        int from = FirstSectionId(before);
        int to = FirstSectionId(after);
        if (from == to)
        {
            return;
        }
        string key = LyricsKey(after.Id, from);
        string otherKey = LyricsKey(after.Id, to);
        if (LyricsRtf.HasWords(_lyrics.GetValueOrDefault(otherKey))
            || !_lyrics.TryGetValue(key, out SectionLyrics? entry))
        {
            return;
        }
        var lyrics = new Dictionary<string, SectionLyrics>(_lyrics)
        {
            [otherKey] = entry
        };
        lyrics.Remove(key);
        ReplaceLyrics(lyrics);
    }

    /// <summary>
    /// For every song whose old first section is no longer among its sections,
    /// the words filed under it move to the song's new first section, unless
    /// that one already has words of its own.
    /// </summary>
    private void CarryFirstSectionLyrics(Dictionary<Guid, int> before)
    {
        // Without any lyrics there is nothing to carry.
        if (_lyrics.Count == 0)
        {
            return;
        }
        Dictionary<string, SectionLyrics> lyrics = new(_lyrics);
        foreach (VelteVo.Reaper.Model.Song song in Songs)
        {
            if (song.IsNoteRow || !before.TryGetValue(song.Id, out int oldFirst))
            {
                continue;
            }
            var after = ArrangementSections(song);
            int newFirst = after.Count > 0 ? after[0].Id : OpeningId(song);
            // Words move only when the old first section has disappeared from the song.
            if (newFirst == oldFirst || after.Any(s => s.Id == oldFirst))
            {
                continue;
            }
            string key = LyricsKey(song.Id, oldFirst);
            string otherKey = LyricsKey(song.Id, newFirst);
            if (LyricsRtf.HasWords(lyrics.GetValueOrDefault(otherKey))
                || !lyrics.TryGetValue(key, out SectionLyrics? entry))
            {
                continue;
            }
            lyrics[otherKey] = entry;
            lyrics.Remove(key);
        }
        ReplaceLyrics(lyrics);
    }
}
