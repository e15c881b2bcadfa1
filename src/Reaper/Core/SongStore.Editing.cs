using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;
using VelteVo.Reaper;

namespace VelteVo.Reaper.Core;

/// <summary>
/// The app's song list. It lives in memory and is remembered between launches
/// (stored in preferences as JSON).
/// </summary>
public sealed partial class SongStore : Observable
{
    Dictionary<int, string> _sectionNames = new(), _sectionColors = new();
    List<Song> _songs = new();
    string _setlistSubtitle = string.Empty;
    SetlistPdfSettings _setlistPdf = new();
    DateTime _editorUndoAt = DateTime.MinValue;
    public IReadOnlyList<string> RecentFiles { get; private set; } = Array.Empty<string>();

    /// <summary>Session-only undo.</summary>
    readonly List<AppState> _undoStack = new(), _redoStack = new();
    DateTime _lastRecord = DateTime.MinValue;
    Dictionary<string, SectionLyrics> _lyrics = new();

    DateTime _lastResendAt = DateTime.MinValue;
    DateTime _lastPlayAt = DateTime.MinValue;
    DateTime _resyncHoldUntil = DateTime.MinValue;
    DateTime _offStrikeAt = DateTime.MinValue;
    DateTime _safetyStrikeAt = DateTime.MinValue;
    DateTime _mainPlayWordAt = DateTime.MinValue;
    readonly List<(DateTime at, double pos)> _runawaySamples = new();
    DateTime _queuedByClickAt = DateTime.MinValue;
    Dictionary<int, int> _markerPositions = new();
    Dictionary<int, string> _markerNames = new();
    Dictionary<int, RegionSpan> _regionPositions = new();
    Dictionary<int, string> _regionNames = new();
    readonly HashSet<Guid> _selectedIds = new();

    /// <summary>The show clock.</summary>
    public ShowTimer ShowTimer { get; } = new ShowTimer();

    long _lastPublishedRowSecond = long.MinValue;

    DateTime _lastPlayPressAt = DateTime.MinValue;

    DateTime _followSuppressedUntil = DateTime.MinValue;

    DateTime _restartGuardUntil = DateTime.MinValue;

    public SongStore()
    {
        // Unreadable stored data starts an empty list rather than failing the launch.
        if (Defaults.Data(DefaultsKey) is { } data)
        {
            try { _songs = ShowJson.Read<List<Song>>(data) ?? new(); }
            catch { _songs = new(); }
        }
        // Any stored value other than "show" opens in Setlist mode.
        _mode = Defaults.String(ModeKey) == "show" ? Mode.Show : Mode.Check;
        _setlistSubtitle = Defaults.String(SubtitleKey) ?? string.Empty;
        if (Defaults.Data(PdfSettingsKey) is { } pdfData)
        {
            try { _setlistPdf = ShowJson.Read<SetlistPdfSettings>(pdfData) ?? new(); } catch { _setlistPdf = new(); }
        }
        _linkSetupSuppressed = Defaults.Bool(LinkSuppressedKey, false);
        // The operator's clock is live only while the Show tab is current (which the restored _mode just decided).
        ShowTimer.SetActive(_mode == Mode.Show, false);
        LoadRecentFiles();
        // The first row that isn't a note row, or none when every row is one.
        CurrentIndex = FirstNoteRowFreeIndex();
        HasUnsavedChanges = false;
        AttachPairing();
    }

    int? FirstNoteRowFreeIndex()
    {
        for (int i = 0; i < _songs.Count; i++)
            if (!_songs[i].IsNoteRow) return i;
        return null;
    }

    void SetSongs(List<Song> value)
    {
        _songs = value;
        Persist();
        HasUnsavedChanges = true;
        Raise(nameof(Songs));
        Raise(nameof(VisibleSongs));
        Raise(nameof(CurrentSong));
        Raise(nameof(SetLengthSeconds));
    }

    void ReplaceSong(int index, Song song)
    {
        if (index < 0 || index >= _songs.Count) return;
        // A new list replaces the old one, so any list handed out earlier through Songs keeps its
        // contents.
        var songs = new List<Song>(_songs) { [index] = song };
        SetSongs(songs);
    }

    public IReadOnlyList<Song> Songs => _songs;
    /// <summary>What the operator sees: in Show mode only the enabled songs.</summary>
    public IReadOnlyList<Song> VisibleSongs
    {
        get
        {
            // Setlist mode gives the list itself. Show mode gives a fresh filtered copy on each
            // read.
            if (CurrentMode != Mode.Show) return _songs;
            var upcoming = new List<Song>();
            upcoming.AddRange(_songs.Where(s => s.Enabled));
            return upcoming;
        }
    }

    /// <summary>
    /// An index outside the list gives no current song.
    /// </summary>
    public Song? CurrentSong => CurrentIndex is { } i && i >= 0 && i < _songs.Count ? (Song?)_songs[i] : null;

    public bool IsCurrent(Song song) => CurrentSong?.Id == song.Id;

    public int? IndexOf(Guid id)
    {
        for (int i = 0; i < _songs.Count; i++)
            if (_songs[i].Id == id) return i;
        return null;
    }

    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        set
        {
            // Bumped on every change, even when the flag is already set.
            if (value)
            {
                _editSerial++;
                Pairing.Shared.NoteShowEdited();
            }
            // Set reports a change only, so the recovery copy is discarded just when the flag goes
            // from set to cleared.
            if (Set(ref _hasUnsavedChanges, value) && !value) ShowRecovery.Discard();
        }
    }

    internal void StartRecoveryAutosave()
    {
        _recoveryTimer?.Stop();
        // Stopping any earlier timer first keeps repeated calls from stacking ticks.
        _recoveryTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = RecoveryInterval };
        _recoveryTimer.Tick += (_, _) => WriteRecoveryIfNeeded();
        _recoveryTimer.Start();
    }

    void WriteRecoveryIfNeeded()
    {
        // Writes only when edits have happened since the last recovery copy.
        if (!HasUnsavedChanges || _editSerial == _recoveredSerial) return;
        var snap = AppearanceProvider?.Invoke();
        if (snap is null) return;   // don't burn a serial until there's something to write
        _recoveredSerial = _editSerial;
        ShowRecovery.Write(new ShowRecovery.Envelope { Origin = CurrentFilePath, SavedAt = DateTime.UtcNow, Show = MakeShowFile(snap) });
    }

    /// <summary>Before an update restarts the app: writes a recovery copy of the unsaved edits right away. True if one was written.</summary>
    internal bool WriteRecoveryForUpdate()
    {
        if (!HasUnsavedChanges || ShowFromMain) return false;
        var snap = AppearanceProvider?.Invoke();
        if (snap == null) return false;
        ShowLog.Line("·  recovery: copy written for the update");
        ShowRecovery.WriteNow(new ShowRecovery.Envelope { Origin = CurrentFilePath, SavedAt = DateTime.UtcNow, Show = MakeShowFile(snap) });
        return true;
    }

    internal void DiscardRecovery() => ShowRecovery.Discard();

    /// <summary>A note shown with the song list; remembered as the last one used.</summary>
    public string SetlistSubtitle
    {
        get => _setlistSubtitle;
        set
        {
            if (!Set(ref _setlistSubtitle, value)) return;
            Defaults.Set(SubtitleKey, value);
            HasUnsavedChanges = true;
        }
    }

    /// <summary>The setlist PDF settings; remembered between launches.</summary>
    public SetlistPdfSettings SetlistPdf
    {
        get => _setlistPdf;
        set
        {
            // Equal settings are neither stored nor counted as an edit.
            if (_setlistPdf.Matches(value)) return;
            _setlistPdf = value;
            Raise(nameof(SetlistPdf));
            // A failed store still leaves the new settings in memory and the show marked edited.
            try { Defaults.SetData(PdfSettingsKey, ShowJson.Write(value)); } catch { }
            HasUnsavedChanges = true;
        }
    }
    /// <summary>
    /// "Setlist" is used until the show has a file.
    /// </summary>
    public string ShowName => _currentFilePath != null ? System.IO.Path.GetFileNameWithoutExtension(_currentFilePath) : "Setlist";

    public bool PendingPdfExport
    {
        get => _pendingPdfExport;
        set => Set(ref _pendingPdfExport, value);
    }

    /// <summary>True once the operator has dismissed the link-setup suggestion for good (checkbox). Persisted in the app's own preferences.</summary>
    public bool LinkSetupSuppressed
    {
        get => _linkSetupSuppressed;
        set { if (Set(ref _linkSetupSuppressed, value)) Defaults.Set(LinkSuppressedKey, value); }
    }

    /// <summary>Whether to offer setting up the link: until it has been offered once, and never when suppressed.</summary>
    public bool ShouldPromptLinkSetup => !LinkSetupSuppressed && !Defaults.Bool(LinkPromptedKey, false);

    /// <summary>Records that the one-time offer has been shown.</summary>
    public void MarkLinkSetupPrompted() { Defaults.Set(LinkPromptedKey, true); }

    /// <summary>Whether the welcome panel is hidden.</summary>
    public bool StartupGuideHidden
    {
        get => Defaults.Bool(StartupGuideHiddenKey, false);
        set => Defaults.Set(StartupGuideHiddenKey, value);
    }

    public void Move(int from, int to)
    {
        // Drag ends are sloppy: locations that aren't rows, or rows that aren't where they
        // started, would throw and eat the gesture. Ignore them instead.
        if (from < 0 || from >= _songs.Count) return;
        RecordUndo(false);
        var current = CurrentSong?.Id;
        var songs = new List<Song>(_songs);
        var item = songs[from];
        songs.RemoveAt(from);
        // to is an index into the list before removal, so a forward move shifts it down by one.
        // Moving from 1 to 4 in five songs inserts at 3, just before the song that was at 4.
        // Out-of-range targets are clamped to the ends.
        songs.Insert(Math.Clamp(to > from ? to - 1 : to, 0, songs.Count), item);
        SetSongs(songs);
        // The current song is found again by id. With no current song, the index stays as it was.
        CurrentIndex = current is { } id ? IndexOf(id) : CurrentIndex;
    }

    /// <summary>Moves a song by id to just before the target song. A null target (list edge)
    /// appends.</summary>
    public void MoveSong(Guid draggedId, Guid? targetId)
    {
        if (draggedId == targetId) return;
        if (IndexOf(draggedId) is not { } from) return;
        var current = CurrentSong?.Id;
        var songs = new List<Song>(_songs);
        var item = songs[from];
        songs.RemoveAt(from);
        // An unknown or null target appends at the end.
        var to = songs.Count;
        if (targetId is { } t)
            for (int i = 0; i < songs.Count; i++)
                if (songs[i].Id == t) { to = i; break; }
        songs.Insert(Math.Min(to, songs.Count), item);
        SetSongs(songs);
        // With no current song before the move, the current index is cleared.
        CurrentIndex = current is { } id ? IndexOf(id) : null;
    }

    /// <summary>The cancel path after Add Song: take the row back out and drop the undo
    /// entries that adding and removing it made.</summary>
    public void DiscardAdded(Guid id)
    {
        if (IndexOf(id) is not { } offset) return;
        var snapshot = _addedRow;
        Delete(new[] { offset });
        // Truncate only if the stack is still at least this deep; if it has shrunk, RemoveRange
        // would throw.
        if (snapshot is { } s && s.undoCount <= _undoStack.Count)
        {
            _undoStack.RemoveRange(s.undoCount, _undoStack.Count - s.undoCount);
            _redoStack.Clear();
            _lastRecord = DateTime.MinValue;
            Raise(nameof(CanUndo));
            Raise(nameof(CanRedo));
            // A show that was clean before Add Song is clean again once the added row is
            // discarded.
            if (!s.wasDirty) HasUnsavedChanges = false;
            _addedRow = null;
        }
    }

    /// <summary>
    /// Adds a fresh song as a marker, right after the given song (or the current one; at the
    /// end with neither). The marker number is one past the highest in the list.
    /// </summary>
    public Guid AddBlankSong(Guid? afterId = null)
    {
        // Captured before RecordUndo, so DiscardAdded can cut the stack back to this depth. With 3
        // entries, adding pushes a 4th and the cancelling Delete a 5th, and RemoveRange(3, 2)
        // drops both.
        _addedRow = (_undoStack.Count, HasUnsavedChanges);
        RecordUndo(false);
        // One past the highest marker, starting at 1 on an empty list. Markers 3 and 7 give 8.
        // Note rows carry marker 0, so they never raise it.
        var number = (_songs.Count == 0 ? 0 : _songs.Max(s => s.Marker)) + 1;
        var song = new Song("New Song", number, SongKind.Marker);
        var index = InsertionIndex(afterId);
        var songs = new List<Song>(_songs);
        songs.Insert(index, song);
        SetSongs(songs);
        CurrentIndex = index;
        return song.Id;
    }

    /// <summary>Adds an empty note row at the same place Add Song would put a song.</summary>
    public Guid AddNoteRow(Guid? afterId = null)
    {
        _addedRow = (_undoStack.Count, HasUnsavedChanges);
        RecordUndo(false);
        // A note row carries marker 0 and an empty name.
        var row = new Song(string.Empty, 0, SongKind.Marker) { IsNoteRow = true };
        var index = InsertionIndex(afterId);
        var songs = new List<Song>(_songs);
        songs.Insert(index, row);
        SetSongs(songs);
        CurrentIndex = index;
        return row.Id;
    }

    /// <summary>Right after the given song, or after the current one without it; at the end when neither is in the list.</summary>
    int InsertionIndex(Guid? afterId)
    {
        // CurrentIndex may be null or out of range. Either way the row goes at the end.
        var after = afterId is { } id ? IndexOf(id) : CurrentIndex;
        if (after is not int i || i < 0 || i >= _songs.Count) return _songs.Count;
        return i + 1;
    }

    public void SetEnabled(Song song, bool enabled)
    {
        if (IndexOf(song.Id) is not int index) return;
        RecordUndo(false);
        var updated = _songs[index];
        updated.Enabled = enabled;
        ReplaceSong(index, updated);
    }

    /// <summary>Updates in the list by id, not by offset.</summary>
    public void Update(Song song)
    {
        if (IndexOf(song.Id) is not int index) return;
        RecordUndo(false);
        var previous = _songs[index];
        ReplaceSong(index, song);
        // previous is read before ReplaceSong overwrites the slot.
        CarryFirstSectionLyrics(previous, song);
    }

    /// <summary>Saves an edited copy of a song; records undo only when something actually changed.</summary>
    public void EditSong(Guid id, Song newValue)
    {
        if (IndexOf(id) is not int i) return;
        // An identical value records no undo entry and leaves the unsaved flag alone.
        if (_songs[i].Equals(newValue)) return;
        RecordEditorUndo(id);
        var previous = _songs[i];
        ReplaceSong(i, newValue);
        CarryFirstSectionLyrics(previous, newValue);
    }

    /// <summary>The editor's live preview: puts the song in the list without an undo entry. No-op when nothing changed.</summary>
    public void PreviewSong(Guid id, Song preview)
    {
        if (IndexOf(id) is not int i || _songs[i].Equals(preview)) return;
        ReplaceSong(i, preview);
    }

    /// <summary>The editor lets go without committing: the original goes back in, and a show that was clean before is clean again.</summary>
    public void RevertPreview(Guid id, Song original, bool wasEdited)
    {
        if (IndexOf(id) is not { } i) return;
        if (!_songs[i].Equals(original)) ReplaceSong(i, original);
        // Clears the flag only for a show that was clean before the editor opened.
        if (!wasEdited) HasUnsavedChanges = false;
    }

    /// <summary>The editor committing. <c>original</c> is just swapped in, so the edit to <c>final</c> records its undo step through <see cref="EditSong"/> alone.</summary>
    public void CommitEditedSong(Guid id, Song original, Song final)
    {
        if (IndexOf(id) is not { } i) return;
        // Assigned straight to the field so nothing is persisted, raised or marked dirty. EditSong
        // then compares final against original, and its undo snapshot holds the original rather
        // than the preview.
        _songs = new List<Song>(_songs) { [i] = original };
        EditSong(id, final);
    }

    void RecordEditorUndo(Guid id)
    {
        var now = DateTime.UtcNow;
        // Edits to the same song within EditorUndoGrouping of the previous one share a single undo
        // entry. Switching songs or pausing longer starts a new one.
        if (_editorUndoSongId != id || now - _editorUndoAt >= EditorUndoGrouping) RecordUndo(false);
        _editorUndoSongId = id;
        _editorUndoAt = now;
    }

    /// <summary>One operation: strip the formatting from every song's three notes, with a single undo entry.</summary>
    public void ResetAllNotesFormatting(bool recordingUndo = true)
    {
        // Passing false lets a caller fold this into an undo entry it has already recorded.
        if (recordingUndo) RecordUndo(false);
        var songs = new List<Song>(_songs);
        for (int i = 0; i < songs.Count; i++)
        {
            var song = songs[i];
            song.Note1 = NoteRtf.ResetFormatting(song.Note1);
            song.Note2 = NoteRtf.ResetFormatting(song.Note2);
            song.Note3 = NoteRtf.ResetFormatting(song.Note3);
            songs[i] = song;
        }
        SetSongs(songs);
    }

    public void Delete(IReadOnlyCollection<int> offsets)
    {
        if (offsets.Count == 0) return;
        RecordUndo(false);
        var toDelete = offsets.ToHashSet();
        // A stale current index is treated as none.
        var currentIndex = CurrentIndex is { } c && c >= 0 && c < _songs.Count ? c : (int?)null;
        Guid? currentId = currentIndex is { } idx ? _songs[idx].Id : null;
        var result = new List<Song>(_songs.Count);
        for (int i = 0; i < _songs.Count; i++)
            if (!toDelete.Contains(i)) result.Add(_songs[i]);
        SetSongs(result);
        // The current song's id survives unless it was itself deleted; otherwise
        // selection follows the deleted range's start, clamped into the survivors.
        if (currentId is { } id && IndexOf(id) is { } newIndex) CurrentIndex = newIndex;
        else if (currentIndex is { } start && _songs.Count > 0)
        {
            // The deleted rows before the old current position shift it down. With the current at
            // 5 and {2, 5, 6} deleted from 8, one is before it, so it lands on 4, clamped to the
            // last survivor.
            var before = toDelete.Count(i => i < start);
            CurrentIndex = Math.Min(start - before, _songs.Count - 1);
        }
        else CurrentIndex = null;
    }

    public void DeleteCurrentSong()
    {
        // Selected songs no longer in the list are dropped.
        var offsets = EditSelection.Select(song => IndexOf(song.Id)).OfType<int>().ToList();
        if (offsets.Count > 0) Delete(offsets);
    }

    public int DeleteCount => EditSelection.Count;

    /// <summary>Every pair of overlapping songs, by song number (1-based, note rows not counted, lower first).</summary>
    public List<(int, int)> OverlapPairs
    {
        get
        {
            var result = new List<(int, int)>();
            // Pairwise — songs in a typical show are few enough that the quadratic pass is nothing, and every pair that overlaps is wanted rather than the first one only.
            var schedule = new List<(int index, SongKind kind, int marker, double? start, double? end)>();
            // Numbers count only non-note rows. RowWarning numbers songs the same way, so the
            // pairs line up with its rows.
            int number = 0;
            foreach (var song in _songs)
            {
                if (song.IsNoteRow) continue;
                number++;
                var start = SongStartSeconds(song);
                // Without an end locator a song is treated as zero length at its start. Without a
                // start, both stay null.
                var end = start is { } s ? (EndLocatorSeconds(song) ?? s) : (double?)null;
                schedule.Add((number, song.Kind, song.Marker, start, end));
            }
            for (int a = 0; a < schedule.Count; a++)
                for (int b = a + 1; b < schedule.Count; b++)
                {
                    var (i1, k1, n1, s1, e1) = schedule[a];
                    var (i2, k2, n2, s2, e2) = schedule[b];
                    // Two songs overlap when their starts are within PositionTolerance, or when
                    // each starts more than the tolerance before the other ends, so merely
                    // touching ends don't count.
                    bool overlaps = s1 is { } s1v && e1 is { } e1v && s2 is { } s2v && e2 is { } e2v
                        ? Math.Abs(s1v - s2v) <= PositionTolerance || (s1v < e2v - PositionTolerance && s2v < e1v - PositionTolerance)
                        : k1 == k2 && n1 == n2;
                    if (overlaps) result.Add((Math.Min(i1, i2), Math.Max(i1, i2)));
                }
            return result;
        }
    }

    public (int, int)? OverlappingSongs
    {
        get
        {
            var pairs = OverlapPairs;
            // Only the first pair found, in list order.
            return pairs == null || pairs.Count <= 0 ? null : pairs[0];
        }
    }

    /// <summary>A plain-language note for a song row's tooltip while a warning badge shows; null when the row is clean.</summary>
    public string RowWarning(Song song)
    {
        if (song.IsNoteRow) return null;
        if (IndexOf(song.Id) is not { } index) return null;
        // The 1-based song number, skipping note rows, matching OverlapPairs.
        var number = _songs.Take(index + 1).Count(s => !s.IsNoteRow);
        var lines = new List<string>();
        // 0 marks pairs without this song; song numbers start at 1, so 0 never collides.
        var partners = OverlapPairs.Select(p => p.Item1 == number ? p.Item2 : p.Item2 == number ? p.Item1 : 0).Where(n => n > 0).ToList();
        if (partners.Count == 1) lines.Add($"Overlaps Song {partners[0]}.");
        else if (partners.Count > 1) lines.Add($"Overlaps Songs {string.Join(", ", partners.Take(partners.Count - 1))} and {partners[^1]}.");
        if (HandoverBlockedByBarLine(song) && song.StopAtEnd)
            lines.Add(song.Kind == SongKind.Region ? "Region’s end isn’t on a bar line — no smooth transition." : "End Marker isn’t on a bar line — no smooth transition.");
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>Whether the song's end falls on a bar line; null without a link or a known end.</summary>
    bool? EndOnBarLine(Song song)
    {
        if (Midi == null) return null;
        if (EndBeats(song) is not { } beats) return null;
        double? toBar = null;
        if (song.Kind == SongKind.Region)
        {
            // For a region the end bar comes from the matching region. Otherwise it comes from the
            // end marker. When nothing matches, null goes on to CueOnBarLine.
            foreach (var r in Midi.Regions) if (r.Number == song.Marker) { toBar = r.EndBar; break; }
        }
        else if (song.LengthEndMarker is { } end)
        {
            foreach (var m in Midi.Markers) if (m.Number == end) { toBar = m.Bar; break; }
        }
        return CueOnBarLine(beats, toBar, Midi.QuarterNotesPerBar);
    }
}
