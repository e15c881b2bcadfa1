using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Licensing;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;
using VelteVo.Jalmetec.Views;

namespace VelteVo.Jalmetec.Core;

public sealed partial class SongStore : Observable
{
    /// <summary>
    /// The complaint a scan of these locators gets, or null when everything was in
    /// order.
    /// </summary>
    private static string? ScanReport(ScanResult result, int locatorCount, int unreadable)
    {
        var problems = new List<string>();
        if (result.Orphaned.Count > 0)
        {
            string names = string.Join(", ", result.Orphaned.Take(3));
            string more = result.Orphaned.Count > 3 ? $" and {result.Orphaned.Count - 3} more" : "";
            problems.Add($"Couldn’t find a Locator for {names}{more}.");
        }
        if (unreadable > 0)
            problems.Add($"Couldn’t read {unreadable} of {locatorCount} Locator positions.");

        return problems.Count == 0 ? null : string.Join(" ", problems);
    }

    // =====================================================================
    // Scanning
    // =====================================================================

    /// <summary>
    /// Measure the Locators one song is laid out from: its start, its End
    /// marker and the bounds of its absolute loops.
    /// </summary>
    public void ScanLocatorsFor(Song song)
    {
        if (song.IsNoteRow) return;
        Guid songId = song.Id;
        MeasureLocatorsAsync((store, cues) =>
        {
            int? i = store.IndexOf(songId);
            // The callback runs after the refresh, so the song is looked up again by id. If the
            // song has been removed meanwhile, nothing is measured.
            if (i is null) return new LiveCuePoint[] { };
            Song s = store.Songs[i.Value];
            // A set, so a Locator that is both the End marker and a loop bound is measured only
            // once.
            var wanted = new HashSet<int> { s.Marker };
            if (s.LengthMarker is { } length) wanted.Add(length);
            foreach (var loop in s.Loops) if (loop.Bounds == LoopBounds.Locator) { wanted.Add(loop.Start); wanted.Add(loop.End); }
            var subset = new List<LiveCuePoint>();
            subset.AddRange(cues.Where(c => wanted.Contains(c.Number)));
            return subset;
        });
    }

    /// <summary>Measure every Locator, as a silent measurement.</summary>
    public void ScanAllLocators()
    {
        if (Scanning) return;
        MeasureLocatorsAsync(static (_, cues) => cues, passive: true);
    }

    private async System.Threading.Tasks.Task MeasureLocatorsAsync(Func<SongStore, IReadOnlyList<LiveCuePoint>, IReadOnlyList<LiveCuePoint>> wanted, bool passive = false)
    {
        // Measuring sends Stop and locate messages, so it never runs while the set or Live's
        // transport is playing.
        if (Scanning || IsPlaying || Midi?.TransportRunning == true) return;
        var midi = Midi;
        // Live must be running and must have been heard from recently, otherwise each position
        // request would go unanswered.
        if (midi is null || !LivePresence.IsLiveRunning || !midi.ReceivedRecently(3)) { return; }

        Scanning = true;
        _passiveMeasure = passive;
        _scanCancelled = false;
        int? restoreIndex = null;
        try
        {
            // Read Live's Locators afresh and apply any renumbering before
            // anything is measured.
            if (!await midi.RefreshCuePointsAsync() || _scanCancelled) return;
            ApplyRenumbering(LocatorReconciler.Renumbering(_markerBeats, midi.CuePoints));

            // What is still to be measured, read after the awaits so it reflects
            // the map a renumbering has just restated rather than the one the
            // click was made on.
            var cues = wanted(this, midi.CuePoints).Where(cue =>
                !_markerPositions.ContainsKey(cue.Number) || !_markerBeats.TryGetValue(cue.Number, out double written) || Math.Abs(written - cue.Beats) >= 0.0001).ToList();
            if (cues.Count == 0) return;

            restoreIndex = CurrentIndex;
            // The measuring works on copies, so the store's maps stay as they are until the pass
            // is over and something has actually moved.
            var positions = new Dictionary<int, int>(_markerPositions);
            var beats = new Dictionary<int, double>(_markerBeats);
            var names = new Dictionary<int, string>(_markerNames);
            foreach (var cue in cues.OrderBy(c => c.Number))
            {
                if (_scanCancelled) break;
                if (await CaptureMarkerPositionAsync(cue.Number, midi) is int position)
                {
                    positions[cue.Number] = position;
                    beats[cue.Number] = cue.Beats;
                    names[cue.Number] = cue.Name;
                }
            }
            // Only the measured seconds are compared. When every position matches, the maps and
            // the unsaved flag are left alone.
            if (positions.Count == _markerPositions.Count
                && positions.All(p => _markerPositions.TryGetValue(p.Key, out int was) && was == p.Value))
                return;   // nothing has moved

            _markerPositions = positions;
            _markerBeats = beats;
            _markerNames = names;
            RaiseMarkerMaps();
            HasUnsavedChanges = true;
        }
        finally
        {
            // Measuring moves Live to each Locator in turn, so the song that was current is
            // located again. restoreIndex is only set once measuring begins, so the earlier
            // returns leave Live where it was.
            if (restoreIndex is int i) ColdGo(i);   // back to the song that was current
            Scanning = false;
            _passiveMeasure = false;
            // Whatever asked to run once this scan was over runs now.
            var then = _afterMeasure;
            _afterMeasure = null;
            then?.Invoke();
        }
    }

    /// <summary>Where one locator sits, read after navigating to it.</summary>
    private async System.Threading.Tasks.Task<int?> CaptureMarkerPositionAsync(int marker, LiveSync midi)
    {
        await SendNavigationAsync(marker);
        int? position = await midi.RequestPositionAsync();
        _playheadPast = false;               // nothing sounding
        return position;
    }

    /// <summary>
    /// The message that puts Live at a song's start marker: forget the keys,
    /// stop, locate, and wait until Live has taken it. The caller decides what
    /// is then made true.
    /// </summary>
    private async System.Threading.Tasks.Task SendNavigationAsync(int marker)
    {
        var actions = ReleaseKeys();
        // Stop is added only when the set is playing. After the send, the set counts as stopped
        // either way.
        if (IsPlaying) actions.Add(LiveAction.Stop());
        actions.AddRange(NavigationKeys(marker));

        var ticket = BeginSend(actions);
        var done = new TaskCompletionSource();
        LiveController.Send(actions, ErrorReporter(ticket), () => { FinishSend(ticket); done.TrySetResult(); });
        // Continuing on the UI thread keeps the property changes below on the thread that observes
        // them.
        await done.Task.ConfigureAwait(true);        // continue on the UI thread
        IsPlaying = false;
        _currentMarker = marker;
        _playheadPast = false;
    }

    /// <summary>
    /// A set list built from the arrangement's Locators: each song starts at a
    /// Locator, and stops at its End marker when it has one.
    /// </summary>
    public static List<Song> SongsFromLocators(IReadOnlyList<LiveCuePoint> cues, ImportMode mode = ImportMode.ByRules)
    {
        var songs = new List<Song>();
        // Beats are passed to the builder as whole thousandths. For example, 12.3456 beats becomes
        // 12346.
        songs.AddRange(SongBuilder.Build(cues.Select(c => new SongBuilder.Mark(c.Number, (long)Math.Round(c.Beats * 1000), c.Name)))
            .Select(b => new Song(SongBuilder.Name(b, $"Song {b.Start.Number}"), b.Start.Number)
            {
                LengthMarker = b.End?.Number,
                StopAtEnd = b.End is not null,
            }));
        return songs;
    }

    public async void ImportMarkers(ImportMode mode = ImportMode.ByRules)
    {
        if (!LicenseManager.Instance.TryBeginOperation()) return;
        if (IsPlaying || Midi?.TransportRunning == true)
        {
            ShowLog.Line("·  Import not run — Live is playing");
            return;
        }
        if (Scanning)
        {
            // A silent measurement gives way: it stops, and the import runs after it.
            if (_passiveMeasure)
            {
                _scanCancelled = true;
                _afterMeasure = () => ImportMarkers(mode);
            }
            return;
        }
        var midi = Midi;
        if (midi is null || !midi.ReceivedRecently(3))
        {
            LastError = "Jalmetec Live isn’t connected. Open Options ▸ Setup ▸ Connect to Jalmetec Live to check the Control Script, then import again.";
            return;
        }

        Scanning = true;
        Importing = true;
        _importCancelled = false;
        bool built = await BuildSetListFromLocatorsAsync(midi, mode);
        // The flags are cleared whether or not the set list was built. The full Scan follows only
        // a successful build.
        Scanning = false;
        Importing = false;
        if (built) Scan();
    }

    private async System.Threading.Tasks.Task<bool> BuildSetListFromLocatorsAsync(LiveSync midi, ImportMode mode)
    {
        bool answered = await midi.RefreshCuePointsAsync();
        // Checked before the cue points are read, so a cancelled import changes nothing.
        if (_importCancelled) return false;
        IReadOnlyList<LiveCuePoint> cues = midi.CuePoints;
        if (!answered || cues.Count == 0)
        {
            LastError = answered
                ? "No Locators were found. Add Locators in Jalmetec Live’s Arrangement, then import again."
                : "Jalmetec Live is not responding. Check the connection in Options ▸ Setup ▸ Connect to Jalmetec Live, then import again.";
            return false;
        }

        // Undo is recorded before the songs are replaced, so the import can be undone in one step.
        RecordUndo(false);
        ApplySongs(SongsFromLocators(cues, mode), false);
        // Positions start empty because the new songs have not been measured yet. Beats and names
        // come straight from the cues. Cue numbers must be distinct, since ToDictionary throws on
        // a repeated key.
        _markerPositions = new Dictionary<int, int>();
        _markerBeats = cues.ToDictionary(c => c.Number, c => c.Beats);
        _markerNames = cues.ToDictionary(c => c.Number, c => c.Name);
        RaiseMarkerMaps();
        CurrentIndex = Songs.Count != 0 ? 0 : null;
        _currentMarker = null;
        _playheadPast = false;
        return true;
    }

    // =====================================================================
    // Jalmetec Live queueing
    // =====================================================================

    /// <summary>
    /// The section to CUE — goes to Live the moment it is named, so Live's jump
    /// runs during the section taken off. Not where music starts; that is
    /// <see cref="CountingIn"/> or <see cref="JumpingSectionMarker"/>.
    /// </summary>

    public SectionMark? CuedSection
    {
        get => _cuedSection;
        private set => Set(ref _cuedSection, value);
    }

    /// <summary>The section to take next — there is only ever one at a time.</summary>
    public SectionMark? QueuedSection
    {
        get => _queuedSection;
        private set
        {
            // Set returns false when the value is unchanged, so queueing the same section again
            // leaves a queued song alone.
            if (!Set(ref _queuedSection, value)) return;
            IsSectionQueuedAfterLoop = false;
            if (value is null) return;
            // A song and a section queue the same thing — the next one replaces
            // the other.
            if (QueuedSongId is not null) { QueuedSongId = null; SendQueueState(); }
            // Item1 is the song id of the released loop. A section queued for that song counts
            // from where the loop ended.
            if (value is SectionMark s && _releasedLoop is { } released && released.Item1 == s.Song)
                IsSectionQueuedAfterLoop = true;
        }
    }

    /// <summary>
    /// The queued section was taken up for a song whose loop has let go, and so
    /// is measured against where that loop ended.
    /// </summary>
    public bool IsSectionQueuedAfterLoop { get; private set; }

    /// <summary>
    /// The loop has let go: remember where it ended for the current song, and
    /// mark a section queued for that song as taken up from the loop.
    /// </summary>
    private void NoteLoopLetGo()
    {
        if (CurrentLoop is LoopRun r && Midi is { } live && CurrentSong is Song current)
            // The tempo travels with the loop's end: the cut is a count of the
            // loop's own old bars, and a sync that lands between here and the
            // cut must not count them against the wrong bar.
            _releasedLoop = (current.Id, new QueuedLoopLaunch
                { EndBeats = r.EndBeats, BarBeats = live.BeatsPerBar });
        if (QueuedSection is SectionMark s && CurrentSong is Song song && s.Song == song.Id)
            IsSectionQueuedAfterLoop = true;
    }

    private void ExpireReleasedLoop()
    {
        // The released loop is forgotten once playback stops, a loop engages again, or the song
        // changes. It is also forgotten once a recent playhead reading has reached the loop's end.
        if (_releasedLoop is { } released)
            if (!IsPlaying || IsLoopEngaged || CurrentSong?.Id != released.Item1) _releasedLoop = null;
            else if (Midi is { } live && live.ReceivedRecently()
                && live.PositionBeats is double playhead && playhead >= released.Item2.EndBeats)
                _releasedLoop = null;
    }

    /// <summary>
    /// How many bars of count-in the next song start asks for; null for none.
    /// </summary>

    public int? CountInBars { get; set; }

    /// <summary>The target while Live is counting it in.</summary>
    public SectionMark? CountingIn
    {
        get => _countingIn;
        private set => Set(ref _countingIn, value);
    }

    /// <summary>The section being jumped to, while Live is performing its line.</summary>
    public int? JumpingSectionMarker => _sectionLaunch?.Marker;

    /// <summary>
    /// A section launch is under way and its target is not yet playing.
    /// </summary>
    public bool IsSectionLaunching => _sectionLaunch is { Playing: false };

    private void SetSectionLaunch((int Marker, double LaunchBeats, bool Playing)? launch)
    {
        // A section launch replaces any song launch still on its way, including one waiting for a
        // loop to finish.
        if (launch is not null && (_pendingLaunch is not null || _queueAfterLoop is not null))
        {
            // The section took the performer's committed end: forget it, so
            // PollPlaybackEnd does not later stop a song under someone else's.
            ShowLog.Line("·  The song launch on its way gives way to the section launch");
            _pendingLaunch = null;
            _queueAfterLoop = null;
        }
        bool was = IsSectionLaunching;
        int? before = _sectionLaunch?.Marker;
        // THE LINE THE SECTION IS LEAVING: the section the song is standing in
        // when a launch begins, kept while that launch runs.
        if (launch is null) _sectionLaunchLeaving = null;
        else if (_sectionLaunch is null && CurrentSong is Song leaving) _sectionLaunchLeaving = LiveSectionMarker(leaving);
        _sectionLaunch = launch;
        // Change notifications are raised only when the derived values actually differ.
        if (before != JumpingSectionMarker) Raise(nameof(JumpingSectionMarker));
        if (was != IsSectionLaunching) Raise(nameof(IsSectionLaunching));
    }

    public int? CuedMarker(Song song) => _cuedSection is SectionMark s && s.Song == song.Id ? s.Marker : null;

    public int? QueuedMarker(Song song) => _queuedSection is SectionMark s && s.Song == song.Id ? s.Marker : null;

    public int? CountingInMarker(Song song) => _countingIn is SectionMark s && s.Song == song.Id ? s.Marker : null;

    /// <summary>
    /// Where a section begins in the song's arrangement: zero for the song's own
    /// start marker and for a section the arrangement does not hold.
    /// </summary>
    private double SectionFraction(int marker, Song song) =>
        marker == song.Marker ? 0 : ArrangementSections(song).FirstOrDefault(s => s.Id == marker)?.From ?? 0;

    /// <summary>Each section with where it begins and where the next one does.</summary>
    private List<(int Id, double From, double To)> SectionSpans(Song song)
    {
        IReadOnlyList<ArrangementBarSection> sections = ArrangementSections(song);
        double? songEnd = EndLocatorBeats(song) ?? SongEndBeatsByLength(song);
        var spans = new List<(int, double, double)>(sections.Count);
        for (int n = 0; n < sections.Count; n++)
        {
            // A section whose Locator has not been measured is skipped.
            if (LocatorBeats(sections[n].Id) is not double from) continue;
            // A span ends at the next section's Locator, or at the song's end for the last
            // section. When that end is unknown, the span is dropped.
            double? to = n + 1 < sections.Count ? LocatorBeats(sections[n + 1].Id) : songEnd;
            if (to is double t) spans.Add((sections[n].Id, from, t));
        }
        return spans;
    }

    // Where a song ends in beats by its length: its start Locator plus its
    // length in frames (30 a second) at Live's current tempo. Null when the
    // start, the length or the tempo cannot be read.
    private double? SongEndBeatsByLength(Song song)
    {
        if (LocatorBeats(song.Marker) is not double at) return null;
        if (SongLengthFrames(song) is not int frames || Midi is not { } live || live.Tempo <= 0) return null;
        // Worked example: 5400 frames is 180 s; at 120 BPM that is 360 beats; starting at beat 64,
        // the end is 424.
        return at + frames / (double)FramesPerSecond * live.Tempo / 60.0;
    }

    /// <summary>What the session line shows for a song: the one being counted
    /// in, otherwise the section Live is playing right now.</summary>
    private int? LiveSectionMarker(Song song) =>
        _countingIn is SectionMark c && c.Song == song.Id ? c.Marker : PlayingSectionMarker(song);

    /// <summary>
    /// The section the playhead stands in now — the last section whose line it
    /// has reached. Bounding it above by a running loop's end keeps a song held
    /// inside its loop on the loop's own section.
    /// </summary>
    private int? PlayingSectionMarker(Song song)
    {
        // Live is crossing into the target section right now — the jump's own
        // announcement, however its line compares.
        if (_startingIn is { } starting && starting.Item1 == song.Id) return starting.Item2;

        var spans = SectionSpans(song);
        if (spans.Count == 0) return null;
        // Before Live reports a position, the first section is shown.
        if (Midi?.PositionBeats is not double beats) return spans[0].Id;  // Live hasn’t reported a position yet
        // While a loop of this song runs, the playhead counts as short of the
        // loop's end.
        if (_loopRun is LoopRun { Engaged: true } lr && lr.SongId == song.Id)
            beats = Math.Min(beats, lr.EndBeats - BarTolerance);
        // LoopEnter lets a playhead slightly short of a line already count as in that section. A
        // playhead before every section counts as the first.
        int i = spans.FindLastIndex(s => beats >= s.From - LoopEnter);
        return i < 0 ? spans[0].Id : spans[i].Id;
    }

    /// <summary>
    /// Where the current line ends while a section launch leaves it, or a
    /// running or queued loop bounds it: the end of the section that holds the
    /// cut. Null when nothing bounds it.
    /// </summary>
    public double? LoopLineLimit(Song song)
    {
        // While a section launch is on its way, the current song's line ends
        // where the section it is leaving ends.
        if (_sectionLaunch is not null && _sectionLaunchLeaving is int leaving && song.Id == CurrentSong?.Id
            && ArrangementSections(song).FirstOrDefault(s => s.Id == leaving) is ArrangementBarSection before)
            return before.To - 1e-6;

        // A running loop of this song takes priority. A loop queued to be waited out applies only
        // to the current song.
        double? end = _loopRun is { Engaged: true } lr && lr.SongId == song.Id
            ? lr.EndBeats
            : _queueAfterLoop is QueuedLoopLaunch q && song.Id == CurrentSong?.Id ? q.EndBeats : null;
        if (end is null) return null;

        // The section whose line sits at or just before the cut; its own end is
        // the limit.
        var spans = SectionSpans(song);
        // Subtracting BarTolerance makes a loop that ends exactly on a section's line belong to
        // the section before it.
        int i = spans.FindLastIndex(s => end.Value - BarTolerance >= s.From);
        if (i < 0) return null;                 // loop before the song's own start
        int marker = spans[i].Id;
        // The limit is the arrangement section's own end, not the span's. It is null when the
        // arrangement no longer holds that section.
        return ArrangementSections(song).FirstOrDefault(s => s.Id == marker) is {} measured ? measured.To - 1e-6 : null;
    }
}
