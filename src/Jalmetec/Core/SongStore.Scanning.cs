using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Licensing;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core;

/// <summary>
/// Reading the set's Locators, and rebuilding and renumbering the song list from them.
/// </summary>
public sealed partial class SongStore : Observable
{
    public async void Scan()
    {
        if (!LicenseManager.Instance.TryBeginOperation())
        {
            return;
        }
        // Only a silent measure is interrupted. A request arriving during a real scan is dropped.
        if (Scanning)
        {
            // A silent measure is running: cancel it, and scan once it has unwound.
            if (_passiveMeasure)
            {
                _scanCancelled = true;
                _afterMeasure  = Scan;
            }
            return;
        }
        var midi = Midi;
        if (midi == null)
        {
            return;
        }
        if (!LivePresence.IsLiveRunning)
        {
            LastError = "Jalmetec Live isn’t running.";
            return;
        }
        // Live is running but nothing has been heard from the Control Script recently, so this is
        // reported as a connection problem rather than as Live being closed.
        if (!midi.ReceivedRecently(3.0))
        {
            LastError = "Jalmetec Live isn’t connected. Open Options ▸ Setup ▸ "
                      + "Connect to Jalmetec Live to check the Control Script, "
                      + "then run Scan again.";
            return;
        }

        // Scanning a set that is playing would cut the show off mid-song. Refuse
        // while playing rather than silently halting it to do the scan.
        if (IsPlaying || (Midi?.TransportRunning ?? false))
        {
            ShowLog.Line("·  Scan not run — Live is playing");
            return;
        }
        if (Songs.Count == 0)
        {
            // Nothing here to follow yet: offer the import options instead.
            ImportOptionsRequested = true;
            return;
        }
        if (IsPlaying)
        {
            // Halt the transport first, releasing whatever keys are held down.
            var releases = ReleaseKeys();
            releases.Add(LiveAction.Stop());
            SendDriving(releases);
        }

        Scanning        = true;
        ScanningMarkers = true;
        _scanCancelled  = false;

        // Forget the last playhead position first: every reading below should
        // come from the scan's own operations.
        _currentMarker = null;
        _playheadPast  = false;

        IsPlaying = false;

        try
        {
            // A cancelled scan exits without a message; only an unanswered refresh is reported.
            if (!await midi.RefreshCuePointsAsync(2.0) || _scanCancelled)
            {
                if (!_scanCancelled)
                {
                    LastError = "Jalmetec Live is not responding. Check the connection in "
                              + "Options ▸ Setup ▸ Connect to Jalmetec Live, then run Scan again.";
                }
                return;
            }
            var locators = midi.CuePoints;
            if (locators.Count == 0)
            {
                LastError = "No Locators found. Add Locators in Jalmetec Live’s "
                          + "Arrangement, then run Scan again.";
                return;
            }

            // Where each Locator sits now, read one by one. Done before the
            // rebuild below, which records these same readings.
            var positions = new Dictionary<int, int>();
            int unreadable = 0;
            foreach (var cue in locators)
            {
                // Checked before each read, because every read awaits and a cancellation can
                // arrive between them.
                if (_scanCancelled)
                {
                    return;
                }
                if (await CaptureMarkerPositionAsync(cue.Number, midi) is int position)
                {
                    positions[cue.Number] = position;
                }
                else
                {
                    // A missing reading doesn't stop the scan; the count goes into the report.
                    unreadable++;
                }
            }
            // The last read may have been cancelled as well.
            if (_scanCancelled)
            {
                return;
            }

            // The whole rebuild is one history entry.
            RecordUndo(false);
            var (result, additions) = ReconcileSetList(locators);
            // ReconcileSetList plans against the old MarkerBeats and MarkerNames, and
            // FollowMarkerNames compares against the previous scan's names in _markerNames. Both
            // must therefore run before these maps are reassigned, and _markerNames in particular
            // must be replaced only after FollowMarkerNames.
            _markerPositions = positions;
            // Locator numbers are expected to be unique here: ToDictionary throws on a repeated
            // key, whereas the positions above simply keep the last reading.
            _markerBeats     = locators.ToDictionary(c => c.Number, c => c.Beats);
            FollowMarkerNames(locators);
            _markerNames     = locators.ToDictionary(c => c.Number, c => c.Name);
            RaiseMarkerMaps();

            // Put the driver back at its start now that the markers are known.
            ColdGo(0);

            // One confirmation gathers everything the scan found to add.
            if (additions.Count == 0)
            {
                LastError = ScanReport(result, locators.Count, unreadable);
                return;
            }
            // Nothing is added until the user agrees — and declining or cancelling
            // leaves the song list exactly as it was.
            SetPendingScanImport(new PendingScanImport
            {
                Additions    = additions,
                Result       = result,
                LocatorCount = locators.Count,
                Unreadable   = unreadable,
                Markers      = _newLocatorCount
            });
        }
        finally
        {
            // Runs on every exit, including the early returns and cancellations inside the try.
            Scanning        = false;
            ScanningMarkers = false;
        }
    }

    /// <summary>
    /// The user accepted the songs a scan found.
    /// </summary>
    public void AcceptPendingImport()
    {
        var pending = _pendingScanImport;
        if (pending == null)
        {
            return;
        }
        // Cleared first, so a repeated accept finds nothing and adds nothing twice.
        SetPendingScanImport(null);
        RecordUndo(false);
        // The current song is followed by Id because insertions shift every later index.
        var current = CurrentSong?.Id;
        SetSongs(Inserting(pending.Additions, Songs));
        CurrentIndex = current is { } id ? IndexOf(id) : null;
        LastError    = ScanReport(pending.Result, pending.LocatorCount, pending.Unreadable);
    }

    /// <summary>
    /// The user declined the songs a scan found — they are throwaways, or
    /// already exist.
    /// </summary>
    public void DeclinePendingImport()
    {
        var pending = _pendingScanImport;
        if (pending == null)
        {
            return;
        }
        SetPendingScanImport(null);
        LastError = ScanReport(pending.Result, pending.LocatorCount, pending.Unreadable);
    }

    /// <summary>
    /// A copy of <paramref name="list"/> with each addition placed after the song
    /// at its index; an index of -1 places it before the first song.
    /// </summary>
    public static List<Song> Inserting(List<(int At, Song Song)> additions, IReadOnlyList<Song> list)
    {
        if (additions.Count == 0)
        {
            // Still a copy, so callers can modify the result without touching list.
            return [..list];
        }

        var byIndex = new Dictionary<int, List<Song>>();
        foreach (var (at, song) in additions)
        {
            if (!byIndex.TryGetValue(at, out var group))
            {
                byIndex[at] = group = [];
            }
            group.Add(song);
        }

        // Additions that share an index keep their given order. An index outside -1 to list.Count
        // - 1 is never visited, so its songs are left out. For example, [A, B] with (0, X), (-1,
        // Y), (0, Z) gives [Y, A, X, Z, B].
        var result = new List<Song>(list.Count + additions.Count);
        if (byIndex.TryGetValue(-1, out var leading))
        {
            result.AddRange(leading);
        }
        for (int i = 0; i < list.Count; i++)
        {
            result.Add(list[i]);
            if (byIndex.TryGetValue(i, out var following))
            {
                result.AddRange(following);
            }
        }
        return result;
    }

    private (ScanResult Result, List<(int At, Song Song)> Additions) ReconcileSetList(
        System.Collections.Generic.IReadOnlyList<LiveCuePoint> locators)
    {
        // refs keeps Songs' order, so the plan's indexes, Orphaned included, point into both
        // lists.
        var refs = Songs.Select(s => new LocatorReconciler.SongRef(
                s.Name, s.Marker, s.IsNoteRow, s.HeldLocators)).ToList();
        var plan = LocatorReconciler.BuildPlan(
            refs, locators, MarkerBeats, MarkerNames);

        // Apply the plan: existing songs move to their Locators, new Locators are
        // collected as additions placed after the song before them.
        var entries   = new List<Song>(plan.Entries.Count);
        var additions = new List<(int At, SongBuilder.Mark Mark)>();
        foreach (var entry in plan.Entries)
        {
            if (entry.IsNew)
            {
                var cue = locators.FirstOrDefault(c => c.Number == entry.Marker)!;
                // This is the index of the last kept song so far, or -1 when the new Locator comes
                // before every kept song, matching Inserting's leading slot. Positions are stored
                // in thousandths of a beat: 32.5 beats becomes 32500.
                additions.Add((entries.Count - 1,
                    new SongBuilder.Mark(entry.Marker, (long)Math.Round(cue.Beats * 1000.0), cue.Name ?? "")));
            }
            else
            {
                // entry.Index points into Songs as it stood before this rebuild, so it has to be
                // read before SetSongs below replaces the list.
                var song = Songs[entry.Index];
                song.Marker = entry.Marker;
                entries.Add(song);
            }
        }

        var currentId = CurrentSong?.Id;
        // Start markers were already set from the plan above, so with includingStart left false
        // only length markers and loop bounds are renumbered here.
        SetSongs(Renumbered(entries, plan.LocatorRenumbering));
        // Section names and colours, lyrics and the last reading are keyed by Locator number as
        // well, so they move with the songs, as they do when Live renumbers while connected.
        RekeyScannedPositions(plan.LocatorRenumbering);
        CurrentIndex  = currentId is { } id ? IndexOf(id) : null;

        // Each song's span in beats: from its Locator to its end Locator, or to
        // its length at the current tempo.
        var spans = Songs
            .Where(s => !s.IsNoteRow)
            .Select(s => LocatorBeats(s.Marker) is { } start
                      && (EndLocatorBeats(s) is { } end
                          ? end
                          : s.LengthSeconds is { } len
                          && Midi?.Tempo is { } tempo && tempo > 0
                          ? start + len * tempo / 60.0
                          : (double?)null) is { } stop
                        ? ((double Start, double End)?)(start, stop)
                        : null)
            .OfType<(double Start, double End)>().ToList();
        // A new Locator inside an existing song's span belongs to that song; only
        // those outside every span become songs of their own.
        var rescans = additions
            .Where(c => !spans.Any(sp => c.Mark.Position / 1000.0 is var beats
                                        && beats > sp.Start + 0.0001
                                        && beats < sp.End   - 0.0001))
            .ToList();
        // Counted for the confirmation sheet: new Locators that aren't section names.
        _newLocatorCount = rescans.Count(c => !SongSectionName.Matches(c.Mark.Name));
        // Only new Locators outside every existing song's span reach here. A Locator within 0.0001
        // beats of a span's start or end counts as outside, so one on a song boundary still starts
        // a song. A span without an end Locator runs for the song's length at the tempo: 180
        // seconds at 120 BPM is 360 beats.
        var songs = SongBuilder.Additions(rescans, b => new Song(
            SongBuilder.Name(b, $"Song {b.Start.Number}"), b.Start.Number)
        {
            LengthMarker = b.End?.Number, StopAtEnd = b.End != null
        });

        return (new ScanResult { Orphaned = plan.Orphaned.Select(i => refs[i].Name).ToList() }, songs);
    }

    /// <summary>
    /// A copy with every song's Locator numbers rewritten to where they now
    /// stand. Song order is untouched: a renumbering keeps the structure the
    /// operator built and only follows its positions.
    /// </summary>
    private static List<Song> Renumbered(
        System.Collections.Generic.IReadOnlyList<Song> list,
        System.Collections.Generic.IReadOnlyDictionary<int, int> moved,
        bool includingStart = false)
    {
        if (moved.Count == 0)
        {
            // Still a copy, so the caller may modify it freely.
            return [..list];
        }

        var result = new List<Song>(list.Count);
        foreach (var original in list)
        {
            var song = original;
            if (song.IsNoteRow)
            {
                result.Add(song);
                continue;
            }
            if (includingStart && moved.TryGetValue(song.Marker, out var m))
            {
                song.Marker = m;
            }
            if (song.LengthMarker is { } length && moved.TryGetValue(length, out var mm))
            {
                song.LengthMarker = mm;
            }

            // The song gets a fresh list, so the list it held before is never written to.
            song.Loops = new List<SongLoop>(song.Loops);
            for (int i = 0; i < song.Loops.Count; i++)
            {
                var loop = song.Loops[i];
                // Only loops bounded by Locators carry Locator numbers.
                if (loop.Bounds != LoopBounds.Locator)
                {
                    continue;
                }
                // Each lookup uses the number as it was, so moves never chain: with 3→4 and 4→5, a
                // loop starting at 3 ends up at 4, not 5.
                if (moved.TryGetValue(loop.Start, out var s))
                {
                    loop.Start = s;
                }
                if (moved.TryGetValue(loop.End, out var e))
                {
                    loop.End = e;
                }
                // Written back by index so the change lands even when SongLoop is a value type.
                song.Loops[i] = loop;
            }
            result.Add(song);
        }
        return result;
    }

    /// <summary>
    /// Renumber the recorded positions to match renumbered songs: every marker keyed
    /// by number (positions, beats, names) moves with its song.
    /// </summary>
    private void RekeyScannedPositions(
        System.Collections.Generic.IReadOnlyDictionary<int, int> moved)
    {
        if (moved.Count == 0)
        {
            return;
        }

        var positions = _markerPositions
            .Where(p => !moved.ContainsKey(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        var beats = _markerBeats
            .Where(p => !moved.ContainsKey(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        var names = _markerNames
            .Where(p => !moved.ContainsKey(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        // Section names are keyed the same way — the Locator a section starts at — so
        // a renumbering must carry them with their Locators or a section would revert
        // to its default name.
        var sectionNames = _sectionNames
            .Where(p => !moved.ContainsKey(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        var sectionColors = _sectionColors
            .Where(p => !moved.ContainsKey(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        // Every value is read from the old maps, never from the ones being built, so a swap such
        // as 2→3 with 3→2 exchanges the two entries. Order only matters when two numbers move to
        // the same one: the lowest is written last and wins.
        foreach (var (from, to) in moved.OrderByDescending(p => p.Key))
        {
            if (_markerPositions.TryGetValue(from, out var pos))
            {
                positions[to] = pos;
            }
            if (_markerBeats.TryGetValue(from, out var be))
            {
                beats[to] = be;
            }
            if (_markerNames.TryGetValue(from, out var nm))
            {
                names[to] = nm;
            }
            if (_sectionNames.TryGetValue(from, out var sn))
            {
                sectionNames[to] = sn;
            }
            if (_sectionColors.TryGetValue(from, out var sc))
            {
                sectionColors[to] = sc;
            }
        }
        _markerPositions = positions;
        _markerBeats     = beats;
        _markerNames     = names;
        RaiseMarkerMaps();
        ReplaceSectionNames(sectionNames);
        ReplaceSectionColors(sectionColors);
        // The sheets keyed the same way move with them.
        RekeyMeterBefore(moved);
        RekeyLyrics(moved);
    }

    /// <summary>
    /// A scan's rebuild rewrites every song that has a Locator — and names carry
    /// the Locator's name — so a rename made in Live has to be followed here, or
    /// the first rescan reverts it.
    /// </summary>
    private void FollowMarkerNames(System.Collections.Generic.IReadOnlyList<LiveCuePoint> locators)
    {
        // The locator listener is following in the other direction: it renames
        // Locators from song names. Rewriting song names from those same readings
        // would only echo the listener's own rename back at it.
        if (ListenerLocked)
        {
            return;
        }
        var fresh = new Dictionary<int, string>();
        foreach (var cue in locators)
        {
            // When two Locators share a number, the first one wins.
            fresh.TryAdd(cue.Number, cue.Name);
        }

        // Edited on a copy; the song list is replaced only when a name actually changed.
        var songs   = new List<Song>(_songs);
        bool changed = false;
        for (int i = 0; i < songs.Count; i++)
        {
            var song = songs[i];
            if (song.IsNoteRow || !fresh.TryGetValue(song.Marker, out var name))
            {
                continue;
            }
            var previous           = _markerNames.TryGetValue(song.Marker, out var p) ? p : null;
            var defaultName        = $"Song {song.Marker}";
            // A song still carrying its default "Song n" name takes the Locator's name even when
            // that name hasn't changed.
            if (name == previous && song.Name.Trim() != defaultName)
            {
                continue;    // The Locator kept its name and the song has a name — nothing moved.
            }
            if (!SongBuilder.IsAutomaticName(song.Name, previous, defaultName))
            {
                continue;    // The operator named this song — theirs survives a rescan.
            }
            // Already showing that name, so there is no change and no log line.
            if (SongBuilder.AutomaticName(name, defaultName) == song.Name)
            {
                continue;
            }
            song.Name = SongBuilder.AutomaticName(name, defaultName);
            songs[i]  = song;
            changed   = true;
        }
        if (!changed)
        {
            return;
        }
        ShowLog.Line("·  Song names follow their renamed markers");
        SetSongs(songs);
    }

    /// <summary>Tell the marker maps' observers they have new contents.</summary>
    private void RaiseMarkerMaps()
    {
        Raise(nameof(MarkerPositions));
        Raise(nameof(MarkerBeats));
        Raise(nameof(MarkerNames));
        Raise(nameof(SetLengthSeconds));
    }

    private void ApplyRenumbering(System.Collections.Generic.IReadOnlyDictionary<int, int> moved)
    {
        if (moved.Count == 0)
        {
            return;
        }
        ShowLog.Line("·  Locators renumbered: " + string.Join(", ",
            moved.OrderBy(m => m.Key).Select(m => $"{m.Key}→{m.Value}")));
        // Unlike the scan, nothing has moved the start markers yet, so they are renumbered too.
        var songs = Renumbered(Songs, moved, includingStart: true);
        // An undo entry is recorded only when a song actually changed. The marker maps are
        // re-keyed either way.
        if (!songs.SequenceEqual(Songs))
        {
            RecordUndo(false);
            SetSongs(songs);
        }
        RekeyScannedPositions(moved);
        // Keeps the playhead's Locator in step, so following carries on under the new number.
        if (_currentMarker is { } current && moved.TryGetValue(current, out var renumbered))
        {
            _currentMarker = renumbered;
        }
        HasUnsavedChanges = true;

        // Hand the moves to the caller, so that writing them doesn't have to
        // repeat the reconciliation.
        LastLocatorRenumbering = new Dictionary<int, int>(moved);
        // Counted separately: renumberings can pile up faster than the caller
        // drains them, and a single slot silently loses the older ones.
        LocatorRenumberings++;
    }

    /// <summary>
    /// What <paramref name="song"/> carries once the last renumbering has been
    /// applied to it — for a song read out of Songs before that renumbering, whose
    /// old Locator numbers must not be written back.
    /// </summary>
    public Song RenumberedNow(Song song) =>
        Renumbered(new[] { song }, LastLocatorRenumbering, includingStart: true).FirstOrDefault(song);

    private void LocatorsChanged()
    {
        // A scan reads the Locators itself; only note that they changed.
        if (Scanning)
        {
            LocatorsEdited();
            return;
        }
        var midi = Midi;
        if (midi == null)
        {
            return;
        }
        var locators = midi.CuePoints;

        // Act only on a set the reconciler recognises as a renumbering of the one
        // last read; anything else is left to the Scan.
        if (!LocatorReconciler.RecognisesSet(MarkerBeats, locators))
        {
            return;
        }
        ApplyRenumbering(LocatorReconciler.Renumbering(MarkerBeats, locators));
        LocatorsEdited();
    }

    /// <summary>
    /// A locator was moved or renamed: the positions just recorded are stale, so
    /// a measure is scheduled once the edits settle.
    /// </summary>
    private void LocatorsEdited()
    {
        _locatorMeasureWanted = true;
        ScheduleLocatorMeasure();
    }

    /// <summary>
    /// Settles the set's locators once the change notifications have stopped: the
    /// delay is between writes, not from the first of them, which is what makes a
    /// rename gesture's several writes count as one.
    /// </summary>
    private void ScheduleLocatorMeasure()
    {
        _locatorMeasureTimer?.Stop();
        _locatorMeasureTimer ??= BuildLocatorMeasureTimer();
        _locatorMeasureTimer.Start();
    }

    /// <summary>
    /// The settle timer: built once and reused, it fires once per settled gesture.
    /// </summary>
    private DispatcherTimer BuildLocatorMeasureTimer()
    {
        // At Background priority, ticks wait behind input and rendering work on the dispatcher.
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = LocatorMeasureDelay };
        timer.Tick += delegate
        {
            // A DispatcherTimer repeats until stopped. Stopping it here makes it fire once per
            // settled gesture.
            timer.Stop();
            MeasureEditedLocators();
        };
        return timer;
    }

    private void MeasureEditedLocators()
    {
        if (!_locatorMeasureWanted)
        {
            return;
        }
        if (Scanning)
        {
            // A scan has the transport; measuring alongside it would run one
            // transport over another. Wait until it is done.
            ScheduleLocatorMeasure();
            return;
        }
        // While playing, the flag stays set, so the measure waits for TakeUpPendingLocatorMeasures
        // instead of being lost.
        if (IsPlaying || (Midi?.TransportRunning ?? false))
        {
            return;
        }

        // Cleared before measuring, so edits made during the measure ask for another one.
        _locatorMeasureWanted = false;
        ScanAllLocators();
    }

    /// <summary>
    /// Schedules any locator measure that was deferred.
    /// </summary>
    private void TakeUpPendingLocatorMeasures()
    {
        if (!_locatorMeasureWanted)
        {
            return;
        }
        ScheduleLocatorMeasure();
    }
}
