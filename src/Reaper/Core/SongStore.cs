/*
 * Lays out each song as the sections of its arrangement bar and edits the names, colours and loops
 * attached to those sections. ArrangementSections reads the current marker and region positions,
 * splits the song's span at every marker inside it, and gives each part a name, a colour, a loop
 * state and an off-grid flag. The editing methods first call it to find which section ids exist.
 * They then record an undo step, build a fresh dictionary or loop list, and hand it to the store.
 * The name and colour dictionaries are keyed by section id. A region song's opening uses the
 * negated region number, so it never clashes with a positive marker id. Every edit is ignored
 * while ListenerLocked is set.
 */
using System.Windows.Threading;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Core;

/// <summary>
/// The songs the cue sheet is built from, observable for the view, with
/// the section names that go with them.
/// </summary>
public sealed partial class SongStore : Observable
{
    private const string DefaultsKey = "veltevo.reaper.songs.v1";
    private const string ModeKey = "veltevo.reaper.mode.v1";
    private const string LinkPromptedKey = "veltevo.reaper.midiPrompted.v1";
    private const string LinkSuppressedKey = "veltevo.reaper.linkSetupSuppressed.v1";
    private const string StartupGuideHiddenKey = "veltevo.reaper.hideStartupGuide.v1";
    private const string SubtitleKey = "veltevo.reaper.setlistSubtitle.v1";
    private const string PdfSettingsKey = "veltevo.reaper.setlistPDFSettings.v1";
    private const string RecentKey = "veltevo.recent.v1";
    private const string LastProjectKey = "veltevo.reaper.lastProject.v1";
    private const string ImportKindsKey = "veltevo.reaper.importKinds.v1";

    private bool _hasUnsavedChanges = false;

    private Mode _mode = Mode.Check;

    private string? _currentFilePath;

    private bool _pendingImportPrompt;

    private bool _importOptionsRequested;

    private bool _setlistEditorRequested;

    private bool _pendingPdfExport;

    private bool _linkSetupSuppressed;

    private ulong _editSerial;

    private ulong _recoveredSerial;

    private DispatcherTimer? _recoveryTimer;

    private (int undoCount, bool wasDirty)? _addedRow;

    private Guid? _editorUndoSongId;

    private Song? _copiedSong;
    private bool _didLoadShow = false;
    private byte[]? _appearanceBaseline;
    private bool _retired;

    /// <summary>
    /// Measured in beats; CueOnBarLine uses it both for how close a cue must be to a bar start and
    /// for how much slack a near-full bar gets.
    /// </summary>
    private const double BarTolerance = 0.02;

    private Handover? _handover;
    private Guid? _handoverDeclined;
    private Guid? _queueHandoverFor;
    private bool _hasDrivenQuantization;
    private bool _stopAtEndArmedValue;
    private double? _armedEndSeconds;
    private PendingLaunch? _pendingLaunch;
    private bool _hasDrivenLoop;
    private const double LoopEdge = 0.5;
    /// <summary>
    /// Slack in seconds when checking whether a loop span covers a section; a loop starting at
    /// 9.995 s still covers a section that runs from 10 s.
    /// </summary>
    private const double LoopEnter = 0.01;
    /// <summary>
    /// In seconds; multiplied by FramesPerSecond it allows 1.5 frames, so a marker counts as
    /// sitting at a song's opening only if it is within one whole frame of it.
    /// </summary>
    public const double PositionTolerance = 0.05;
    private bool _loopedThisRun;
    /// <summary>
    /// Marker, region and playhead positions are whole frames; dividing by this turns them into
    /// seconds, so 300 frames is 10 s.
    /// </summary>
    public const int FramesPerSecond = 30;
    private double? _lastNotedProgress;
    private const double ProgressSnapSeconds = 0.5;
    private DispatcherTimer? _progressTimer;
    private Guid? _endCrossingArmedFor;
    private (Guid, int)? _lyricsShown;
    private (string, int)? _lyricsUndoSession;
    private bool? _pluginMetronome;
    private DispatcherTimer? _pluginTimer;
    private bool _pluginCountIn;
    private bool _owesMidiReset;
    private byte[]? _heldSyncedShow;
    private bool _syncUntickedAlone;
    private int _safetyStrikes;
    private const double ResyncSeconds = 2d;
    private int _offStrikes;
    private int _resyncTries;
    private bool _resyncGaveUp;
    private int _rowChanges;
    private bool _linkLostHere;
    private bool _pressAfterRowChanges;
    private int? _lastMainIndex;
    private bool? _mainPlayingHeard;
    private double? _safetyStrikePosition;
    private DispatcherTimer? _runawayTimer;
    private bool _queuing;
    private Guid? _queuedSongId;
    private bool _endArmedForQueue;
    private bool _queuedStartsAtSongEnd;
    private QueuedLoopLaunch? _queueAfterLoop;
    private bool _scanning;
    private bool _scanningMarkers;
    private bool _importing;
    private bool _scanCancelled;
    private bool _importCancelled;
    private int? _pendingImportCount;
    private PendingScanImport _pendingScanImport;
    private int _newMarkerCount;
    private SectionMark? _cuedSection;
    private SectionMark? _queuedSection;
    private SectionMark? _countingIn;
    private double? _countInUntil;
    private double _countInFrom;
    private (int Marker, double Seconds, bool JumpQuantized)? _sectionLaunch;
    private (Guid, QueuedLoopLaunch)? _releasedLoop;
    private (Guid Song, int Marker, double Seconds)? _startingIn;
    private int? _sectionLaunchLeaving;
    private double? _countInStaleReading;
    private (int, DateTime)? _mainCountIn;
    private Guid? _selectionAnchor;
    private bool _isPlaying;
    private int? _currentIndex;
    private int? _playbackElapsedSeconds;
    private int? _playbackReachedSeconds;
    private bool _recordArmed;
    private LoopRun? _loopRun;
    private DispatcherTimer? _playbackTimer;
    private DateTime? _playbackStartDate;
    private int? _lastElapsedFrames;
    private int _repeatedFrames;
    private int? _lastPositionalFrames;
    private bool _commError;
    private string? _lastError;
    private bool _didWarnLiveNotRunning;
    private bool _didWarnNotLinked;
    private int? _currentMarker;
    /// <summary>
    /// StoppedLineFraction returns null unless this is set, whatever the playhead reading.
    /// </summary>
    private bool _playheadPast;
    private ReaperSync? _midi;
    private DispatcherTimer? _followTimer;
    private int? _lastFollowedClocks;
    private int _pendingNavigations;
    private int? _pendingNavTarget;
    private DateTime? _restartGuardStoppedAt;
    private DateTime? _plannedStart;
    private DispatcherTimer? _plannedStartTimer;
    private int _drivingSends;
    private int? _lastSyncedPosition;
    private bool _dawStoppedItself;

    /// <summary>The names given to sections, keyed by section id.</summary>
    public IReadOnlyDictionary<int, string> SectionNames => _sectionNames;

    private void ReplaceSectionNames(Dictionary<int, string> names)
    {
        // An unchanged set of names raises no change notice. The incoming dictionary is kept as
        // given, so callers pass a copy rather than the live one.
        if (names.Count == _sectionNames.Count
            && names.All(p => _sectionNames.TryGetValue(p.Key, out var name) && name == p.Value)) return;
        _sectionNames = names;
        Raise(nameof(SectionNames));
    }

    /// <summary>The colours given to sections, keyed by section id.</summary>
    public IReadOnlyDictionary<int, string> SectionColors => _sectionColors;

    private void ReplaceSectionColors(Dictionary<int, string> colors)
    {
        if (colors.Count == _sectionColors.Count
            && colors.All(p => _sectionColors.TryGetValue(p.Key, out var colour) && colour == p.Value)) return;
        _sectionColors = colors;
        Raise(nameof(SectionColors));
    }

    /// <summary>
    /// The song's sections as the arrangement bar draws them, one for each
    /// marker inside its span. Empty when the song has no span to show.
    /// </summary>
    public IReadOnlyList<ArrangementBarSection> ArrangementSections(Song song)
    {
        // The matcher carries the song's opening frame into the LINQ predicates below.
        var matcher = new RegionStartMatcher();
        matcher.song = song;
        if (song.IsNoteRow || song.NoPlayback) return Array.Empty<ArrangementBarSection>();

        // The span is [start, end) in frames. For a marker song starting at 300 with length 900,
        // end is 1200 and total is 900.
        int end;
        if (song.Kind == SongKind.Region)
        {
            // A missing or empty region gives no sections, which also keeps total above zero for
            // the fraction divisions further down.
            if (!RegionPositions.TryGetValue(song.Marker, out var region) || region.End <= region.Start)
                return Array.Empty<ArrangementBarSection>();
            matcher.start = region.Start;
            end = region.End;
        }
        else
        {
            if (!MarkerPositions.TryGetValue(song.Marker, out var markerStart)
                || SongLengthFrames(song) is not { } length || length <= 0)
                return Array.Empty<ArrangementBarSection>();
            matcher.start = markerStart;
            end = markerStart + length;
        }
        var total = end - matcher.start;

        // Sorting by frame and then by id fixes which marker wins when two markers share a frame.
        var markers = MarkerPositions.OrderBy(p => p.Value).ThenBy(p => p.Key).ToList();
        // The opening point starts with the song's own id, negated for a region, and stays at the
        // span's first frame even if its id is replaced below.
        var points = new List<(int Id, int Frames)>
        {
            (song.Kind == SongKind.Marker ? song.Marker : -song.Marker, matcher.start),
        };

        if (song.Kind == SongKind.Region)
        {
            // For a region, the opening takes a marker within tolerance of its start, preferring
            // one that no other song uses as its length end marker. If every nearby marker is
            // someone's end marker, it falls back to any marker near the start.
            var filter = new RegionEndFilter();
            filter.matcher = matcher;
            filter.ends = new HashSet<int>();
            foreach (var other in Songs)
            {
                if (other.Id != song.Id && other.LengthEndMarker is { } endMarker)
                    filter.ends.Add(endMarker);
            }
            var opening = markers.Where(filter.IsUnendedRegion)
                .Concat(markers.Where(matcher.IsRegionNearPair))
                .Select(p => (int?)p.Key)
                .FirstOrDefault();
            if (opening is { } openingId) points[0] = (openingId, matcher.start);
        }

        foreach (var (id, frames) in markers)
        {
            // Markers near the opening are skipped because point 0 already stands there. A second
            // marker on a frame already taken is dropped.
            if (frames >= matcher.start && frames < end && !matcher.IsRegionNear(frames)
                && !points.Any(p => p.Frames == frames))
                points.Add((id, frames));
        }

        // Promoted means a region song's opening now carries a positive marker id, so it is named
        // like any other marker rather than getting the START default.
        var promoted = song.Kind == SongKind.Region && points[0].Id > 0;
        var midi = Midi;
        var loops = song.Loops.Where(l => l.IsSet).ToList();
        var sections = new List<ArrangementBarSection>(points.Count);
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            (int Id, int Frames)? next = i + 1 < points.Count ? points[i + 1] : null;
            var isFirst = i == 0;
            var sectionEnd = next?.Frames ?? end;

            int? loopEnd = null;
            // Only positive marker ids get a loop end. That end is the next section's marker, or
            // the song's length end marker for the last section.
            if (point.Id > 0)
            {
                if (next is not { } following) loopEnd = song.LengthEndMarker;
                else if (following.Id > 0) loopEnd = following.Id;
            }

            var loop = ArrangementLoop.None;
            // Single means a marker loop spans exactly this section. Joined means some other set
            // loop covers the whole section in seconds. An exact match is tried first.
            if (loopEnd is { } endId && loops.Any(l => l.Bounds == LoopBounds.Marker
                    && l.StartMarker == point.Id && l.EndMarker == endId))
            {
                loop = ArrangementLoop.Single;
            }
            else
            {
                var from = point.Frames / (double)FramesPerSecond;
                var to = sectionEnd / (double)FramesPerSecond;
                foreach (var candidate in loops)
                {
                    if (LoopSpan(candidate) is { } range
                        && range.Item1 <= from + LoopEnter && range.Item2 >= to - LoopEnter)
                    {
                        loop = ArrangementLoop.Joined;
                        break;
                    }
                }
            }

            var offGrid = false;
            // The first section is never flagged. For the others, the first cue whose Number
            // matches the id decides, and a cue without Beats counts as on the grid.
            if (i > 0 && midi != null)
            {
                foreach (var cue in midi.Markers)
                {
                    if (cue.Number != point.Id) continue;
                    offGrid = cue.Beats is { } beats && !CueOnBarLine(beats, cue.Bar, midi.QuarterNotesPerBar);
                    break;
                }
            }

            string name;
            // A stored name wins, even an empty one. An unnamed opening shows START only when
            // later sections follow it. Other sections fall back to the uppercased marker name, or
            // empty.
            if (_sectionNames.TryGetValue(point.Id, out var given)) name = given;
            else if (isFirst && !promoted) name = points.Count > 1 ? "START" : string.Empty;
            else name = MarkerNames.TryGetValue(point.Id, out var markerName)
                ? markerName.ToUpperInvariant()
                : string.Empty;

            // Start and end are fractions of the span. With start 300, end 1200, a point at 600
            // and the next at 900, the section runs from 0.333 to 0.667.
            sections.Add(new ArrangementBarSection(
                point.Id,
                name,
                (double)(point.Frames - matcher.start) / total,
                (double)(sectionEnd - matcher.start) / total,
                isFirst,
                loop,
                offGrid,
                loopEnd,
                _sectionColors.TryGetValue(point.Id, out var colour) ? colour : null));
        }
        return sections;
    }

    /// <summary>
    /// What ArrangementSections asks about the place a song opens on: whether a marker stands
    /// there, within PositionTolerance.
    /// </summary>
    private sealed class RegionStartMatcher
    {
        public Song song;
        public int start;

        /// <summary>
        /// Positions are whole frames, so this holds for a difference of -1, 0 or 1.
        /// </summary>
        public bool IsRegionNear(int frames) => Math.Abs(frames - start) <= PositionTolerance * FramesPerSecond;

        public bool IsRegionNearPair(KeyValuePair<int, int> marker) => IsRegionNear(marker.Value);
    }

    /// <summary>
    /// Picks a marker at a region's opening that is not where another song ends, so the region's
    /// first section takes a marker that belongs to it.
    /// </summary>
    private sealed class RegionEndFilter
    {
        public RegionStartMatcher matcher = null!;
        /// <summary>
        /// Holds the length end markers of every other song, gathered in ArrangementSections.
        /// </summary>
        public HashSet<int> ends = null!;

        public bool IsUnendedRegion(KeyValuePair<int, int> marker) =>
            !ends.Contains(marker.Key) && matcher.IsRegionNear(marker.Value);
    }

    /// <summary>
    /// Names a section. An empty name clears it, except on a song's opening
    /// section, where it stays as an empty name.
    /// </summary>
    public void SetSectionName(int marker, string name)
    {
        if (ListenerLocked) return;
        // A name for an id that no song currently shows as a section is ignored.
        if (!Songs.Any(song => ArrangementSections(song).Any(s => s.Id == marker))) return;

        var trimmed = (name ?? string.Empty).Trim();
        // An opening is a region opening, which has a negative id, or the first section of a
        // marker-kind song.
        var opens = marker < 0 || Songs.Any(song => song.Kind == SongKind.Marker
            && ArrangementSections(song) is { Count: > 0 } sections && sections[0].Id == marker);
        // Clearing an opening's name stores an empty string instead of removing it, which hides
        // the START default. Clearing any other section removes the entry.
        string? value = trimmed.Length == 0 && !opens ? null : trimmed;
        var current = _sectionNames.TryGetValue(marker, out var existing) ? existing : null;
        // Typing START on an opening with no stored name is dropped because it matches the label
        // already shown.
        if (opens && current == null && trimmed == "START") return;
        if (value == current) return;

        // The undo step is recorded before the dictionary changes, and only after the no-change
        // cases have returned early.
        RecordUndo(false);
        var names = new Dictionary<int, string>(_sectionNames);
        if (value == null) names.Remove(marker);
        else names[marker] = value;
        ReplaceSectionNames(names);
        HasUnsavedChanges = true;
    }

    /// <summary>Colours a section; "automatic" clears its colour.</summary>
    public void SetSectionColor(int marker, string raw)
    {
        if (ListenerLocked) return;
        // Unlike names, a colour is stored without checking that the id is a current section.
        var colour = raw == "automatic" ? null : raw;
        if (colour == (_sectionColors.TryGetValue(marker, out var current) ? current : null)) return;

        RecordUndo(false);
        var colours = new Dictionary<int, string>(_sectionColors);
        if (colour == null) colours.Remove(marker);
        else colours[marker] = colour;
        ReplaceSectionColors(colours);
        HasUnsavedChanges = true;
    }

    private static int OpeningId(Song song) =>
        song.Kind == SongKind.Region ? -song.Marker : song.Marker;

    /// <summary>
    /// Id of the song's FIRST section (the arrangement bar's first part),
    /// or its opening id when it has no sections.
    /// </summary>
    private int FirstSectionId(Song song)
    {
        var sections = ArrangementSections(song);
        return sections is { Count: > 0 } ? sections[0].Id : OpeningId(song);
    }

    /// <summary>
    /// After a scan, moves a song's first-section name and colour from its
    /// old id to its new one, when the old id was a region opening, the new
    /// one is a marker, and the new one has no entry of its own.
    /// </summary>
    private void CarryFirstSections(Dictionary<Guid, int> before)
    {
        var names = new Dictionary<int, string>(_sectionNames);
        var colours = new Dictionary<int, string>(_sectionColors);
        foreach (var song in Songs)
        {
            // before maps song id to the first-section id taken before the scan. Songs missing
            // from it and note rows are left alone.
            if (song.IsNoteRow || !before.TryGetValue(song.Id, out var old)) continue;
            var first = ArrangementSections(song);
            var now = first is { Count: > 0 } ? first[0].Id : OpeningId(song);
            // Nothing moves if the first id is unchanged or the old id is still one of the song's
            // sections.
            if (now == old || first.Any(s => s.Id == old)) continue;
            // Only a move from a region opening, which is negative, to a marker, which is
            // positive, is carried. For example, an old id of -4 named INTRO and a new first id of
            // 17 moves INTRO to 17.
            if (old >= 0 || now <= 0) continue;
            // An entry already stored under the new id is kept, and the old entry then stays where
            // it was.
            if (!names.ContainsKey(now) && names.TryGetValue(old, out var name))
            {
                names[now] = name;
                names.Remove(old);
            }
            if (!colours.ContainsKey(now) && colours.TryGetValue(old, out var colour))
            {
                colours[now] = colour;
                colours.Remove(old);
            }
        }
        // Both replacements compare against the current state, so a scan that changes nothing
        // raises no notice.
        ReplaceSectionNames(names);
        ReplaceSectionColors(colours);
    }

    /// <summary>
    /// The record with every moved entry under its new key. Where several
    /// entries land on one key, the one with the lowest old key wins.
    /// </summary>
    internal static Dictionary<int, TValue> Rekeyed<TValue>(
        IReadOnlyDictionary<int, TValue> record, IReadOnlyDictionary<int, int> moved)
    {
        // Unmoved entries are copied first, so a moved entry overwrites any unmoved entry at its
        // target key.
        var result = record
            .Where(p => !moved.ContainsKey(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        // Moved entries are written from the highest old key down, so the lowest old key is
        // written last and wins. With {3:a, 5:b, 9:c} and moves 3→7 and 5→7, the result is {9:c,
        // 7:a}.
        foreach (var pair in record.OrderByDescending(p => p.Key))
        {
            var (id, value) = pair;
            if (moved.TryGetValue(id, out var now)) result[now] = value;
        }
        return result;
    }

    /// <summary>Turns the loop over a section's own marker range on or off.</summary>
    public void ToggleSectionLoop(Song song, int marker)
    {
        if (ListenerLocked) return;
        var sections = ArrangementSections(song);
        var section = sections.FirstOrDefault(s => s.Id == marker);
        // Only a section with a loop end can loop: it must have a positive id, with a following
        // marker or a length end marker.
        if (section?.LoopEnd is not { } end) return;

        var updated = song;
        // The loops are rebuilt as a new list before editing, and the edited song goes through
        // Update.
        updated.Loops = [.. song.Loops];
        var index = updated.Loops.FindIndex(
            l => l.Bounds == LoopBounds.Marker
                && l.StartMarker == marker && l.EndMarker == end);
        // An exact marker loop over this range is removed; otherwise one is added. A Joined loop
        // covering the section is never touched here.
        if (index >= 0) updated.Loops.RemoveAt(index);
        else updated.Loops.Add(SongLoop.Markers(marker, end));
        Update(updated);
    }

    /// <summary>
    /// Whether the song's whole-song loop is on. Only a song with a single
    /// section has one; null where there is none or its loops cannot say.
    /// </summary>
    public bool? SongLoopState(Song song)
    {
        var sections = ArrangementSections(song);
        if (sections.Count != 1) return null;

        if (song.Kind == SongKind.Region)
        {
            // A region song counts as looped when a region loop names its region. With no set
            // loops it is off. When other loops exist the answer is unknown.
            var regional = song.Loops.Where(l => l.IsSet).ToList();
            if (regional.Any(l => l.Bounds == LoopBounds.Region
                && l.Region == song.Marker)) return true;
            return regional.Count == 0 ? false : null;
        }

        // A marker song has no answer if its section cannot loop or is covered only by a joined
        // loop. Otherwise an exact single loop means on.
        if (sections[0].LoopEnd is not { } end || sections[0].Loop == ArrangementLoop.Joined)
            return null;
        return sections[0].Loop == ArrangementLoop.Single;
    }

    /// <summary>
    /// Sets or clears the loop for the song as a whole. For a REGION song
    /// this is the loop over its region; for a MARKER-start song it is its
    /// single section's own range.
    /// </summary>
    public void ToggleSongLoop(Song song)
    {
        if (ListenerLocked) return;
        // The song is looked up again in Songs, so the stored copy is toggled rather than the
        // argument. A null state means there is nothing to toggle.
        var index = Songs.ToList().FindIndex(s => s.Id == song.Id);
        if (index < 0 || SongLoopState(Songs[index]) is not { } on) return;

        var current = Songs[index];
        if (current.Kind != SongKind.Region)
        {
            // A marker song's whole-song loop is just its one section's own loop.
            ToggleSectionLoop(current, ArrangementSections(current)[0].Id);
            return;
        }

        var updated = current;
        updated.Loops = [.. current.Loops];
        // Turning a region loop off removes every region loop on this region, not only the first.
        if (on)
            updated.Loops.RemoveAll(l => l.Bounds == LoopBounds.Region
                                        && l.Region == current.Marker);
        else
            updated.Loops.Add(new SongLoop(current.Marker));
        Update(updated);
    }

    /// <summary>
    /// Where the DAW has STOPPED inside this song, as a fraction of its
    /// span. Null while it is playing, or when the playhead is outside the
    /// song.
    /// </summary>
    public double? StoppedLineFraction(Song song)
    {
        if (IsPlaying || !_playheadPast) return null;
        int start;
        if (song.Kind == SongKind.Region)
        {
            if (!RegionPositions.TryGetValue(song.Marker, out var span)) return null;
            start = span.Start;
        }
        else if (!MarkerPositions.TryGetValue(song.Marker, out start)) return null;
        // The span uses SongLengthFrames even for a region, and both ends are inclusive. With
        // start 300, length 900 and the playhead at 750, the result is 0.5.
        if (Midi?.PositionClocks is not { } frame
            || SongLengthFrames(song) is not { } length || length <= 0
            || frame < start || frame > start + length) return null;
        return (double)(frame - start) / length;
    }

    /// <summary>
    /// Whether a cue <paramref name="beats"/> into its bar lands on a bar
    /// line. A cue with no reported bar is measured against
    /// <paramref name="fallback"/>.
    /// </summary>
    public static bool CueOnBarLine(double beats, double? bar, double fallback)
    {
        // A cue under 0.02 beats into its bar is on the line whatever the bar reading.
        if (beats < BarTolerance) return true;
        if (bar is not { } position)
            return fallback - beats > 0d && fallback - beats < BarTolerance;

        // Only the fractional part of the reported bar is used. Zero is on the line, and a half or
        // less is off.
        var fraction = position - Math.Floor(position);
        if (fraction == 0d) return true;
        if (fraction <= 0.5) return false;
        // A fraction near one passes when beats divided by fraction is within tolerance of beats.
        // At bar 8.995 with 1.99 beats, 1.99 / 0.995 = 2.0, a gap of 0.01, so it is on the line.
        return beats / fraction - beats < BarTolerance;
    }
}
