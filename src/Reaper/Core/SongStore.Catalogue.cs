using Licensing;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Core;

// SongStore: keeps the set list tied to the project's Marker and Region numbers.
public sealed partial class SongStore : Observable
{
    // The set list's references, matched onto the project's cues, and the set
    // list rebuilt to line up with them.
    (ScanResult Report,
        List<(int Position, Song Song)> Additions) ReconcileSetList(
        IReadOnlyList<MarkerReconciler.Cue> cues)
    {
        var refs = Songs.Select(s => new MarkerReconciler.SongRef(
            s.Name, s.Kind, s.Marker, s.IsNoteRow,
            s.HeldMarkers, s.HeldRegions)).ToList();
        var matched = MarkerReconciler.BuildPlan(refs, cues, MarkerPositions,
            MarkerNames, RegionPositions, RegionNames);
        var updated = new List<Song>(matched.Entries.Count);
        var additions = new List<(int, Song)>();
        // New Marker entries the project holds, built into Songs further down.
        var chosen = new List<(int Index, SongBuilder.Mark Mark)>();
        for (int i = 0; i < matched.Entries.Count; i++)
        {
            var entry = matched.Entries[i];
            if (entry.IsNew
                && entry.Kind == SongKind.Marker
                && cues.Any(c => c.Kind == SongKind.Marker
                    && c.Number == entry.Number))
            {
                var cue = cues.First(c => c.Kind == SongKind.Marker
                    && c.Number == entry.Number);
                // The index stored is the position of the last kept Song so far, so a new Marker
                // entry slots in after it; it is -1 when no kept Song comes before it.
                chosen.Add((updated.Count - 1,
                    new SongBuilder.Mark(entry.Number, cue.StartFrames,
                        cue.Name ?? "")));
            }
            else if (entry.IsNew)
            {
                // A new Region Song stops at its end; a new Marker Song from here does not.
                additions.Add((updated.Count - 1,
                    new Song(entry.Name, entry.Number, entry.Kind)
                    {
                        StopAtEnd = entry.Kind == SongKind.Region,
                    }));
            }
            else
            {
                // A kept Song takes the number its cue has now.
                var song = Songs[entry.Index];
                song.Marker = entry.Number;
                updated.Add(song);
            }
        }
        var markers = cues.Where(c => c.Kind == SongKind.Marker).ToList();
        var markerNumbers = markers.Select(c => c.Number).ToHashSet();
        var moved = new Dictionary<int, int>();
        foreach (var (oldNumber, position) in MarkerPositions)
        {
            // Markers still in the catalogue kept their number and are never treated as moved.
            if (markerNumbers.Contains(oldNumber)) continue;
            // A Marker gone from the catalogue follows the lowest-numbered
            // new Marker standing at its position, if there is one.
            int? landed = null;
            // A candidate must start within 2 frames of the vanished Marker and must not already
            // have stood there under its own number. Of several candidates, the lowest number
            // wins. For example, Marker 5 at frame 48000 is gone and new Marker 9 sits at 48001,
            // so 5 maps to 9.
            foreach (var cue in markers)
                if (Math.Abs(cue.StartFrames - position) <= 2
                    && (!MarkerPositions.TryGetValue(cue.Number, out var p)
                        || Math.Abs(p - position) > 2)
                    && (landed is not { } l || cue.Number < l))
                    landed = cue.Number;
            if (landed is { } moveDestination) moved[oldNumber] = moveDestination;
        }
        if (moved.Count > 0)
        {
            for (int i = 0; i < updated.Count; i++)
            {
                var song = updated[i];
                // Note rows carry no Marker references to follow.
                if (song.IsNoteRow) continue;
                if (song.LengthMarker is { } lengthMark
                    && moved.TryGetValue(lengthMark, out var lengthDestination))
                    song.LengthMarker = lengthDestination;
                if (song.Loops.Any(IsMovedLoop))
                {
                    var loops = new List<SongLoop>(song.Loops);
                    for (int n = 0; n < loops.Count; n++)
                    {
                        // Only loops bounded by Markers refer to Marker numbers, so only they are
                        // rekeyed.
                        if (loops[n].Bounds != LoopBounds.Marker) continue;
                        var loop = loops[n];
                        if (moved.TryGetValue(loop.StartMarker, out var start))
                            loop.StartMarker = start;
                        if (moved.TryGetValue(loop.EndMarker, out var end))
                            loop.EndMarker = end;
                        loops[n] = loop;
                    }
                    song.Loops = loops;
                }
                updated[i] = song;
            }
            ReplaceSectionNames(Rekeyed(_sectionNames, moved));
            ReplaceSectionColors(Rekeyed(_sectionColors, moved));
            RekeyLyrics(moved);
        }
        // The current Song is found again by Id, since the rebuilt list can shift its index.
        var currentId = CurrentSong?.Id;
        SetSongs(updated);
        CurrentIndex = currentId is { } id ? IndexOf(id) : null;
        // The project areas the Songs already cover.
        var spans = new List<(int Start, int End)>();
        foreach (var song in Songs.Where(s => !s.IsNoteRow))
        {
            if (FindCue(song.Kind, song.Marker) is not { } mine) continue;
            if (song.Kind == SongKind.Region)
            {
                if (mine.EndFrames is { } myEnd)
                    spans.Add((mine.StartFrames, myEnd));
            }
            else if (song.LengthEndMarker is { } lengthMarker
                && FindCue(SongKind.Marker, lengthMarker) is { } end)
            {
                spans.Add((mine.StartFrames, end.StartFrames));
            }
            else if (song.LengthSeconds is { } seconds)
            {
                // A length in seconds becomes frames. For example, at 100 frames per second, 30 s
                // starting at frame 1000 covers (1000, 4000).
                spans.Add((mine.StartFrames,
                    mine.StartFrames + seconds * FramesPerSecond));
            }
        }
        foreach (var (_, song) in additions)
        {
            if (song.Kind != SongKind.Region) continue;
            if (FindCue(SongKind.Region, song.Marker) is { } cue
                && cue.EndFrames is { } end)
                spans.Add((cue.StartFrames, end));
        }
        // New Markers go through NotInSpans against the areas above before Songs are built from
        // them.
        var freeMarks = chosen.Where(NotInSpans).ToList();
        // This counts the new Markers whose names don't match the section-name pattern.
        _newMarkerCount = freeMarks.Count(c => !SongSectionName.Matches(c.Mark.Name));
        additions.AddRange(SongBuilder.Additions(freeMarks, b => new Song(
            SongBuilder.Name(b, $"Song {b.Start.Number}"),
            b.Start.Number, SongKind.Marker)
        {
            LengthMarker = b.End?.Number,
            StopAtEnd = b.End is not null,
        }));
        var report = new ScanResult();
        List<string> orphaned = new List<string>();
        orphaned.AddRange(matched.Orphaned.Select(RefName));
        report.Orphaned = orphaned;
        return (report, additions);

        // A Marker-bounded loop with an end whose Marker moved to another number.
        bool IsMovedLoop(SongLoop loop) => loop.Bounds == LoopBounds.Marker
            && (moved.ContainsKey(loop.StartMarker) || moved.ContainsKey(loop.EndMarker));

        // The project's cue of that kind and number now, if it has one.
        MarkerReconciler.Cue? FindCue(SongKind kind, int number)
            => cues.FirstOrDefault(c => c.Kind == kind && c.Number == number);

        // A new Marker strictly inside an area a Song already covers is one of its sections; one
        // within 2 frames of an edge still starts a Song of its own.
        bool NotInSpans((int Index, SongBuilder.Mark Mark) c)
            => !spans.Any(s => c.Mark.Position > s.Start + 2 && c.Mark.Position < s.End - 2);

        // An unnamed row is reported by its cue, so the report never lists an empty name.
        static string RefName(MarkerReconciler.SongRef r)
            => r.Name.Trim().Length > 0 ? r.Name : $"{r.Kind} {r.Marker}";
    }

    // The project's Markers or Regions changed: applies the new catalogue.
    void CatalogueChanged()
    {
        // While a scan runs, the import applies the catalogue itself with replacing set.
        if (Scanning || Midi is not { } midi) return;
        // A catalogue the current maps don't recognise as this project is
        // not applied.
        var cues = CatalogueCues(midi);
        // Empty maps accept any catalogue. Once maps exist, a catalogue they don't recognise is
        // left unapplied.
        if ((_markerPositions.Count > 0 || _regionPositions.Count > 0)
            && !MarkerReconciler.RecognisesProject(MarkerPositions, RegionPositions, cues))
            return;
        ApplyCatalogue(cues, false);
    }

    // The full REAPER catalogue as bare references, the input the matching
    // works with.
    static List<MarkerReconciler.Cue> CatalogueCues(ReaperSync midi)
    {
        var cues = new List<MarkerReconciler.Cue>(
            midi.Markers.Count + midi.Regions.Count);
        foreach (var c in midi.Markers)
            cues.Add(new MarkerReconciler.Cue(SongKind.Marker, c.Number,
                c.StartFrames, null, c.Name));
        foreach (var c in midi.Regions)
            cues.Add(new MarkerReconciler.Cue(SongKind.Region, c.Number,
                c.StartFrames, c.EndFrames, c.Name));
        return cues;
    }

    // Applies a catalogue. Replacing starts the maps afresh; otherwise the
    // cues are merged into the maps already held.
    void ApplyCatalogue(
        IReadOnlyList<MarkerReconciler.Cue> cues, bool replacing)
    {
        // TryAdd keeps the first entry when two Songs share an Id.
        var priorFirst = new Dictionary<Guid, int>();
        foreach (var s in Songs) priorFirst.TryAdd(s.Id, FirstSectionId(s));
        // These are copies, so the held maps stay intact for the comparisons further down.
        var positions = replacing
            ? new Dictionary<int, int>()
            : new Dictionary<int, int>(_markerPositions);
        var names = replacing
            ? new Dictionary<int, string>()
            : new Dictionary<int, string>(_markerNames);
        var regionSpans = replacing
            ? new Dictionary<int, RegionSpan>()
            : new Dictionary<int, RegionSpan>(_regionPositions);
        var regionNames = replacing
            ? new Dictionary<int, string>()
            : new Dictionary<int, string>(_regionNames);
        foreach (var cue in cues)
        {
            if (cue.Kind == SongKind.Marker)
            {
                positions[cue.Number] = cue.StartFrames;
                names[cue.Number] = cue.Name;
            }
            else
            {
                // A Region with no end gets no new span. When merging, it keeps any span it
                // already had.
                if (cue.EndFrames is { } end)
                    regionSpans[cue.Number] =
                        new RegionSpan(cue.StartFrames, end);
                regionNames[cue.Number] = cue.Name;
            }
        }
        var songs = new List<Song>(_songs);
        var renamedAny = false;
        for (int i = 0; i < songs.Count && !ListenerLocked; i++)
        {
            var song = songs[i];
            if (song.IsNoteRow) continue;
            var region = song.Kind == SongKind.Region;
            if (!(region ? regionNames : names)
                    .TryGetValue(song.Marker, out var cueName)) continue;
            // This is the cue name from the maps held before this catalogue, which is what the
            // Song's name is compared against.
            var old = region
                ? _regionNames.TryGetValue(song.Marker, out var r) ? r : null
                : _markerNames.TryGetValue(song.Marker, out var m) ? m : null;
            var automatic = region
                ? $"Region {song.Marker}" : $"Song {song.Marker}";
            // An unchanged cue name skips the Song unless the Song still carries the automatic
            // name, so a Song named "Song 4" still picks up its cue's name.
            if (cueName == old && song.Name.Trim() != automatic) continue;
            // Only names that still look automatic follow the cue, so a name the user typed is
            // kept.
            if (!SongBuilder.IsAutomaticName(song.Name, old, automatic))
                continue;
            var name = SongBuilder.AutomaticName(cueName, automatic);
            if (name == song.Name) continue;
            song.Name = name;
            songs[i] = song;
            renamedAny = true;
        }
        if (renamedAny)
        {
            ShowLog.Line("·  Song names follow their renamed markers or regions");
            SetSongs(songs);
        }
        bool changed = false;
        if (!SameMap(positions, _markerPositions))
        {
            _markerPositions = positions;
            changed = true;
        }
        if (!SameMap(names, _markerNames))
        {
            _markerNames = names;
            changed = true;
        }
        if (!SameMap(regionSpans, _regionPositions))
        {
            _regionPositions = regionSpans;
            changed = true;
        }
        if (!SameMap(regionNames, _regionNames))
        {
            _regionNames = regionNames;
            changed = true;
        }
        // With no map changed, nothing is raised, sections are not carried over and the document
        // is not marked unsaved.
        if (!changed) return;
        RaiseMarkerMaps();
        // Each Song keeps the sections it had before the catalogue changed.
        CarryFirstSections(priorFirst);
        CarryFirstSectionLyrics(priorFirst);
        // A fresh document with no Songs and no file is only marked unsaved when the catalogue
        // replaced the maps.
        if (replacing || Songs.Count > 0 || CurrentFilePath != null)
            HasUnsavedChanges = true;
    }

    static bool SameMap<TValue>(
        Dictionary<int, TValue> a, Dictionary<int, TValue> b)
    {
        // Equal counts, plus every key of a found in b with an equal value, means the same
        // contents. Equals also handles null values.
        return a.Count == b.Count
            && a.All(p => b.TryGetValue(p.Key, out var w)
                && Equals(w, p.Value));
    }

    // The marker maps and the resulting set length, raised as one set since
    // the length follows them.
    void RaiseMarkerMaps()
    {
        Raise(nameof(MarkerPositions));
        Raise(nameof(MarkerNames));
        Raise(nameof(RegionPositions));
        Raise(nameof(RegionNames));
        // The set length depends on the marker maps, so it is raised with them.
        Raise(nameof(SetLengthSeconds));
    }

    // What a scan could not carry over, as one sentence.
    static string ScanReport(ScanResult result)
    {
        // It gives null when nothing was orphaned.
        if (result.Orphaned.Count == 0) return null;
        var shown = string.Join(", ", result.Orphaned.Take(3));
        // For example, five orphaned names give "A, B, C and 2 more".
        var more = result.Orphaned.Count > 3
            ? $" and {result.Orphaned.Count - 3} more" : "";
        return $"Couldn’t find a Marker for {shown}{more}.";
    }

    // Asks the project for its whole catalogue when REAPER is running and
    // answering.
    public void RefreshCatalogue()
    {
        // The catalogue is only asked for when REAPER has answered recently.
        if (Midi is not { } m || !ReaperPresence.IsReaperRunning
            || !m.ReceivedRecently(3)) return;
        // This is not awaited, so RefreshCatalogue returns at once.
        m.RefreshCatalogueAsync(2);
    }

    // Songs built from Markers and Regions in project order. `kinds` narrows
    // what comes; a Marker at or inside a Region being imported gives no Song
    // of its own.
    public static List<Song> SongsFromCues(
        IReadOnlyList<ReaperCue> markers,
        IReadOnlyList<ReaperCue> regions,
        IReadOnlySet<SongKind> kinds)
    {
        var takenRegions = kinds.Contains(SongKind.Region)
            ? regions : Array.Empty<ReaperCue>();
        var fromMarkers = SongBuilder.Build(
            (kinds.Contains(SongKind.Marker)
                ? markers.Where(m => !takenRegions.Any(r =>
                    Math.Abs(r.Seconds - m.Seconds) < PositionTolerance
                    || (m.Seconds > r.Seconds
                        && m.Seconds < (r.End ?? r.Seconds))))
                : Enumerable.Empty<ReaperCue>())
            .Select(m => new SongBuilder.Mark(
                m.Number, (long)Math.Round(m.Seconds * 1000), m.Name)))
            .Select(b => (
                Position: b.Start.Position / 1000d,
                Song: new Song(SongBuilder.Name(b, $"Song {b.Start.Number}"),
                    b.Start.Number, SongKind.Marker)
                {
                    LengthMarker = b.End?.Number,
                    StopAtEnd = b.End is not null,
                }));
        var fromRegions = takenRegions.Select(r => (
            Position: r.Seconds,
            Song: new Song(r.Name.Length == 0 ? $"Region {r.Number}" : r.Name,
                r.Number, r.Kind) { StopAtEnd = r.Kind == SongKind.Region }));
        var merged = new List<Song>();
        // OrderBy is stable, so at equal positions Marker Songs stay ahead of Region Songs.
        merged.AddRange(fromMarkers.Concat(fromRegions)
            .OrderBy(x => x.Position).Select(x => x.Song));
        return merged;
    }

    // Imports Songs from the REAPER project, refreshing the catalogue first
    // so the markers asked for are the project's markers now.
    public async void ImportMarkers(IReadOnlySet<SongKind> kinds)
    {
        // The licence check comes before any other condition.
        if (!LicenseManager.Instance.TryBeginOperation()) return;
        if (Scanning || kinds.Count == 0) return;
        LastImportKinds = kinds;
        if (Midi is not { } midi || !midi.ReceivedRecently(3))
        {
            LastError = "REAPER isn’t connected. Open Options ▸ Setup ▸ Connect to REAPER to check the link, then import again.";
            return;
        }
        Scanning = true;
        Importing = true;
        _importCancelled = false;
        try
        {
            // The await can let a cancel land, so the flag is checked before anything is changed.
            bool refreshed = await midi.RefreshCatalogueAsync(2);
            if (_importCancelled) return;
            var markers = midi.Markers;
            var regions = midi.Regions;
            // A failed refresh and an empty project both leave the set list untouched.
            if (!refreshed || (markers.Count == 0 && regions.Count == 0))
            {
                LastError = refreshed
                    ? "No Markers or Regions were found. Add them in REAPER’s project, then import again."
                    : "REAPER is not responding. Check the connection in Options ▸ Setup ▸ Connect to REAPER, then import again.";
                return;
            }
            // Undo is recorded before the Songs are replaced, so the import can be undone.
            RecordUndo(false);
            ApplySongs(SongsFromCues(markers, regions, kinds), false);
            // The whole catalogue replaces the marker maps, so they match the
            // imported Songs.
            ApplyCatalogue(CatalogueCues(midi), replacing: true);
            // After an import the first Song is current and the playhead tracking starts over.
            CurrentIndex = Songs.Count > 0 ? 0 : null;
            _currentMarker = null;
            _playheadPast = false;
        }
        finally
        {
            Scanning = false;
            Importing = false;
        }
    }

    // The section launch cued, if any.
    public SectionMark? CuedSection
    {
        get => _cuedSection;
        private set => Set(ref _cuedSection, value, nameof(CuedSection));
    }

    // The section launch queued, if any. Queuing a section drops a queued
    // Song; a section in the Song whose loop was let go waits behind it.
    public SectionMark? QueuedSection
    {
        get => _queuedSection;
        private set
        {
            // Set reports no change when the value is the same, and nothing else is done.
            if (!Set(ref _queuedSection, value, nameof(QueuedSection))) return;
            // A section and a Song are never queued together.
            if (value is not null && QueuedSongId is not null)
            {
                QueuedSongId = null;
                SendQueueState();
            }
            IsSectionQueuedAfterLoop = false;
            // Item1 of the let-go loop is the Id of the Song whose loop was let go.
            if (value is { } queued && _releasedLoop is { } released
                && released.Item1 == queued.Song)
                IsSectionQueuedAfterLoop = true;
        }
    }

    // Whether the queued section belongs to the Song whose loop was let go.
    public bool IsSectionQueuedAfterLoop { get; private set; }

    // Remembers where the let-go loop ends and the bar length; a section
    // queued in the playing Song now waits behind the loop.
    void NoteLoopLetGo()
    {
        // This is only recorded with a current loop, a REAPER link and a playing Song.
        if (CurrentLoop is { } loop
            && Midi is { } m && CurrentSong is { } held)
        {
            _releasedLoop = (held.Id, new QueuedLoopLaunch
            {
                EndSeconds = loop.EndSeconds,
                BarSeconds = m.SecondsPerBar,
            });
        }
        // A section already queued in the playing Song now waits behind the loop.
        if (QueuedSection is { } queued && CurrentSong is { } playing
            && queued.Song == playing.Id)
            IsSectionQueuedAfterLoop = true;
    }
}
