using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core
{
    public sealed partial class SongStore : Observable
    {
        private void PlaybackTick()
        {
            if (!IsPlaying)
                return;
            // While navigations are pending, the play instant keeps moving to now. The fallback
            // count stays near zero, and the three-second wait before judging starts from the last
            // pending tick.
            if (_pendingNavigations > 0)
                _playbackStartDate = DateTime.UtcNow;
            int? positional = PositionElapsedFrames();
            // Must run before elapsed is computed below, since it grows _repeatedFrames. For
            // example, a wrap from 900 back to 300 adds 600, so the next elapsed is 300 + 600 =
            // 900 and keeps counting up instead of dropping.
            CountLoopWrap(positional);
            // Reached leaves out _repeatedFrames: it is how far into the song the playhead got,
            // not how long the run has played. After a loop it uses the position only, because the
            // fallback would then return looped time.
            int? reached = ReachedFrames();
            int? elapsed = positional.HasValue ? positional.Value + _repeatedFrames : FallbackElapsedFrames();
            if (elapsed.HasValue)
                _lastElapsedFrames = elapsed.Value;
            long second = WallSecond.Now();
            // Rows are published once per wall-clock second. Elapsed frames above are still kept
            // on every tick.
            if (second != _lastPublishedRowSecond)
            {
                _lastPublishedRowSecond = second;
                // Integer division drops the part of a second still in progress.
                int? elapsedSeconds = elapsed.HasValue ? elapsed.Value / FramesPerSecond : (int?)null;
                if (PlaybackElapsedSeconds != elapsedSeconds)
                    PlaybackElapsedSeconds = elapsedSeconds;
                if (reached.HasValue)
                {
                    int reachedSeconds = reached.Value / FramesPerSecond;
                    if (PlaybackReachedSeconds != reachedSeconds)
                        PlaybackReachedSeconds = reachedSeconds;
                }
            }
            if (!Scanning)
            {
                LiveSync midi = Midi;
                if (midi != null && _pendingNavigations == 0
                    && _playbackStartDate is DateTime start
                    && (DateTime.UtcNow - start).TotalSeconds >= 3.0)
                {
                    midi.JudgeWhilePlaying();
                }
            }
            // Loop state is updated before the stop check. A release in UpdateLoopState clears
            // CurrentLoop, and StopAtEndDue then applies in this same tick.
            UpdateLoopState();
            UpdateHandover();
            UpdatePendingLaunch();
            CountInTick();
            LearnMeterTick();
            SectionLaunchTick();
            SectionQueueTick();
            UpdateQueueAfterLoop(false);
            if (StopAtEndDue())
                StopAtSongEnd();
        }

        private int? ReachedFrames()
        {
            int? positional = PositionElapsedFrames();
            if (!_loopedThisRun)
                return positional.HasValue ? positional : FallbackElapsedFrames();
            return positional;
        }

        /// The one stop check of every signal.
        private bool StopAtEndDue()
        {
            if (PairingGate.IsGating)
                return false;
            if (!IsPlaying || Scanning || _pendingNavigations != 0 || CurrentLoop.HasValue)
                return false;
            if (!(CurrentSong is Song song) || !song.StopAtEnd)
                return false;
            if (HandoverApplies(song))
                return false;
            bool? atEnd = ReachedEndLocator(song);
            if (atEnd.HasValue)
                return EndCrossed(song, atEnd.Value);
            int? total = SongLengthFrames(song);
            if (!total.HasValue)
                return false;
            int? elapsed = PositionElapsedFrames();
            if (elapsed.HasValue)
                return EndCrossed(song, elapsed.Value >= total.Value);
            // After a loop the fallback returns the last elapsed value, which includes repeated
            // frames. Comparing that with the song length could stop early, so it is skipped.
            if (!_loopedThisRun)
            {
                int? fallback = FallbackElapsedFrames();
                // This count from the play instant stops on reaching the length directly. It needs
                // no crossing, unlike the two checks above.
                if (fallback.HasValue)
                    return fallback.Value >= total.Value;
            }
            return false;
        }

        /// The boundary fires on a crossing: a poll that finds the playhead at the end
        /// after having been behind it inside this run. Getting there from outside -
        /// a jump, a switch - never fires.
        private bool EndCrossed(Song song, bool atEnd)
        {
            // Any poll before the end arms the crossing for this song. Firing does not disarm it.
            // Only ResetPlaybackRun clears it.
            if (!atEnd)
            {
                _endCrossingArmedFor = song.Id;
                return false;
            }
            // An arming left from another song never matches. Switching songs at or past the end
            // cannot fire until a poll sees the new song before its end.
            return _endCrossingArmedFor.HasValue && _endCrossingArmedFor.Value == song.Id;
        }

        /// Whether Live's playhead has reached the song's end locator. Null when that
        /// can't be read; the caller falls back to frame math.
        private bool? ReachedEndLocator(Song song)
        {
            if (!(song.LengthEndMarker is int endMarker))
                return null;
            LiveSync midi = Midi;
            // Live only, and with a current beat: a read more than two seconds old is
            // the last value held while the transport is stopped.
            if (midi == null || !midi.ReceivedRecently(2.0))
                return null;
            // The re-entry blackout: no position read passes it.
            if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil)
                return null;
            double? beats = midi.PositionBeats;
            if (!beats.HasValue)
                return null;
            double? endBeats = LocatorBeats(endMarker);
            if (!endBeats.HasValue)
                return null;
            double? startBeats = LocatorBeats(song.Marker);
            if (!startBeats.HasValue)
                return null;
            // An end at or before the start cannot be crossed. Returning null hands over to frame
            // math, which rejects the same markers in SongLengthFrames.
            if (endBeats.Value <= startBeats.Value)
                return null;
            return beats.Value >= endBeats.Value;
        }

        private void CountLoopWrap(int? positional)
        {
            if (!positional.HasValue)
                return;
            int curr = positional.Value;
            // The previous position is stored even on the early return. The first wrap after a
            // loop engages is then measured from a current reading, not from a stale one.
            try
            {
                // Wraps count only while a loop is set or has engaged this run. A backward jump in
                // a plain run adds nothing.
                if (!CurrentLoop.HasValue && !_loopedThisRun)
                    return;
                if (_lastPositionalFrames is int prev && curr < prev)
                {
                    _repeatedFrames += prev - curr;
                    ShowTimer.AddLooped((prev - curr) / (double)FramesPerSecond);
                }
            }
            finally
            {
                _lastPositionalFrames = curr;
            }
        }

        /// Live's position clock this run, in frames from the song's start marker.
        /// Null whenever the read is stale, blacked out, or before the marker, and the
        /// caller counts up from the play instant.
        private int? PositionElapsedFrames()
        {
            LiveSync midi = Midi;
            if (midi == null || !midi.ReceivedRecently(2.0))
                return null;
            // A suppressed re-entry shows no position either.
            if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil)
                return null;
            int? clocks = midi.PositionClocks;
            if (!clocks.HasValue || !(CurrentSong is Song song))
                return null;
            // Before the start marker there is no elapsed value, rather than a negative one.
            if (!MarkerPositions.TryGetValue(song.Marker, out int startFrames) || clocks.Value < startFrames)
                return null;
            return clocks.Value - startFrames;
        }

        /// Elapsed frames from the play instant, null before the first count - the
        /// fallback when no position has arrived yet this run. A run that has looped
        /// keeps the frame it last reached instead.
        private int? FallbackElapsedFrames()
        {
            if (_loopedThisRun)
                return _lastElapsedFrames;
            if (!(_playbackStartDate is DateTime start))
                return null;
            // Clamped at zero for a play instant that lies in the future. The cast truncates
            // toward zero.
            return Math.Max(0, (int)((DateTime.UtcNow - start).TotalSeconds * FramesPerSecond));
        }

        // ----- Per-section lyrics -----

        public IReadOnlyDictionary<string, SectionLyrics> Lyrics
        {
            get { return _lyrics; }
        }

        private void ReplaceLyrics(Dictionary<string, SectionLyrics> lyrics)
        {
            if (SectionLyrics.Same(lyrics, _lyrics))
                return;
            _lyrics = lyrics;
            Raise("Lyrics");
        }

        /// Per-cue content as loaded from a file, with each key's song part upper-cased
        /// to match LyricsKey; entries without a song part or content are dropped.
        private static Dictionary<string, SectionLyrics> LyricsFromFile(Dictionary<string, SectionLyrics> file)
        {
            var result = new Dictionary<string, SectionLyrics>();
            if (file == null)
                return result;
            foreach (var (key, entry) in file)
            {
                int colon = key.IndexOf(':');
                if (colon > 0 && entry != null)
                {
                    // The song part is upper-cased and the rest is kept, colon included: "abc:12"
                    // becomes "ABC:12". Keys that start with a colon or have none are dropped. Two
                    // keys that differ only in case collapse into one, and the last one wins.
                    result[key.Substring(0, colon).ToUpperInvariant()
                           + key.Substring(colon, key.Length - colon)] = entry;
                }
            }
            return result;
        }

        /// The key of a song's cue in the lyrics table.
        public static string LyricsKey(Guid song, int marker)
        {
            // The "D" format writes lowercase hex, so it is upper-cased to match keys loaded by
            // LyricsFromFile.
            return $"{song.ToString("D").ToUpperInvariant()}:{marker}";
        }

        /// The key a player's display and edit land at: while playing, the arrangement
        /// section under the playhead; stopped, the cued section.
        public string LyricsKey(Song song)
        {
            IReadOnlyList<ArrangementBarSection> sections = ArrangementSections(song);
            int cue;
            // With zero or one section, the key does not depend on the playhead.
            if (sections.Count <= 1)
            {
                cue = sections.Count == 1 ? sections[0].Id : song.Marker;
            }
            else if (IsPlaying)
            {
                // The section launched is the one showing; until it is playing, the playhead's.
                int live = JumpingSectionMarker ?? LiveSectionMarker(song) ?? sections[0].Id;
                if (PlayheadOutside(song))
                {
                    // Outside the span the box keeps the section it showed.
                    cue = _lyricsShown is (Guid shownSong, int shownMarker) && shownSong == song.Id
                        ? shownMarker
                        : sections[0].Id;
                }
                else
                {
                    cue = live;
                    // Remembered so that a playhead leaving the span keeps showing this section.
                    _lyricsShown = (song.Id, live);
                }
            }
            else
            {
                cue = CuedMarker(song) ?? sections[0].Id;
            }
            return LyricsKey(song.Id, cue);
        }

        /// Outside the span: before its start cue, or past its end locator.
        private bool PlayheadOutside(Song song)
        {
            if (JumpingSectionMarker.HasValue
                || _countingIn?.Song == song.Id
                || _startingIn?.Item1 == song.Id)
                return false;
            LiveSync midi = Midi;
            // A position not refreshed since the last play belongs to an earlier state, so the
            // playhead counts as inside.
            if (midi == null || midi.PositionUpdatedAt <= _lastPlayAt)
                return false;
            double? beats = midi.PositionBeats;
            if (!beats.HasValue)
                return false;
            double? start = LocatorBeats(song.Marker);
            if (!start.HasValue)
                return false;
            // LoopEnter beats of slack on both sides keep the box from flipping at the edges.
            if (beats.Value < start.Value - LoopEnter)
                return true;
            double? end = EndLocatorBeats(song) ?? SongEndBeatsByLength(song);
            if (end.HasValue)
                return beats.Value >= end.Value + LoopEnter;
            return false;
        }

        public SectionLyrics LyricsEntry(string key)
        {
            return _lyrics.GetValueOrDefault(key);
        }

        private bool LyricsEditable
        {
            get { return !ListenerLocked && CurrentMode == Mode.Check; }
        }

        /// One place for a stored edit: copies the collection and seals it once.
        private void StoreLyrics(string key, SectionLyrics entry)
        {
            // Copy on write: the published dictionary is never changed in place, so whatever a
            // reader got from Lyrics stays fixed.
            var updated = new Dictionary<string, SectionLyrics>(_lyrics);
            if (entry == null)
                updated.Remove(key);
            else
                updated[key] = entry;
            ReplaceLyrics(updated);
            HasUnsavedChanges = true;
        }

        public void SetLyrics(string key, byte[] rtf, string align)
        {
            if (!LyricsEditable)
                return;
            // Typing keeps the entry's existing scale.
            var entry = new SectionLyrics(rtf, align, _lyrics.GetValueOrDefault(key)?.Scale);
            if (SectionLyrics.Same(entry, _lyrics.GetValueOrDefault(key)))
                return;
            // One undo record per typing session per key. Typing into another key, or in a new
            // session, records a fresh undo first.
            if (!(_lyricsUndoSession is (string sessionKey, int session)
                  && sessionKey == key && session == LyricsKeys.TypingSession))
            {
                RecordUndo(false);
            }
            _lyricsUndoSession = (key, LyricsKeys.TypingSession);
            StoreLyrics(key, entry);
        }

        /// An alignment switch is a choice, not typing.
        public void SetLyricsAlign(string key, string align)
        {
            if (!LyricsEditable)
                return;
            SectionLyrics current = _lyrics.GetValueOrDefault(key);
            // With no stored entry, the alignment is saved with empty content.
            var entry = new SectionLyrics(current?.Rtf ?? Array.Empty<byte>(), align, current?.Scale);
            if (SectionLyrics.Same(entry, current))
                return;
            RecordUndo(false);
            StoreLyrics(key, entry);
        }

        public void SetLyricsScale(string key, double scale, string align)
        {
            if (!LyricsEditable)
                return;
            SectionLyrics current = _lyrics.GetValueOrDefault(key);
            // A bare scale rides with no words.
            var entry = new SectionLyrics(current?.Rtf ?? Array.Empty<byte>(), current?.Align ?? align, scale);
            if (SectionLyrics.Same(entry, current))
                return;
            RecordUndo(false);
            StoreLyrics(key, entry);
        }

        public void ClearLyricsScale(string key)
        {
            if (!LyricsEditable)
                return;
            SectionLyrics current = _lyrics.GetValueOrDefault(key);
            if (current == null || !current.Scale.HasValue)
                return;
            RecordUndo(false);
            StoreLyrics(key, new SectionLyrics(current.Rtf, current.Align, null));
        }

        private void CopyLyrics(Guid source, Guid copy)
        {
            string sourceKey = LyricsKey(source, 0);
            // Dropping the one-character marker "0" leaves the song prefix, "GUID:".
            string prefix = sourceKey.Substring(0, sourceKey.Length - 1);
            List<KeyValuePair<string, SectionLyrics>> moved =
                _lyrics.Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            if (moved.Count == 0)
                return;
            var updated = new Dictionary<string, SectionLyrics>(_lyrics);
            string copyKey = LyricsKey(copy, 0);
            string newPrefix = copyKey.Substring(0, copyKey.Length - 1);
            // Copied entries overwrite any the copy already had under the same key.
            foreach (var (key, value) in moved)
                updated[newPrefix + key.Substring(prefix.Length)] = value;
            ReplaceLyrics(updated);
        }

        private void CarryFirstSectionLyrics(Song before, Song after)
        {
            IReadOnlyList<ArrangementBarSection> beforeSections = ArrangementSections(before);
            int oldFirst = beforeSections != null && beforeSections.Count > 0 ? beforeSections[0].Id : before.Marker;
            IReadOnlyList<ArrangementBarSection> afterSections = ArrangementSections(after);
            int newFirst = afterSections != null && afterSections.Count > 0 ? afterSections[0].Id : after.Marker;
            if (oldFirst == newFirst)
                return;
            // Both keys use the new song's id. The entry moves only if the new first-section key
            // has no words yet.
            string oldKey = LyricsKey(after.Id, oldFirst);
            string newKey = LyricsKey(after.Id, newFirst);
            if (LyricsRtf.HasWords(_lyrics.GetValueOrDefault(newKey)) || !_lyrics.TryGetValue(oldKey, out SectionLyrics value))
                return;
            var updated = new Dictionary<string, SectionLyrics>(_lyrics);
            updated[newKey] = value;
            updated.Remove(oldKey);
            ReplaceLyrics(updated);
        }

        private void RekeyLyrics(IReadOnlyDictionary<int, int> moved)
        {
            if (moved.Count == 0 || _lyrics.Count == 0)
                return;
            var updated = new Dictionary<string, SectionLyrics>();
            var rekeyed = new List<(string Key, int Old, SectionLyrics Value)>();
            foreach (var (key, value) in _lyrics)
            {
                int colon = key.IndexOf(':');
                // A key whose marker is not a number, or is not in moved, is kept unchanged.
                if (colon >= 0
                    && int.TryParse(key.Substring(colon + 1, key.Length - colon - 1), out int old)
                    && moved.TryGetValue(old, out int target))
                {
                    // Moved entries are written after the unmoved ones. With moved {3 -> 5}, the
                    // entry at "X:3" replaces an existing "X:5".
                    rekeyed.Add((key.Substring(0, colon + 1) + target.ToString(), old, value));
                }
                else
                {
                    updated[key] = value;
                }
            }
            // Applied from the highest old marker down, so where two land on one key the lower one's entry stays.
            foreach (var entry in rekeyed.OrderByDescending(e => e.Old))
                updated[entry.Key] = entry.Value;
            ReplaceLyrics(updated);
        }

        // ----- Plugin metronome -----

        public bool? PluginMetronome
        {
            get { return _pluginMetronome; }
            private set
            {
                // Null means not found yet. Only a change raises events.
                if (_pluginMetronome == value)
                    return;
                _pluginMetronome = value;
                Raise("PluginMetronome");
                // MetronomeOn is raised too, because it follows this value.
                Raise("MetronomeOn");
            }
        }

        public bool PluginCountIn
        {
            get { return _pluginCountIn; }
            private set
            {
                if (_pluginCountIn == value)
                    return;
                _pluginCountIn = value;
                Raise("PluginCountIn");
            }
        }

        private void StartPluginWatch()
        {
            // Starting twice is a no-op, so the plugin is started only once.
            if (_pluginTimer != null)
                return;
            MetronomePlugin.Shared.Start("live");
            _pluginTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
            _pluginTimer.Tick += (_, _) => PluginMetronome = MetronomePlugin.Shared.FoundOn;
            _pluginTimer.Start();
        }

        private void StopPluginWatch()
        {
            _pluginTimer?.Stop();
            _pluginTimer = null;
            MetronomePlugin.Shared.Stop();
        }

        private void UpdateLoopState()
        {
            if (!(CurrentLoop is LoopRun loop) || !IsPlaying)
                return;
            // Only while Live is answering: a leftover position from a dead link would hold
            // the run at its last reading.
            LiveSync midi = Midi;
            if (midi == null || !midi.ReceivedRecently(2.0))
                return;
            double? position = midi.PositionBeats;
            // A delivery from the handover or re-entry transition is not this run's position.
            if (!position.HasValue || _pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil)
                return;
            double beats = position.Value;
            // A delivery past either edge is the player's own jump: release, and
            // the next play is normal.
            if (beats > loop.EndBeats + LoopEdge || (loop.Engaged && beats < loop.StartBeats - LoopEdge))
            {
                ReleaseLoop();
                return;
            }
            // Engages up to LoopEnter beats before the start, so a playhead arriving slightly
            // early already counts as looping.
            if (!loop.Engaged && beats >= loop.StartBeats - LoopEnter)
            {
                loop = loop with { Engaged = true };   // mid-span entry: the run is looping
                CurrentLoop = loop;
                _loopedThisRun = true;
            }
        }

        public int? SetLengthSeconds
        {
            get
            {
                // Null if any enabled song that is not a note row has no length. Also null when no
                // such songs exist, instead of zero.
                int sum = 0;
                int counted = 0;
                foreach (Song song in Songs)
                {
                    if (!song.IsNoteRow && song.Enabled)
                    {
                        int? seconds = SongLengthSeconds(song);
                        if (!seconds.HasValue)
                            return null;
                        sum += seconds.Value;
                        counted++;
                    }
                }
                if (counted <= 0)
                    return null;
                return sum;
            }
        }

        public int? SongLengthFrames(Song song)
        {
            // An end marker takes precedence over a stated length. A missing or non-forward marker
            // gives null and does not fall back to the stated length.
            if (song.LengthEndMarker is int endMarker)
            {
                if (!MarkerPositions.TryGetValue(song.Marker, out int start))
                    return null;
                if (!MarkerPositions.TryGetValue(endMarker, out int endFrames) || endFrames <= start)
                    return null;
                return endFrames - start;
            }
            int? seconds = song.LengthSeconds;
            if (!seconds.HasValue)
                return null;
            return seconds.Value * FramesPerSecond;
        }

        /// Whole seconds, rounded away from zero, for the timeline.
        public int? SongLengthSeconds(Song song)
        {
            int? frames = SongLengthFrames(song);
            if (!frames.HasValue)
                return null;
            // For example, 45 frames give 1.5, which rounds to 2.
            return (int)Math.Round(frames.Value / (double)FramesPerSecond, MidpointRounding.AwayFromZero);
        }

        /// Stop at End needs a song that plays and has a duration to stop at.
        public bool CanStopAtEnd(Song song)
        {
            return !song.NoPlayback && song.HasDuration;
        }

        /// Start the pass: reset the run state.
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

        /// Anything that begins or re-bases a pass. The ticker is stopped first, so a
        /// stale run never keeps reading.
        private void StartPlaybackTicker()
        {
            ResetPlaybackRun();
            // The old timer is stopped before it is replaced, so two tickers never run together.
            _playbackTimer?.Stop();
            _playbackTimer = new DispatcherTimer(DispatcherPriority.Send) { Interval = PlaybackTickInterval };
            _playbackTimer.Tick += (_, _) => PlaybackTick();
            _playbackTimer.Start();
            // The progress timer always runs: the line's drawing decision lives
            // in its handler, not in a ticker lifecycle that every scenario must get right.
            _progressTimer?.Stop();
            _progressTimer = new DispatcherTimer(DispatcherPriority.Send) { Interval = ProgressTickInterval };
            _progressTimer.Tick += (_, _) => UpdateProgressLine();
            _progressTimer.Start();
        }

        /// The progress line's motion - the displayed portion of a song, moving with the
        /// playhead.
        public ProgressMotion? PlaybackProgress { get; private set; }

        /// Fires when PlaybackProgress changes, so a view composing the line into its own layout can follow it.
        public event Action PlaybackProgressChanged;

        /// Records a delivered fraction, deciding how the motion leads from here.
        /// A repeat is no delivery; a large gap is the player reporting its position
        /// afresh, so the line restarts there; small corrections blend into the rate,
        /// and the line never steps.
        private void NoteProgress(Guid song, double fraction, double perSecond)
        {
            fraction = Math.Clamp(fraction, 0.0, 1.0);
            long now = Stopwatch.GetTimestamp();
            if (PlaybackProgress is ProgressMotion current && current.Song == song
                && _lastNotedProgress is double last)
            {
                // An exact repeat changes nothing and raises no event.
                if (fraction == last)
                    return;
                _lastNotedProgress = fraction;
                double shown = current.FractionAt(now);
                double gap = fraction - shown;
                // The threshold is half a second of travel. At perSecond 0.01, a gap of 0.006 is
                // more than 0.005, so the line restarts at the delivered fraction.
                if (Math.Abs(gap) > ProgressSnapSeconds * perSecond)
                {
                    PlaybackProgress = ProgressMotion.From(song, fraction, now, perSecond, perSecond);
                }
                else
                {
                    // The rate is chosen to close the gap in 0.2 s, kept between zero and double
                    // speed. At perSecond 0.01 and a gap of 0.001, the rate becomes 0.015.
                    double corrected = Math.Clamp(perSecond + gap / 0.2, 0.0, 2.0 * perSecond);
                    // The motion starts from the shown fraction, not the delivered one, so the
                    // line bends instead of jumping.
                    PlaybackProgress = ProgressMotion.From(song, shown, now, corrected, perSecond);
                }
            }
            else
            {
                // A different song: no fraction is carried over, and the idle rate stands.
                _lastNotedProgress = fraction;
                PlaybackProgress = ProgressMotion.From(song, fraction, now, perSecond, perSecond);
            }
            PlaybackProgressChanged?.Invoke();
        }

        /// Each progress tick: notes how far Live's playhead is through the playing song, and lets
        /// the line run on between readings while the transport runs. With no song length or
        /// locator to measure against, there is no line.
        private void UpdateProgressLine()
        {
            if (!IsPlaying || CurrentSong is not Song song || SongLengthFrames(song) is not int frames || frames <= 0
                || !MarkerPositions.TryGetValue(song.Marker, out int start))
            {
                ClearProgressLine();
                return;
            }
            // A stale reading or a playhead before the song's start (a launch still on its way)
            // leaves the line where it is.
            LiveSync midi = Midi;
            if (midi == null || !midi.ReceivedRecently(2) || midi.PositionClocks is not int clocks || clocks < start)
                return;
            NoteProgress(song.Id, (double)(clocks - start) / frames, (double)FramesPerSecond / frames);
            if (midi.TransportRunning && PlaybackProgress is ProgressMotion motion && motion.Song == song.Id)
                RunProgressLineOn(motion);
        }

        /// Keeps the line running on for the coast time past the last delivery.
        private void RunProgressLineOn(ProgressMotion motion)
        {
            motion.RunUntil = Stopwatch.GetTimestamp() + ProgressMotion.CoastTicks;
            PlaybackProgress = motion;
            PlaybackProgressChanged?.Invoke();
        }

        private void ClearProgressLine()
        {
            // The last fraction is forgotten even when no motion is shown, so the next delivery
            // starts a fresh line.
            _lastNotedProgress = null;
            if (!PlaybackProgress.HasValue)
                return;
            PlaybackProgress = null;
            PlaybackProgressChanged?.Invoke();
        }

        private void StopPlaybackTicker()
        {
            // _loopedThisRun and _endCrossingArmedFor are left alone here. The next
            // ResetPlaybackRun clears them.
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
    }
}
