/*
 * Keeps the show's setlist state: the song list and its saved copy, per-locator section names and
 * colors, loops on arrangement sections, and recovery autosave. ArrangementSections splits a song
 * into fractional sections from MarkerPositions, and section naming, loop toggling and loop state
 * all query it, so they follow its splitting rules. Name and color edits record undo, replace
 * whole dictionaries so notifications fire, and set HasUnsavedChanges. Each dirty mark bumps an
 * edit serial that the recovery timer compares before writing a copy. The constructor reads songs,
 * mode, subtitle and PDF settings from Defaults and falls back to empty values when stored data
 * can't be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core
{
    /// <summary>App state: songs, Play/Stop, live sync, setlist editing.</summary>
    public sealed partial class SongStore : Observable
    {
        /// <summary>
        /// Last beats-per-bar reading passed to HeardSignature; reset to null by ReplaceMixedMeter
        /// for a new set, so the first reading in a set is never counted as a change.
        /// </summary>
        private double? _signatureHeard;
        
        /// <summary>
        /// Keys for values kept in Defaults; changing a key's text leaves values stored under the
        /// old key unread.
        /// </summary>
        private const string DefaultsKey = "veltevo.jalmetec.songs.v1";
        private const string ModeKey = "veltevo.jalmetec.mode.v1";
        private const string LinkPromptedKey = "veltevo.jalmetec.midiPrompted.v1";
        private const string LinkSuppressedKey = "veltevo.jalmetec.linkSetupSuppressed.v1";
        private const string StartupGuideHiddenKey = "veltevo.jalmetec.hideStartupGuide.v1";
        private const string SubtitleKey = "veltevo.jalmetec.setlistSubtitle.v1";
        private const string PdfSettingsKey = "veltevo.jalmetec.setlistPDFSettings.v1";
        private const string RecentKey = "veltevo.recent.v1";
        private const string LastProjectKey = "veltevo.jalmetec.lastProject.v1";

        private bool _hasUnsavedChanges;
        private string _currentFilePath;
        private bool _pendingImportPrompt;
        private bool _importOptionsRequested;
        private bool _setlistEditorRequested;
        
        private bool _pendingPdfExport;
        private bool _linkSetupSuppressed;
        /// <summary>
        /// Incremented on every dirty mark; _recoveredSerial holds the serial last written to
        /// recovery, so the timer skips ticks when nothing new was edited.
        /// </summary>
        private ulong _editSerial;
        private ulong _recoveredSerial;
        private DispatcherTimer _recoveryTimer;
        private (int Mark, bool Unsaved)? _addedRow;
        private Guid? _editorUndoSongId;
        private Song? _copiedSong;

        /// <summary>
        /// Swaps in the new map only when its contents differ: equal count plus every key present
        /// with the same value means no change and no "SectionNames" notification.
        /// </summary>
        private void ReplaceSectionNames(Dictionary<int, string> names)
        {
            if (names.Count == _sectionNames.Count
                && names.All(p => _sectionNames.TryGetValue(p.Key, out var had) && had == p.Value)) return;
            _sectionNames = names;
            Raise("SectionNames");
        }

        private void ReplaceSectionColors(Dictionary<int, string> colors)
        {
            if (colors.Count == _sectionColors.Count
                && colors.All(p => _sectionColors.TryGetValue(p.Key, out var had) && had == p.Value)) return;
            _sectionColors = colors;
            Raise("SectionColors");
        }

        /// <summary>
        /// Returns no sections for note rows, no-playback songs, a start marker missing from
        /// MarkerPositions, or a missing or non-positive length. Example: start 100, length 400
        /// (end 500), other markers at 200, 300 and 600 give points at 100, 200 and 300; 600 is
        /// past the end. Fractions come out as 0–0.25, 0.25–0.5 and 0.5–1.0.
        /// </summary>
        public IReadOnlyList<ArrangementBarSection> ArrangementSections(Song song)
        {
            if (song.IsNoteRow || song.NoPlayback
                || !MarkerPositions.TryGetValue(song.Marker, out var start)
                || SongLengthFrames(song) is not { } length || length <= 0)
                return Array.Empty<ArrangementBarSection>();
            var end = start + length;
            // The song's own marker always opens the list; another marker at an already-used frame
            // is skipped, and the frame-then-id ordering makes the lowest id win among such
            // duplicates.
            var points = new List<(int id, int frames)> { (song.Marker, start) };
            foreach (var (id, frames) in MarkerPositions.OrderBy(p => p.Value).ThenBy(p => p.Key))
            {
                if (frames > start && frames < end && !points.Any(p => p.frames == frames))
                    points.Add((id, frames));
            }
            // Falls back to 4 beats per bar when there is no live link.
            var perBar = Midi?.BeatsPerBar ?? 4.0;
            // Only set loops bounded by locators count for the Single and Joined states.
            var loops = song.Loops.Where(l => l.Bounds == LoopBounds.Locator && l.IsSet).ToList();
            var sections = new List<ArrangementBarSection>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                (int id, int frames)? next = i + 1 < points.Count ? points[i + 1] : null;
                var until = next.HasValue ? next.Value.frames : end;
                // A section's loop runs to the next locator, or for the last section to the song's
                // length end marker; when that is null the section stays without a loop and can't
                // be toggled.
                int? loopEnd = next.HasValue ? next.Value.id : song.LengthEndMarker;
                var loop = ArrangementLoop.None;
                if (loopEnd is { } to)
                {
                    // Single means a loop from exactly this locator to the next one; Joined means
                    // a wider loop spans the section by frame position.
                    if (loops.Any(l => l.Start == point.id && l.End == to)) loop = ArrangementLoop.Single;
                    else if (CoveredByLoop(loops, point.id, to)) loop = ArrangementLoop.Joined;
                }
                // The opening section is never flagged off-bar, and neither is a locator whose
                // beats are unknown.
                var offBar = i > 0 && LocatorBeats(point.id) is { } beats
                    && !LocatorOnBarLine(beats, song, perBar);
                var isStart = i == 0;
                // A custom name wins, even an empty one; otherwise the opening section reads
                // "START" only when the song has more than one section, and others use the
                // uppercased marker name or stay blank.
                string name = _sectionNames.TryGetValue(point.id, out var named) ? named
                    : isStart ? (points.Count > 1 ? "START" : string.Empty)
                    : MarkerNames.TryGetValue(point.id, out var marker) ? marker.ToUpperInvariant() : string.Empty;
                // A null color means the automatic color.
                sections.Add(new ArrangementBarSection(point.id, name,
                    (double)(point.frames - start) / length,
                    (double)(until - start) / length,
                    isStart, loop, offBar, loopEnd,
                    _sectionColors.TryGetValue(point.id, out var color) ? color : null));
            }
            return sections;
        }

        /// <summary>
        /// True when any loop's start frame is at or before the section start and its end frame is
        /// at or after the section end; e.g. a loop over 100..500 covers a section 200..300. Loops
        /// whose locators have no position are ignored.
        /// </summary>
        private bool CoveredByLoop(List<SongLoop> loops, int from, int to)
        {
            if (!MarkerPositions.TryGetValue(from, out var fromFrames)
                || !MarkerPositions.TryGetValue(to, out var toFrames)) return false;
            foreach (var loop in loops)
            {
                if (MarkerPositions.TryGetValue(loop.Start, out var loopStart)
                    && MarkerPositions.TryGetValue(loop.End, out var loopEnd)
                    && loopStart <= fromFrames && loopEnd >= toFrames) return true;
            }
            return false;
        }
        
        /// <summary>
        /// Ignored while the listener is locked or when the locator opens no section of any song.
        /// </summary>
        public void SetSectionName(int locator, string name)
        {
            if (ListenerLocked) return;
            if (!Songs.Any(song => ArrangementSections(song).Any(s => s.Id == locator))) return;
            var trimmed = (name ?? string.Empty).Trim();
            // The first locator is a song's start: a blank entry there is kept as
            // an empty name instead of being removed. Every other blank entry
            // removes the name.
            bool opens = Songs.Any(song =>
            {
                var sections = ArrangementSections(song);
                return sections != null && sections.Count > 0 && sections[0].Id == locator;
            });
            
            // Null means remove the name. A blank on an opening locator is stored as "", which
            // then hides the default "START" label.
            var value = trimmed.Length == 0 && !opens ? null : trimmed;
            
            string existing;
            var current = _sectionNames.TryGetValue(locator, out existing) ? existing : null;
            // Typing "START" on an opening locator with no custom name matches what is already
            // shown, so nothing is stored and no undo step is made.
            if (opens && current == null && trimmed == "START") return;
            if (value == current) return;
            // Undo is recorded only after every no-op case has returned, so unchanged input leaves
            // no undo step or dirty mark.
            RecordUndo(false);
            // A copy is edited and swapped in so ReplaceSectionNames can compare it against the
            // old map.
            var names = new Dictionary<int, string>(_sectionNames);
            if (value == null) names.Remove(locator); else names[locator] = value;
            ReplaceSectionNames(names);
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// "automatic" clears the override and any other string is stored as given; unlike names,
        /// the locator isn't checked against songs' sections.
        /// </summary>
        public void SetSectionColor(int locator, string raw)
        {
            if (ListenerLocked) return;
            var value = raw == "automatic" ? null : raw;
            string existing;
            var current = _sectionColors.TryGetValue(locator, out existing) ? existing : null;
            if (value == current) return;
            RecordUndo(false);
            var colors = new Dictionary<int, string>(_sectionColors);
            if (value == null) colors.Remove(locator); else colors[locator] = value;
            ReplaceSectionColors(colors);
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Adds a locator loop from this section to its LoopEnd, or removes the existing one, then
        /// hands the song to Update; sections without a LoopEnd are ignored.
        /// </summary>
        public void ToggleSectionLoop(Song song, int locator)
        {
            if (ListenerLocked) return;
            var section = ArrangementSections(song).FirstOrDefault(s => s.Id == locator);
            if (section?.LoopEnd is not { } next) return;
            var edited = song;
            // The song gets a fresh list before editing, so the list it held before is not
            // changed.
            edited.Loops = song.Loops.ToList();
            var existing = edited.Loops.FindIndex(l =>
                l.Bounds == LoopBounds.Locator && l.Start == locator && l.End == next);
            if (existing >= 0) edited.Loops.RemoveAt(existing);
            else edited.Loops.Add(new SongLoop(locator, next, LoopBounds.Locator));
            Update(edited);
        }

        /// <summary>
        /// Null when the song doesn't form exactly one section, has no end marker, or sits inside a
        /// wider loop; otherwise true when that single section loops. Example: no inner locators,
        /// an end marker set and a loop from start to end gives true.
        /// </summary>
        public bool? SongLoopState(Song song)
        {
            var sections = ArrangementSections(song);
            if (sections.Count != 1 || sections[0].LoopEnd == null
                || sections[0].Loop == ArrangementLoop.Joined) return null;
            return sections[0].Loop == ArrangementLoop.Single;
        }

        /// <summary>
        /// Looks the song up by Id so the current copy is toggled; a non-null loop state ensures
        /// ArrangementSections has an element at [0].
        /// </summary>
        public void ToggleSongLoop(Song song)
        {
            var index = Songs.ToList().FindIndex(s => s.Id == song.Id);
            if (index < 0 || SongLoopState(Songs[index]) == null) return;
            ToggleSectionLoop(Songs[index], ArrangementSections(Songs[index])[0].Id);
        }
        /// <summary>
        /// Only while stopped with the playhead past; gives the playhead's fraction through the
        /// song, inclusive at both ends. Example: start 100, length 400, position 300 gives 0.5.
        /// </summary>
        public double? StoppedLineFraction(Song song)
        {
            if (IsPlaying || !_playheadPast) return null;
            if (Midi?.PositionClocks is not { } position
                || !MarkerPositions.TryGetValue(song.Marker, out var songStart)
                || SongLengthFrames(song) is not { } length || length <= 0
                || position < songStart || position > songStart + length) return null;
            return (double)(position - songStart) / length;
        }

        /// <summary>True once Live's Set has more than one time signature: every locator then counts as on the bar line.</summary>
        public bool MixedMeter { get; private set; }

        /// <summary>
        /// Yields true or null, never false.
        /// </summary>
        private bool? MixedMeterForShow =>
            MixedMeter ? (bool?)true : null;

        /// <summary>
        /// Null counts as not mixed. Unless sameSet, the heard signature is cleared so the next set
        /// starts comparing afresh; the notification fires only when the value changes.
        /// </summary>
        private void ReplaceMixedMeter(bool? mixed, bool sameSet = false)
        {
            if (!sameSet) _signatureHeard = null;
            if (MixedMeter == (mixed ?? false)) return;
            MixedMeter = mixed ?? false;
            Raise("MixedMeter");
        }

        /// <summary>
        /// Two consecutive readings in the same set that differ, e.g. 4 then 3, turn mixed meter
        /// on; the comparison is exact. Once on, only ReplaceMixedMeter turns it off.
        /// </summary>
        private void HeardSignature(double perBar)
        {
            var earlier = _signatureHeard;
            _signatureHeard = perBar;
            if (MixedMeter || earlier is not { } was || was == perBar) return;
            MixedMeter = true;
            Raise("MixedMeter");
            ShowLog.Line("·  Live's Set has more than one time signature: every locator counts as on the bar line");
        }

        /// <summary>
        /// With mixed meter every locator is on the bar line; otherwise IsOnBarLine decides with
        /// the given beats per bar.
        /// </summary>
        public bool LocatorOnBarLine(double beats, Song? song, double fallback) =>
            MixedMeter || IsOnBarLine(beats, fallback);
        private Dictionary<int, string> _sectionNames = new Dictionary<int, string>();
        private Dictionary<int, string> _sectionColors = new Dictionary<int, string>();
        private List<Song> _songs = new List<Song>();
        private string _setlistSubtitle = string.Empty;
        private SetlistPdfSettings _setlistPdf = new SetlistPdfSettings();
        private DateTime _editorUndoAt = DateTime.MinValue;
        public IReadOnlyList<string> RecentFiles { get; private set; } = Array.Empty<string>();
        /// <summary>
        /// Snapshots of app state for undo and redo.
        /// </summary>
        private readonly System.Collections.Generic.List<AppState> _undoStack = new System.Collections.Generic.List<AppState>();
        private readonly System.Collections.Generic.List<AppState> _redoStack = new System.Collections.Generic.List<AppState>();
        private DateTime _lastRecord = DateTime.MinValue;
        private Dictionary<string, SectionLyrics> _lyrics = new Dictionary<string, SectionLyrics>();
        private DateTime _lastPlayAt = DateTime.MinValue;
        private DateTime _safetyStrikeAt = DateTime.MinValue;
        private DateTime _mainStopArrivedAt = DateTime.MinValue;
        private DateTime _lastLinkStartAt = DateTime.MinValue;
        private DateTime _lastDriftJoinAt = DateTime.MinValue;
        private DateTime _queuedByClickAt = DateTime.MinValue;
        private Dictionary<int, int> _keptPositions = new Dictionary<int, int>();
        private Dictionary<int, double> _keptBeats = new Dictionary<int, double>();
        private Dictionary<int, string> _keptNames = new Dictionary<int, string>();
        public Dictionary<int, int> LastLocatorRenumbering { get; private set; } = new Dictionary<int, int>();
        private Dictionary<int, List<double>> _meterBefore = new Dictionary<int, List<double>>();
        private const string ScanKey = "veltevo.jalmetec.scan.v1";
        private bool _scanning, _scanningMarkers, _importing, _scanCancelled, _importCancelled;
        private int? _pendingImportCount;
        private int _locatorRenumberings;
        private PendingScanImport _pendingScanImport;
        
        private SectionMark? _cuedSection;
        private SectionMark? _queuedSection;
        private SectionMark? _countingIn;
        private double? _countInUntil;
        private double _countInFrom;
        private (int Marker, double fallback, bool Playing)? _sectionLaunch;
        private int? _pendingSectionLocate;
        private (Guid song, QueuedLoopLaunch launch)? _releasedLoop;
        
        private (Guid id, int position, double fallback)? _startingIn;

        private int? _sectionLaunchLeaving;
        private double? _countInStaleReading;
        private const double BarTolerance = 0.02;
        
        private (double Beats, DateTime When)? _mainCountIn;
        
        public ShowTimer ShowTimer { get; } = new ShowTimer();

        private double? _meterLearnedAt;
        private Handover? _handover;
        private Guid? _handoverDeclined;
        private Guid? _queueHandoverFor;
        private bool _hasDrivenQuantization;
        private bool _stopAtEndArmedValue;

        private double? _armedEndBeats;
        private PendingLaunch? _pendingLaunch;

        private bool _hasDrivenLoop;
        private const double LoopEdge = 1.0, LoopEnter = 0.01;
        private bool _loopedThisRun;

        public const int FramesPerSecond = 30;
        private double? _lastNotedProgress;
        private const double ProgressSnapSeconds = 0.5;
        private DispatcherTimer _progressTimer;
        private Guid? _endCrossingArmedFor;
        private (Guid song, int place)? _lyricsShown;
        private (string section, int song)? _lyricsUndoSession;
        private bool? _pluginMetronome;
        private DispatcherTimer _pluginTimer;
        private bool _pluginCountIn;
        private byte[] _heldSyncedShow;
        
        private int? _lastSyncedPosition;
        
        private int _safetyStrikes;
        private int? _lastMainIndex;
        private double? _safetyStrikePosition;
        
        private DateTime? _dawSeenStoppedAt;
        
        private DateTime? _listenerTookEndAt;
        private int _driftStrikes, _driftJoins;
        private int? _driftGaveUpOn;
        private bool _dawStoppedItself;

        private int? _pendingNavTarget;
        private bool _queuing;
        private Guid? _queuedSongId;

        private bool _endArmedForQueue;
        private DispatcherTimer _queueEndWatch;
        private QueuedLoopLaunch? _queueAfterLoop;
        private Guid? _startQueuedOnStop;
        private bool _queuedStartsAtSongEnd;

        private DateTime _lastPlayPressAt = DateTime.MinValue, _followSuppressedUntil = DateTime.MinValue;
        
        private int _newLocatorCount;
        private bool _passiveMeasure;
        private Action _afterMeasure;
        private bool _locatorMeasureWanted;
        private DispatcherTimer _locatorMeasureTimer;

        public IReadOnlyDictionary<int, string> SectionNames => _sectionNames;
        public IReadOnlyDictionary<int, string> SectionColors => _sectionColors;
        private long _lastPublishedRowSecond = long.MinValue;
        private readonly HashSet<Guid> _selectedIds = new HashSet<Guid>();
        private Guid? _selectionAnchor;
        private SongStore.Mode _mode;
        private bool _isPlaying;
        private int? _currentIndex;
        private int? _playbackElapsedSeconds;
        private int? _playbackReachedSeconds;
        private bool _recordArmed;
        private LoopRun? _loopRun;
        private DispatcherTimer _playbackTimer;
        private DateTime? _playbackStartDate;
        private int? _lastElapsedFrames;
        private int _repeatedFrames;
        private int? _lastPositionalFrames;
        private bool _commError;
        private string _lastError;
        private bool _didWarnLiveNotRunning;
        private bool _didWarnNotLinked;
        private bool _didLoadShow;
        private int? _currentMarker;
        private bool _playheadPast;
        private int _loadedShows;
        private byte[] _appearanceBaseline;
        private bool _retired;

        private LiveSync _midi;
        private DispatcherTimer _followTimer;
        private int? _lastFollowedClocks;
        private int _pendingNavigations;
        private bool _deferredPlayStop;
        private DateTime? _plannedStart;
        private DispatcherTimer _plannedStartTimer;

        public SongStore()
        {
            var saved = Defaults.Data(DefaultsKey);
            if (saved != null)
            {
                // Unreadable or null saved JSON leaves an empty song list instead of throwing.
                try { _songs = ShowJson.Read<List<Song>>(saved) ?? new List<Song>(); }
                catch { _songs = new List<Song>(); }
            }
            RestoreScan();
            // Any stored mode other than "show" starts in Check.
            _mode = Defaults.String(ModeKey, null) == "show" ? Mode.Show : Mode.Check;
            _setlistSubtitle = Defaults.String(SubtitleKey, null) ?? string.Empty;
            var pdf = Defaults.Data(PdfSettingsKey);
            if (pdf != null)
            {
                try { _setlistPdf = ShowJson.Read<SetlistPdfSettings>(pdf) ?? new SetlistPdfSettings(); }
                catch { _setlistPdf = new SetlistPdfSettings(); }
            }
            _linkSetupSuppressed = Defaults.Bool(LinkSuppressedKey, false);
            ShowTimer.SetActive(_mode == Mode.Show, false);
            LoadRecentFiles();
            // Selects the first song that isn't a note row, or null when there is none.
            CurrentIndex = FirstNoteRowFreeIndex();
            // Cleared after loading so the store starts without a dirty mark.
            HasUnsavedChanges = false;
            AttachPairing();
        }

        /// <summary>
        /// Index of the first song that isn't a note row; null for an empty list or only note rows.
        /// </summary>
        private int? FirstNoteRowFreeIndex()
        {
            for (int i = 0; i < _songs.Count; i++)
                if (!_songs[i].IsNoteRow) return i;
            return null;
        }

        public IReadOnlyList<Song> Songs => _songs;

        /// <summary>
        /// Replaces the whole list, saves it, optionally marks the show edited, then notifies the
        /// song list and the properties derived from it.
        /// </summary>
        private void SetSongs(List<Song> value, bool markEdited = true)
        {
            _songs = value;
            Persist();
            if (markEdited) HasUnsavedChanges = true;
            Raise("Songs");
            Raise("VisibleSongs");
            Raise("CurrentSong");
            Raise("SetLengthSeconds");
        }

        /// <summary>
        /// An out-of-range index is ignored; a copy is edited so earlier readers of Songs keep the
        /// old list.
        /// </summary>
        private void ReplaceSong(int index, Song song)
        {
            if (index < 0 || index >= _songs.Count) return;
            var songs = new List<Song>(_songs);
            songs[index] = song;
            SetSongs(songs, true);
        }

        /// <summary>
        /// In Show mode only enabled songs are listed, as a new list on each read.
        /// </summary>
        public IReadOnlyList<Song> VisibleSongs =>
            CurrentMode != Mode.Show ? _songs : _songs.Where(s => s.Enabled).ToList();

        /// <summary>
        /// Null when there is no index or it falls outside the list.
        /// </summary>
        public Song? CurrentSong =>
            CurrentIndex is { } index && index >= 0 && index < _songs.Count ? _songs[index] : (Song?)null;

        public bool IsCurrent(Song song) => CurrentSong?.Id == song.Id;

        public int? IndexOf(Guid id)
        {
            for (int i = 0; i < _songs.Count; i++)
                if (_songs[i].Id == id) return i;
            return null;
        }

        /// <summary>
        /// Setting true always bumps the edit serial and notifies pairing, even when already dirty,
        /// so every edit counts for recovery. Recovery is discarded only when the flag actually
        /// changes to false.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            set
            {
                if (value)
                {
                    _editSerial++;
                    Pairing.Shared.NoteShowEdited();
                }
                if (this.Set(ref _hasUnsavedChanges, value, "HasUnsavedChanges") && !value)
                    ShowRecovery.Discard();
            }
        }

        /// <summary>
        /// Stops any earlier timer first so repeated calls don't leave several timers ticking.
        /// </summary>
        internal void StartRecoveryAutosave()
        {
            _recoveryTimer?.Stop();
            _recoveryTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = RecoveryInterval };
            _recoveryTimer.Tick += (_, _) => WriteRecoveryIfNeeded();
            _recoveryTimer.Start();
        }

        /// <summary>
        /// Writes only when dirty and the serial has moved, e.g. serial 5 already recovered as 5
        /// skips. With no appearance the serial isn't recorded, so the next tick retries.
        /// </summary>
        private void WriteRecoveryIfNeeded()
        {
            if (!HasUnsavedChanges || _editSerial == _recoveredSerial) return;
            var appearance = AppearanceProvider?.Invoke();
            if (appearance == null) return;
            _recoveredSerial = _editSerial;
            ShowRecovery.Write(new ShowRecovery.Envelope
            {
                Origin = CurrentFilePath,
                SavedAt = DateTime.UtcNow,
                Show = MakeShowFile(appearance)
            });
        }

        /// <summary>
        /// Writes a copy at once, outside the timer, and doesn't update _recoveredSerial; returns
        /// false when nothing is unsaved, the show comes from main, or there is no appearance.
        /// </summary>
        internal bool WriteRecoveryForUpdate()
        {
            if (!HasUnsavedChanges || ShowFromMain) return false;
            var appearance = AppearanceProvider?.Invoke();
            if (appearance == null) return false;
            ShowLog.Line("·  recovery: copy written for the update");
            ShowRecovery.WriteNow(new ShowRecovery.Envelope
            {
                Origin = CurrentFilePath,
                SavedAt = DateTime.UtcNow,
                Show = MakeShowFile(appearance)
            });
            return true;
        }

        internal void DiscardRecovery() => ShowRecovery.Discard();

        /// <summary>
        /// Only a real change is saved to Defaults and marks the show edited.
        /// </summary>
        public string SetlistSubtitle
        {
            get => _setlistSubtitle;
            set
            {
                if (!this.Set(ref _setlistSubtitle, value, "SetlistSubtitle")) return;
                Defaults.Set(SubtitleKey, value);
                HasUnsavedChanges = true;
            }
        }
    }
}
