using Licensing;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;
namespace VelteVo.Reaper.Core;
/// <summary>
/// Everything a show needs, independent of how it is shown.
/// </summary>
public sealed partial class SongStore : Observable
{
    /// <summary>Where a count-in before the cued marker starts. With a current running script,
    /// REAPER counts its own bars back from the cue; otherwise the bar length from this
    /// machine's meter reading sets the start. No count-in when there is no cued marker, no
    /// time for it, or the marker sits at or before the loop's entry.</summary>
    /// <param name="given">A count in bars other than the stored one.</param>
    private ReaperAction? CountInStart(int? given = null)
    {
        if ((given ?? CountInBars) is not { } bars
            || CurrentSong is not { } song
            || !(CuedMarker(song) is { } marker)
            || !(MarkerSeconds(marker) is { } markerSeconds)
            || markerSeconds <= LoopEnter) return null;
        ReaperAction action;
        // The flag is nullable, so an unknown answer takes the meter path, the same as an older
        // script.
        if (ReaperLink.Shared.RunningScriptIsCurrent == true)
        {
            // REAPER's own bars, counted by it at the cue — no meter stream to lag,
            // nothing to estimate from.
            action = ReaperAction.SeekBarsBefore(markerSeconds, bars);
            ShowLog.Line(FormattableString.Invariant($"·  Count-in: {bars} bar{(bars == 1 ? "" : "s")} before {markerSeconds:F2} s, by REAPER's bars"));
        }
        else
        {
            if (Midi is not { SecondsPerBar: > 0 } sync) return null;
            // The start is clamped at zero. For example, 2 bars at 2.0 s per bar before a marker
            // at 30 s gives 26 s; before a marker at 3 s it gives 0, not −1.
            var start = Math.Max(0, markerSeconds - bars * sync.SecondsPerBar);
            // Refuses when the clamped start does not come before markerSeconds − LoopEnter. For
            // example, a marker at 30 s with LoopEnter 1 needs a start below 29 s, and a 3-bar
            // count at 12 s per bar clamps to 0, which passes.
            if (start >= markerSeconds - LoopEnter) return null;
            action = ReaperAction.Seek(start);
            ShowLog.Line(FormattableString.Invariant($"·  Count-in from {start:F2} s to {markerSeconds:F2} s (older Publisher Script: bars at the marker's meter)"));
        }
        // CountingIn is only set once an action exists, so a refused count-in leaves no state
        // behind.
        CountingIn = new(song.Id, marker);
        // The reading that stood at this moment is kept so CountInTick can ignore it. Otherwise a
        // clock already at or past the cue would end the count-in before the seek lands.
        _countInUntil = markerSeconds; _countInStaleReading = Midi?.PositionSeconds; _countInFrom = SectionFraction(marker, song);
        return action;
    }

    /// <summary>Takes REAPER's bar count for a section starting now, if it arrived within the
    /// last two seconds — cleared either way, so a late count can't add bars to the next.</summary>
    private int? TakeMainCountIn()
    {
        var reading = _mainCountIn;
        _mainCountIn = null;
        // Item1 is the bar count and Item2 its arrival time in UTC. A count 2 s old or more is
        // dropped, though it is still cleared.
        return reading is { } taken && (DateTime.UtcNow - taken.Item2).TotalSeconds < 2
            ? taken.Item1
            : null;
    }

    /// <summary>Ends the count-in once a fresh clock reading, with no navigation pending,
    /// reaches the cue.</summary>
    private void CountInTick()
    {
        if (_countingIn is null || _countInUntil is not { } target) return;
        var sync = Midi;
        // A 5 ms tolerance counts a clock at 29.996 s as having reached a 30 s cue. While a
        // navigation is pending, or the reading is over 2 s old, the clock can't be trusted.
        if (_pendingNavigations == 0 && sync is not null && sync.ReceivedRecently(2)
            && sync.PositionSeconds is { } clock && clock >= target - 0.005
            // Not the reading that stood when the count-in started — that one says nothing
            // about where playback has got to since.
            && clock != _countInStaleReading)
        {
            CountingIn = null; _countInUntil = null;
            ShowLog.Line("·  Count-in over: the section plays");
        }
    }

    /// <summary>Ends a running count-in and logs why.</summary>
    private void EndCountIn(string? why)
    {
        // With no count-in running, nothing is logged.
        if (_countingIn is null) return;
        CountingIn = null; _countInUntil = null;
        ShowLog.Line("·  Count-in over: " + why);
    }

    /// <summary>A song launch clears the pending section launch and ends any count-in.</summary>
    private void SongLaunchTakesOver()
    {
        // The pending section launch is cleared before the count-in ends.
        SetSectionLaunch(null);
        EndCountIn("a song launched");
    }

    // MARK: Editing selection (check mode)
    /// <summary>Which rows the edit actions address — possibly many rows together, possibly
    /// only the current one when nothing is selected.</summary>
    public IReadOnlySet<Guid> SelectedIds => _selectedIds;
    public bool IsSelected(Song song) => _selectedIds.Contains(song.Id);

    /// <summary>The rows an edit action writes to: every selected row, which may be just the
    /// current one when nothing is selected — or nothing at all when there is no current row.</summary>
    public List<Song> EditSelection => _selectedIds.Count == 0
        ? (CurrentSong is { } current ? [current] : [])
        : [.. Songs.Where(s => _selectedIds.Contains(s.Id))];

    /// <summary>Edits an unselected row directly, but keeps a selected row as the whole selection.</summary>
    private List<Song> EditTargets(Song song) => CurrentMode != SongStore.Mode.Check || !_selectedIds.Contains(song.Id)
        ? [song] : EditSelection;

    /// <summary>
    /// The anchor is always reset; SelectedIds is raised only when something was actually selected.
    /// </summary>
    private void ClearSelection() { _selectionAnchor = null; if (_selectedIds.Count == 0) return; _selectedIds.Clear(); Raise(nameof(SelectedIds)); }

    /// <summary>Plain selection in check mode: the one row, the rest let go.</summary>
    public void SelectOnly(Song song) { Select(song); _selectionAnchor = song.Id; }

    /// <summary>⌘-click: add or remove a row. Starting a set of ⌘-selected rows bases it on
    /// the row that was current, so clicking one more row doesn't lose the first.</summary>
    public void ToggleSelection(Song song)
    {
        if (CurrentMode != SongStore.Mode.Check) { SelectOnly(song); return; }
        if (_selectedIds.Count == 0 && CurrentSong is { } current) _selectedIds.Add(current.Id);
        // Remove returns false for an absent row, which is then added and becomes the anchor.
        // Removing a row leaves the anchor where it was.
        if (!_selectedIds.Remove(song.Id)) { _selectedIds.Add(song.Id); _selectionAnchor = song.Id; }
        Raise(nameof(SelectedIds));
    }

    /// <summary>⇧-click: select every row from the selection's anchor to this one.
    /// With no anchor, the same as a plain click.</summary>
    public void ExtendSelection(Song song)
    {
        if (CurrentMode != SongStore.Mode.Check) { SelectOnly(song); return; }
        // With no anchor, the current row serves. Either row missing from the list falls back to a
        // plain selection.
        var anchor = _selectionAnchor ?? CurrentSong?.Id;
        if (anchor is not { } anchorId || IndexOf(anchorId) is not { } from || IndexOf(song.Id) is not { } to)
        { SelectOnly(song); return; }
        _selectionAnchor = anchorId;
        _selectedIds.Clear();
        // The range is inclusive in either direction: an anchor at 5 and a click on 2 selects rows
        // 2 to 5.
        for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++) _selectedIds.Add(Songs[i].Id);
        Raise(nameof(SelectedIds));
    }

    /// <summary>
    /// Outside check mode, or with no rows, this does nothing.
    /// </summary>
    public void SelectAll() { if (CurrentMode != SongStore.Mode.Check || Songs.Count == 0) return; _selectedIds.Clear(); foreach (var s in Songs) _selectedIds.Add(s.Id); Raise(nameof(SelectedIds)); }

    /// <summary>Deletes the row, or, when it is selected in check mode, every selected row
    /// together.</summary>
    public void DeleteFrom(Song song)
    {
        // Indices are collected in list order, so they come out ascending.
        var targetIds = EditTargets(song).Select(t => t.Id).ToHashSet();
        var indices = new List<int>();
        for (int i = 0; i < _songs.Count; i++)
            if (targetIds.Contains(_songs[i].Id)) indices.Add(i);
        Delete(indices);
    }

    /// <summary>Sets every targeted row to the one the click expects: all on unless all were
    /// already on, in which case all off. Only rows the flag applies to take part.</summary>
    private static bool Levelled(IEnumerable<Song> rows, Func<Song, bool> flag) => !rows.Any(flag);

    private void SetFlag(Song song, Func<Song, bool> eligible, Func<Song, bool> get, FlagSetter set)
    {
        // Ineligible rows are filtered out before levelling, so they neither sway the on/off
        // choice nor get written.
        var targets = EditTargets(song).Where(eligible).ToList();
        // With nothing eligible, no undo step is recorded.
        if (targets.Count == 0) return;
        // One click, one undo step — even over a whole selection. One refresh for all
        // the rows, not one per row.
        RecordUndo(coalescing: false);
        // Any target already on turns all off, and only when none is on do all turn on. For
        // example, two of three on turns all three off.
        var levelled = Levelled(targets, get);
        var ids = targets.Select(t => t.Id).ToHashSet();
        // set edits a local through ref, so each changed row has to be written back into the copy
        // by index.
        var rows = new List<Song>(_songs);
        for (int i = 0; i < rows.Count; i++)
        {
            if (!ids.Contains(rows[i].Id)) continue;
            var row = rows[i];
            set(ref row, levelled);
            rows[i] = row;
        }
        SetSongs(rows);
    }

    /// <summary>Check (and its ⌘-click on every targeted row when several are
    /// selected): whether the song is ignored.</summary>
    public void ToggleEnabled(Song song) => SetFlag(song, _ => true, s => s.Enabled, (ref Song s, bool v) => s.Enabled = v);

    /// <summary>Play automatically at its end. Targeted rows that can't autoplay are left
    /// exactly as they were.</summary>
    public void ToggleAutoplay(Song song) =>
        SetFlag(song, CanAutoplay, s => s.Autoplay, (ref Song s, bool v) => s.Autoplay = v);

    /// <summary>Stop at its end instead of handing over. Targeted rows that can't stop at an
    /// end are left exactly as they were.</summary>
    public void ToggleStopAtEnd(Song song) =>
        SetFlag(song, CanStopAtEnd, s => s.StopAtEnd, (ref Song s, bool v) => s.StopAtEnd = v);
    /// <summary>Only playback sets an auto end — note rows drive no audio, so an end there
    /// would have nothing to act on.</summary>
    public bool CanAutoplay(Song song) => !song.IsNoteRow && !song.NoPlayback;
    /// <summary>Every marker in the project as a pickable point, in project order.</summary>
    public IReadOnlyList<SetlistLocator> SetlistLocators => [.. MarkerPositions.Select(p => new SetlistLocator(
        p.Key, MarkerNames.TryGetValue(p.Key, out var n) ? n : "", p.Value))
        .OrderBy(l => l.Beats)];

    /// <summary>Every region in the project as a pickable point with its start and end,
    /// in project order.</summary>
    public IReadOnlyList<SetlistLocator> SetlistRegions => [.. RegionPositions.Select(p => new SetlistLocator(
        p.Key, RegionNames.TryGetValue(p.Key, out var n) ? n : "", p.Value.Start, (double)p.Value.End))
        .OrderBy(l => l.Beats)];

    /// <summary>Where a song starts and ends, in time — the region's span when it sits on a
    /// known region, else the times of its start marker and its end marker. Either is null
    /// when the project has no such point.</summary>
    private (double? Start, double? End) SetlistSpan(Song song, IReadOnlyDictionary<int, double> markers)
    {
        // A region row whose region is no longer known falls through to the marker lookup by the
        // same number.
        if (song.Kind == SongKind.Region && RegionPositions.TryGetValue(song.Marker, out var region))
            return (region.Start, region.End);
        return (markers.TryGetValue(song.Marker, out var start) ? start : null,
            song.LengthEndMarker is { } end && markers.TryGetValue(end, out var t) ? t : null);
    }

    /// <summary>Where the next setlist row starts after this one, in time; infinity when none
    /// does or this row's marker is gone.</summary>
    public double SetlistNextStart(Song song, IReadOnlyList<SetlistLocator> locators)
    {
        // Note rows drive no playback, so only setlist rows' starts count.
        var markers = PositionsByNumber(locators);
        // A marker that no longer exists can't say where the next start is — worst-case it.
        if (!markers.TryGetValue(song.Marker, out var here))
            return double.PositiveInfinity;
        // Min over nullable doubles skips nulls and yields null when nothing is left, which
        // becomes infinity. Rows without a known start drop out at b > here, because null never
        // compares greater.
        return _songs.Where(s => !s.IsNoteRow && s.Id != song.Id).Select(s => SetlistSpan(s, markers).Start)
            .Where(b => b > here).Min() ?? double.PositiveInfinity;
    }

    /// <summary>What's free for one end choice of a setlist row: a marker qualifies when it comes after the row's
    /// start, no other setlist row already ends there, and it isn't a note row's start.</summary>
    public IReadOnlyList<SetlistLocator> SetlistFreeEnds(Song song, IEnumerable<SetlistLocator> options)
    {
        var usedEnds = _songs.Where(CountsAsARow).Select(s => s.LengthEndMarker).ToHashSet();
        return [.. options.Where(l => !usedEnds.Contains(l.Number))];

        // The other setlist rows; a note row ends nowhere, and the row's own end stays free to it.
        bool CountsAsARow(Song other) => other.Id != song.Id && !other.IsNoteRow;
    }

    /// <summary>What's free as a setlist row's start: the row's own current start, or a point that isn't another
    /// setlist row's start, doesn't fall inside another setlist row's span, and isn't named as a section or a song end.
    /// Note rows don't play back, so they take nothing here.</summary>
    public IReadOnlyList<SetlistLocator> SetlistFreeStarts(Song song, IReadOnlyList<SetlistLocator> locators)
    {
        // Spans are measured on the project's markers whatever kind the offered locators are.
        // Region rows take theirs from RegionPositions through SetlistSpan.
        var positions = PositionsByNumber(SetlistLocators);
        var taken = new List<double>();
        var spans = new List<(double Start, double End)>();
        foreach (var other in _songs)
        {
            if (other.IsNoteRow || other.Id == song.Id) continue;
            var span = SetlistSpan(other, positions);
            if (span.Start is not { } start) continue;
            taken.Add(start);
            // A row with no known end blocks only its start point, not a span.
            if (span.End is { } end) spans.Add((start, end));
        }
        // The row's own start counts as free only when the locators are of its own kind.
        SongKind own = locators.Count > 0 && locators[0].IsRegion ? SongKind.Region : SongKind.Marker;

        // Spans are open at both ends: with another row on 10–40, a point at 25 is taken, 40 is
        // free, and 10 is taken only as a start. Starts are matched by exact equality of the
        // double.
        return [.. locators.Where(l =>
            (l.Number == song.Marker && song.Kind == own) ||
            (!taken.Contains(l.Beats) && !spans.Any(s => l.Beats > s.Start && l.Beats < s.End) &&
             !SongSectionName.Matches(l.Name) && !SongEndName.Matches(l.Name)))];
    }

    /// <summary>Picking a marker moves the start onto it; picking a region puts the song on the region.
    /// A name the song still carries automatically — from the marker or region it was on, or its numbered default —
    /// follows to the new start, so the sign of it can't stay on the start it left; a typed name belongs to the song.</summary>
    public void SetSetlistStart(Song song, SetlistLocator locator)
    {
        if (ListenerLocked) return;
        var next = song;
        var previousName = song.Kind == SongKind.Region
            ? RegionNames.TryGetValue(song.Marker, out var rn) ? rn : null
            : MarkerNames.TryGetValue(song.Marker, out var mn) ? mn : null;
        // This is decided from the old start before anything changes, since afterwards
        // previousName no longer matches.
        bool automatic = SongBuilder.IsAutomaticName(song.Name, previousName,
            song.Kind == SongKind.Region ? $"Region {song.Marker}" : $"Song {song.Marker}");
        if (locator.IsRegion) { next.Kind = SongKind.Region; next.Marker = locator.Number; }
        else
        {
            bool wasRegion = song.Kind == SongKind.Region;
            next.Kind = SongKind.Marker;
            next.Marker = locator.Number;
            // Coming off a region drops the end marker; otherwise an end marker is kept
            // only while it is still past the new start.
            if (wasRegion) next.LengthMarker = null;
            // An end marker missing from MarkerPositions is kept, since there is no position to
            // compare.
            if (next.LengthMarker is { } keptEnd && MarkerPositions.TryGetValue(keptEnd, out var keptAt)
                && keptAt <= locator.Beats) next.LengthMarker = null;   // no longer after the start
        }
        if (automatic) next.Name = SongBuilder.AutomaticName(locator.Name,
            locator.IsRegion ? $"Region {locator.Number}" : $"Song {locator.Number}");
        Update(next);
    }

    /// <summary>Sets a setlist row's end: a chosen marker, none (it plays on to the next setlist
    /// row), or no playback at all, which also drops its autoplay and stop-at-end. Written through
    /// Update so the change is undoable.</summary>
    public void SetSetlistEnd(Song song, SetlistEndKind kind, int locator = 0)
    {
        if (ListenerLocked) return;
        var next = song;
        switch (kind)
        {
            // locator is read only here; its default of 0 is never stored for other kinds.
            case SetlistEndKind.Locator: next.LengthMarker = locator; next.NoPlayback = false; break;
            case SetlistEndKind.None: next.LengthMarker = null; next.NoPlayback = false; break;
            // Any kind other than Locator and None means no playback.
            default: next.NoPlayback = true; next.Autoplay = false; next.StopAtEnd = false; break;
        }

        // A song that gains an end where it had none stops there.
        if (song.LengthEndMarker is null && next.LengthEndMarker is not null) next.StopAtEnd = true;
        Update(next);
    }
    /// <summary>Index per marker number, first occurrence wins — two markers sharing a number
    /// (easy to create, and explicitly legal) would otherwise crash the editor the first time it
    /// opened the project.</summary>
    private static Dictionary<int, double> PositionsByNumber(IReadOnlyList<SetlistLocator> locators)
    {
        var positions = new Dictionary<int, double>();
        // TryAdd keeps the first position seen for a number and ignores later duplicates.
        foreach (var l in locators) positions.TryAdd(l.Number, l.Beats);
        return positions;
    }
    // MARK: Actions

    /// <summary>A mode change by hand; refused while pairing listens to another machine.</summary>
    public void SetModeByHand(SongStore.Mode mode)
    {
        // The same mode returns before the pairing check, so no refusal is logged for it.
        if (mode == CurrentMode) return;
        if (Pairing.Shared.IsListening)
        {
            ShowLog.Line("·  Pairing: mode refused — listening (SWITCH to drive this DAW)");
            return;
        }
        CurrentMode = mode;
    }

    public SongStore.Mode CurrentMode
    {
        get => _mode;
        set
        {
            // An unchanged value stops here, so nothing is sent to the paired machine, persisted
            // or re-timed.
            if (!this.Set(ref _mode, value, nameof(CurrentMode))) return;
            // Every change is sent, including ones not made by hand: Show as 1, Check as 0.
            Pairing.Shared.Send(new PairAction(PairActionKind.Mode, value == SongStore.Mode.Show ? 1 : 0));
            Defaults.Set(ModeKey, value == SongStore.Mode.Show ? "show" : "check");
            ShowTimer.SetActive(value == SongStore.Mode.Show, IsPlaying);
            Raise(nameof(VisibleSongs));
        }
    }

    public int? CurrentIndex
    {
        get => _currentIndex;
        private set
        {
            if (!this.Set(ref _currentIndex, value, nameof(CurrentIndex))) return;
            Raise(nameof(CurrentSong));
            // Moving the current row drops the selection and its anchor. The next ⌘-click then
            // seeds from the new current row.
            ClearSelection();
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            if (!this.Set(ref _isPlaying, value, nameof(IsPlaying))) return;
            if (value) StartPlaybackTicker();
            else
            {
                _releasedLoop = null;
                ApplyHeldSyncedShow();
                ResetMidiIfOwed();
                StopPlaybackTicker();
                _pendingLaunch = null;
                QueuedSection = null;
                // This clears without EndCountIn, so nothing is logged and _countInUntil is left
                // set. CountInTick checks _countingIn first, so the leftover target is never used.
                CountingIn = null;
                SetSectionLaunch(null);
                TakeQueuedOnStop();
            }
            // This runs on both start and stop, but only when the value actually changed.
            ShowTimer.Playing(value, CurrentIndex == FirstPlayableIndex());
        }
    }

    public int? PlaybackElapsedSeconds
    {
        get => _playbackElapsedSeconds;
        private set => this.Set(ref _playbackElapsedSeconds, value, nameof(PlaybackElapsedSeconds));
    }

    public int? PlaybackReachedSeconds
    {
        get => _playbackReachedSeconds;
        private set => this.Set(ref _playbackReachedSeconds, value, nameof(PlaybackReachedSeconds));
    }

    public bool RecordArmed
    {
        get => _recordArmed;
        set
        {
            if (this.Set(ref _recordArmed, value, nameof(RecordArmed)))
                ShowLog.Line("·  Record Mode " + (value ? "on" : "off"));
        }
    }

    /// <summary>The Metronome plugin's state when it was found, else what REAPER last reported.</summary>
    public bool? MetronomeOn => PluginMetronome ?? Midi?.MetronomeOn;

    public void ToggleMetronome()
    {
        if (ListenerLocked) return;
        // When TryBeginOperation refuses, the press is dropped without a log line.
        if (!LicenseManager.Instance.TryBeginOperation()) return;
        if (MetronomePlugin.Shared.FoundOn is { } found)
        {
            MetronomePlugin.Shared.SetOn(!found);
            // PluginMetronome is set at once, so MetronomeOn reports the plugin's new state
            // without waiting for a reading.
            PluginMetronome = !found;
            ShowLog.Line("·  Metronome " + (found ? "off" : "on") + " — the Metronome plugin");
            return;
        }
        // An unknown state counts as off, so the first press turns the metronome on.
        var on = !(MetronomeOn ?? false);
        ShowLog.Line("·  Metronome " + (on ? "on" : "off") + " — pressed");
        ReaperController.Send([ReaperAction.Metronome(on)], ReportError, null, false);
    }

    /// <summary>Brings the metronome in line with the main machine's, when it differs.</summary>
    private void FollowMetronome(bool on)
    {
        if (MetronomePlugin.Shared.FoundOn is { } found)
        {
            if (found == on) return;
            MetronomePlugin.Shared.SetOn(on);
            PluginMetronome = on;
            ShowLog.Line("·  Metronome " + (on ? "on" : "off") + " — the Metronome plugin, following the main");
            return;
        }
        // Unlike a press, following does nothing while the state is unknown.
        if (MetronomeOn is not { } current || current == on) return;
        ShowLog.Line("·  Metronome " + (on ? "on" : "off") + " — following the main");
        ReaperController.Send([ReaperAction.Metronome(on)], ReportError, null, false);
    }
}
