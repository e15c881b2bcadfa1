/*
 * Edits the song list and manages show-level settings and file state. Each list edit copies
 * `_songs`, changes the copy and passes it to `SetSongs`. It then restores `CurrentIndex`, usually
 * by finding the previously current song's Id again. Most edits call `RecordUndo` first. Editor
 * edits are grouped per song by time. The two add methods remember the undo depth so
 * `DiscardAdded` can remove both the add and its delete. Preferences, the last project and the
 * recent-file list (at most 10 entries) are stored through `Defaults` keys.
 */
using System.IO;
using VelteVo.Jalmetec.Model;
namespace VelteVo.Jalmetec.Core;

public sealed partial class SongStore : Observable
{
    /// <summary>
    /// With no file path, for example a new show that has never been saved, the name falls back to
    /// "Setlist".
    /// </summary>
    public string ShowName =>
        _currentFilePath != null ? Path.GetFileNameWithoutExtension(_currentFilePath) : "Setlist";
    public bool PendingPdfExport { get => _pendingPdfExport; set => Set(ref _pendingPdfExport, value); }
    public bool LinkSetupSuppressed
    {
        get => _linkSetupSuppressed;
        // The value is written to `Defaults` only when `Set` reports a change, so assigning the
        // current value leaves the stored setting alone.
        set { if (Set(ref _linkSetupSuppressed, value)) Defaults.Set(LinkSuppressedKey, value); }
    }

    /// Whether the one-time MIDI setup prompt should be shown.
    public bool ShouldPromptLinkSetup => !LinkSetupSuppressed && !Defaults.Bool(LinkPromptedKey);

    /// Records that the MIDI setup prompt has been shown.
    public void MarkLinkSetupPrompted() => Defaults.Set(LinkPromptedKey, true);

    /// <summary>
    /// This property has no backing field and calls no `Set` or `Raise`, so changing it raises no
    /// change notification.
    /// </summary>
    public bool StartupGuideHidden
    {
        get => Defaults.Bool(StartupGuideHiddenKey);
        set => Defaults.Set(StartupGuideHiddenKey, value);
    }

    public SetlistPdfSettings SetlistPdf
    {
        get => _setlistPdf;
        set
        {
            // `Matches` decides equality. An equal value returns early, without notifying,
            // persisting or marking the show unsaved.
            if (_setlistPdf.Matches(value))
            {
                return;
            }

            _setlistPdf = value;
            Raise(nameof(SetlistPdf));
            // A failure while writing to `Defaults` is swallowed. The new value and the
            // notification have already taken effect, and the show is still marked unsaved.
            try
            {
                Defaults.SetData(PdfSettingsKey, ShowJson.Write(value));
            }
            catch
            {
            }

            HasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// `to` is an index in the list before removal, so a forward move lands one lower. Example:
    /// with 5 songs, `Move(1,4)` removes index 1 and inserts at clamp(3,0,4)=3, which is just
    /// before the song that was at index 4. `Move(3,0)` inserts at 0.
    /// </summary>
    public void Move(int from, int to)
    {
        if (from < 0 || from >= _songs.Count)
        {
            return;
        }

        RecordUndo();
        // The current song's Id is captured before reordering so the selection can follow that
        // song to its new row. With no current song, the old index is kept.
        var playingId = CurrentSong?.Id;
        var songs = new List<Song>(_songs);
        var song = songs[from];
        songs.RemoveAt(from);
        songs.Insert(Math.Clamp(to > from ? to - 1 : to, 0, songs.Count), song);
        SetSongs(songs);
        CurrentIndex = playingId is { } id ? IndexOf(id) : CurrentIndex;
    }

    /// <summary>
    /// Puts the dragged song in front of the target row. A null target appends it.
    /// </summary>
    public void MoveSong(Guid draggedId, Guid? targetId)
    {
        if (draggedId == targetId)
        {
            return;
        }

        if (IndexOf(draggedId) is not { } from)
        {
            return;
        }

        var playingId = CurrentSong?.Id;
        var songs = new List<Song>(_songs);
        var dragged = songs[from];
        songs.RemoveAt(from);

        // `dest` starts at the end, which is also where the song goes when `targetId` is not found
        // among the remaining rows.
        var dest = songs.Count;
        if (targetId is { } t)
        {
            for (var i = 0; i < songs.Count; i++)
            {
                if (songs[i].Id == t)
                {
                    dest = i;
                    break;
                }
            }
        }

        songs.Insert(Math.Min(dest, songs.Count), dragged);
        SetSongs(songs);
        // Here, unlike in `Move`, `CurrentIndex` becomes null when nothing was current.
        CurrentIndex = playingId is { } id ? IndexOf(id) : null;
    }

    /// <summary>
    /// Deletes a row that was just added. When the undo depth recorded at the add is still valid,
    /// it also trims the undo stack back to that depth, so neither the add nor the delete stays
    /// undoable.
    /// </summary>
    public void DiscardAdded(Guid id)
    {
        if (IndexOf(id) is not { } row)
        {
            return;
        }

        var added = _addedRow;
        Delete([row]);
        // `seen.Mark` is the undo count from before the add. If the stack has since shrunk below
        // it, trimming is skipped and `_addedRow` is kept.
        if (added is { } seen && seen.Mark <= _undoStack.Count)
        {
            _undoStack.RemoveRange(seen.Mark, _undoStack.Count - seen.Mark);
            _redoStack.Clear();
            _lastRecord = DateTime.MinValue;
            Raise(nameof(CanUndo));
            Raise(nameof(CanRedo));
            // The show returns to the saved state only if it had no unsaved changes before the
            // add.
            if (!seen.Unsaved)
            {
                HasUnsavedChanges = false;
            }

            _addedRow = null;
        }
    }

    public Guid AddBlankSong(Guid? afterId = null)
    {
        // The depth and dirty flag are captured before `RecordUndo` pushes, so `DiscardAdded` can
        // cut the stack back to exactly this point.
        _addedRow = (_undoStack.Count, HasUnsavedChanges);
        RecordUndo();
        // The marker is one more than the highest existing marker, or 1 for an empty list.
        // Example: markers 3, 7 and 5 give 8. Note rows are included in `Max`.
        var marker = (_songs.Count == 0 ? 0 : _songs.Max(s => s.Marker)) + 1;
        var song = new Song("New Song", marker);
        var at = InsertionIndex(afterId);
        var songs = new List<Song>(_songs);
        songs.Insert(at, song);
        SetSongs(songs);
        CurrentIndex = at;
        return song.Id;
    }

    public Guid AddNoteRow(Guid? afterId = null)
    {
        _addedRow = (_undoStack.Count, HasUnsavedChanges);
        RecordUndo();
        // Note rows get an empty title and marker 0. `OverlapPairs` and `RowWarning` skip rows
        // flagged `IsNoteRow`.
        var song = new Song(string.Empty, 0) { IsNoteRow = true };
        var at = InsertionIndex(afterId);
        var songs = new List<Song>(_songs);
        songs.Insert(at, song);
        SetSongs(songs);
        CurrentIndex = at;
        return song.Id;
    }

    /// Where a new row goes: after the given one (or the current one), or last when there's none to be after.
    private int InsertionIndex(Guid? afterId) => (afterId is { } id ? IndexOf(id) : CurrentIndex) is { } i && i >= 0 && i < _songs.Count ? i + 1 : _songs.Count;

    /// <summary>
    /// Only `Id` is read from the argument. The stored row is fetched and only its `Enabled` value
    /// changes.
    /// </summary>
    public void SetEnabled(Song song, bool enabled)
    {
        if (IndexOf(song.Id) is not { } offset)
        {
            return;
        }

        RecordUndo();
        var updated = _songs[offset];
        updated.Enabled = enabled;
        ReplaceSong(offset, updated);
    }

    /// <summary>
    /// This method records an undo step on every call and replaces the row without comparing it to
    /// the stored value, unlike `EditSong`.
    /// </summary>
    public void Update(Song song)
    {
        if (IndexOf(song.Id) is not { } offset)
        {
            return;
        }

        RecordUndo();
        var previous = _songs[offset];
        ReplaceSong(offset, song);
        // `CarryFirstSectionLyrics` receives both the old and new values after the replacement has
        // been made.
        CarryFirstSectionLyrics(previous, song);
    }

    /// <summary>Applies a committed edit of <paramref name="id"/>'s song through the editor. Rapid
    /// applies merge into one undo step.</summary>
    public void EditSong(Guid id, Song newValue)
    {
        if (IndexOf(id) is not { } offset)
        {
            return;
        }

        // An unchanged value returns before any undo step is recorded.
        if (_songs[offset].Equals(newValue))
        {
            return;
        }

        RecordEditorUndo(id);
        var previous = _songs[offset];
        ReplaceSong(offset, newValue);
        CarryFirstSectionLyrics(previous, newValue);
    }

    /// <summary>Previews an edit in the editor without recording an undo step.</summary>
    public void PreviewSong(Guid id, Song preview)
    {
        // The preview replaces the row without recording undo, so only `EditSong` or
        // `CommitEditedSong` adds a step.
        if (IndexOf(id) is not { } offset || _songs[offset].Equals(preview))
        {
            return;
        }

        ReplaceSong(offset, preview);
    }

    public void RevertPreview(Guid id, Song original, bool wasEdited)
    {
        if (IndexOf(id) is not { } offset)
        {
            return;
        }

        // The original is put back only if the current row differs from it.
        if (!_songs[offset].Equals(original))
        {
            ReplaceSong(offset, original);
        }

        // When `wasEdited` is false, the show is marked saved.
        if (!wasEdited)
        {
            HasUnsavedChanges = false;
        }
    }

    /// <summary>Commits the editor's session as one undo step: rewinds to the original, then applies
    /// the final value, so every typed letter is undone and redone in one go.</summary>
    public void CommitEditedSong(Guid id, Song original, Song final)
    {
        if (IndexOf(id) is not { } offset)
        {
            return;
        }

        // `original` is written straight into a new list, without `ReplaceSong`. `EditSong` then
        // compares `original` with `final` and records a single step. If `final` equals
        // `original`, `EditSong` returns early and the list simply holds `original`.
        _songs = new List<Song>(_songs) { [offset] = original };
        EditSong(id, final);
    }

    private void RecordEditorUndo(Guid id)
    {
        var now = DateTime.UtcNow;
        // A new step is recorded when a different song is edited or `EditorUndoGrouping` has
        // passed since the last editor edit. Otherwise the change merges into the previous step.
        // The timestamp moves on every call, so steady typing keeps extending one group.
        if (_editorUndoSongId != id || now - _editorUndoAt >= EditorUndoGrouping)
        {
            RecordUndo();
        }

        _editorUndoSongId = id;
        _editorUndoAt = now;
    }

    /// <summary>
    /// Passing false skips the undo step. Note1 to Note3 are reset on every row, including note
    /// rows.
    /// </summary>
    public void ResetAllNotesFormatting(bool recordingUndo = true)
    {
        if (recordingUndo) RecordUndo();
        var songs = new List<Song>(_songs);
        for (var i = 0; i < songs.Count; i++)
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
        if (offsets.Count == 0)
        {
            return;
        }

        RecordUndo();
        // Offsets are matched against indexes of the current list, so duplicates and out-of-range
        // offsets remove nothing extra.
        var toRemove = offsets.ToHashSet();
        // The current index is used only when it is within range.
        int? currentIndex = CurrentIndex is { } c && c >= 0 && c < _songs.Count ? c : null;
        Guid? playingId = currentIndex is { } f ? _songs[f].Id : null;
        var remaining = new List<Song>(_songs.Count);
        for (var i = 0; i < _songs.Count; i++)
        {
            if (!toRemove.Contains(i))
            {
                remaining.Add(_songs[i]);
            }
        }
        SetSongs(remaining);
        // If the current song survived, the selection follows it by Id. Otherwise the index shifts
        // down by the number of rows removed before it. Example: 6 rows, current 4, offsets
        // {1,2,4}: 3 remain, removedBefore=2, min(2,2)=2.
        if (playingId is { } id && IndexOf(id) is { } kept)
        {
            CurrentIndex = kept;
        }
        else if (currentIndex is { } shifted)
        {
            var removedBefore = toRemove.Count(i => i < shifted);
            CurrentIndex = _songs.Count > 0 ? Math.Min(shifted - removedBefore, _songs.Count - 1) : null;
        }
        else
        {
            CurrentIndex = null;
        }
    }

    /// <summary>
    /// Selected songs no longer in the list produce null from `IndexOf` and are dropped by
    /// `OfType&lt;int&gt;`.
    /// </summary>
    public void DeleteCurrentSong() =>
        Delete(EditSelection.Select(song => IndexOf(song.Id)).OfType<int>().ToList());

    /// <summary>
    /// This counts `EditSelection` directly, without checking that each song is still in the list.
    /// </summary>
    public int DeleteCount => EditSelection.Count;

    /// <summary>
    /// Non-note songs are numbered from 1. Each span runs from `Marker` to `LengthEndMarker`, or to
    /// `Marker` when there is no end. Spans overlap when they start together or strictly intersect,
    /// so ends that only touch do not count. Example: (1,10,20) and (2,20,30) do not overlap, but
    /// (3,15,15) overlaps song 1. Pairs are stored as (lower, higher).
    /// </summary>
    public List<(int A, int B)> OverlapPairs
    {
        get
        {
            var list = new List<(int, int)>();
            var cues = new List<(int Number, int Start, int End)>();
            var number = 0;
            foreach (var song in _songs)
            {
                if (!song.IsNoteRow)
                {
                    number++;
                    var start = song.Marker;
                    cues.Add((number, start, song.LengthEndMarker ?? start));
                }
            }

            for (var i = 0; i < cues.Count; i++)
                for (var j = i + 1; j < cues.Count; j++)
                {
                    var (n1, s1, e1) = cues[i];
                    var (n2, s2, e2) = cues[j];
                    if (s1 == s2 || (s1 < e2 && s2 < e1))
                        list.Add((Math.Min(n1, n2), Math.Max(n1, n2)));
                }

            return list;
        }
    }

    /// <summary>
    /// This is the first pair found, or null when there are none.
    /// </summary>
    public (int A, int B)? OverlappingSongs => OverlapPairs is { Count: > 0 } p ? p[0] : null;

    /// <summary>
    /// Returns null for note rows, songs not in the list, or songs with no problems. Otherwise the
    /// reasons are joined with newlines.
    /// </summary>
    public string RowWarning(Song song)
    {
        if (song.IsNoteRow || IndexOf(song.Id) is not { } at)
        {
            return null;
        }

        // The number uses the same numbering as `OverlapPairs`: non-note rows up to and including
        // this one.
        var number = _songs.Take(at + 1).Count(s => !s.IsNoteRow);
        var reasons = new List<string>();

        // Song numbers start at 1, so 0 marks a pair that doesn't involve this song and is then
        // filtered out.
        var others = OverlapPairs.Select(p => p.A == number ? p.B : p.B == number ? p.A : 0)
            .Where(n => n > 0).ToList();
        if (others.Count == 1)
        {
            reasons.Add($"Overlaps Song {others[0]}.");
        }
        else if (others.Count > 1)
        {
            // Example: others [2,5,7] gives "Overlaps Songs 2, 5 and 7."
            reasons.Add($"Overlaps Songs {string.Join(", ", others.Take(others.Count - 1))} and {others[^1]}.");
        }

        if (HandoverBlockedByBarLine(song) && song.StopAtEnd)
        {
            reasons.Add("End Locator isn’t on a bar line — no smooth transition.");
        }

        // Looks for an earlier row whose handover points at this row, that stops at its end, and
        // whose handover is blocked. The first match adds one reason, then the loop stops.
        for (var i = 0; i < at; i++)
        {
            var prior = _songs[i];
            if (prior.IsNoteRow ||
                HandoverPair(prior) != at ||
                !prior.StopAtEnd ||
                !HandoverBlockedByNextLocator(prior))
            {
                continue;
            }

            reasons.Add("Locator isn’t on a bar line — no smooth transition.");
            break;
        }

        return reasons.Count == 0 ? null : string.Join("\n", reasons);
    }

    /// <summary>Whether a song has been copied, so Paste has something to put in.</summary>
    public bool HasCopiedSong => _copiedSong is not null;

    /// <summary>
    /// With no current song, the copy source becomes null and `HasCopiedSong` turns false.
    /// </summary>
    public void CopyCurrentSong() { _copiedSong = CurrentSong; Raise(nameof(HasCopiedSong)); }

    /// <summary>A song clicked in the grid becomes the copy source.</summary>
    public void CopySong(Song song) { _copiedSong = song; Raise(nameof(HasCopiedSong)); }

    /// <summary>Puts a new copy of the copied song right after the current one.</summary>
    public void PasteSong() { if (_copiedSong is { } s) InsertCopy(s, CurrentIndex); }

    /// <summary>Puts a new copy of the copied song right after the given one, making it current.</summary>
    public void PasteSong(Song after) { if (_copiedSong is { } s && IndexOf(after.Id) is { } i) InsertCopy(s, i); }

    private void InsertCopy(Song copied, int? afterIndex)
    {
        RecordUndo();
        // A null index appends, and larger indexes are clamped to the end. Example: with 3 rows,
        // an index of 2 or of 5 both insert at 3.
        var at = Math.Min(afterIndex is { } i ? i + 1 : _songs.Count, _songs.Count);
        var songs = new List<Song>(_songs);
        var copy = copied.CopyWithNewId();
        songs.Insert(at, copy);
        SetSongs(songs);
        // Lyrics are copied from the source Id to the new Id after the list is set.
        CopyLyrics(copied.Id, copy.Id);
        CurrentIndex = at;
    }

    public void DuplicateSong(Song song)
    {
        if (IndexOf(song.Id) is not { } at)
        {
            return;
        }

        RecordUndo();
        var songs = new List<Song>(_songs);
        // The stored row is copied, not the passed value. The argument supplies only the Id.
        var copy = songs[at].CopyWithNewId();
        songs.Insert(at + 1, copy);
        SetSongs(songs);
        CopyLyrics(song.Id, copy.Id);
        CurrentIndex = at + 1;
    }

    public void DuplicateCurrentSong()
    {
        if (CurrentSong is { } song)
        {
            DuplicateSong(song);
        }
    }

    public string CurrentFilePath
    {
        get => _currentFilePath;
        private set
        {
            // A change to a non-null path clears `ShowFromMain`. Setting null leaves it as it is.
            if (Set(ref _currentFilePath, value) && value != null)
            {
                ShowFromMain = false;
            }
        }
    }
    public bool ShowFromMain { get; set; }
    public WindowFrameRecord PendingWindowFrame { get; set; }
    public bool PendingImportPrompt
    {
        get => _pendingImportPrompt;
        set => Set(ref _pendingImportPrompt, value);
    }
    public bool ImportOptionsRequested { get => _importOptionsRequested; set => Set(ref _importOptionsRequested, value); }
    public bool SetlistEditorRequested { get => _setlistEditorRequested; set => Set(ref _setlistEditorRequested, value); }

    /// <summary>
    /// With `asOrigin`, the path becomes the show's file. Otherwise the show has no file and the
    /// file's name is kept only as the Save As suggestion. `reopening` decides whether
    /// `OpenLastProject` finds this path next launch.
    /// </summary>
    private void Adopt(string path, bool asOrigin = true, bool reopening = true)
    {
        if (asOrigin)
        {
            CurrentFilePath = path;
            SuggestedName = null;
        }
        else
        {
            CurrentFilePath = null;
            SuggestedName = Path.GetFileNameWithoutExtension(path);
        }
        if (reopening)
        {
            Defaults.Set(LastProjectKey, path);
        }
        else
        {
            Defaults.Remove(LastProjectKey);
        }
    }

    internal string SuggestedName { get; private set; }

    public void ResetSetupPrompts()
    {
        Defaults.Remove(LinkPromptedKey);
        Defaults.Remove(StartupGuideHiddenKey);
        // Also remove the older per-host keys for "jalmetec" and "reaper".
        foreach (var legacy in new[] { "jalmetec", "reaper" })
        {
            Defaults.Remove($"veltevo.{legacy}.midiPrompted.v1");
            Defaults.Remove($"veltevo.{legacy}.hideStartupGuide.v1");
        }
        // Going through the property setter also writes false to `LinkSuppressedKey`, but only if
        // the value changes.
        LinkSetupSuppressed = false;
        foreach (var legacy in new[] { "jalmetec", "reaper" })
        {
            Defaults.Remove($"veltevo.{legacy}.linkSetupSuppressed.v1");
        }
    }
    /// <summary>
    /// Returns false when the discard prompt is cancelled, and in that case nothing is reset.
    /// </summary>
    public bool NewShow(bool offeringImport = true)
    {
        if (!ConfirmDiscardingChanges())
        {
            return false;
        }

        ShowFromMain = false;
        RecordUndo();
        // Marking loading as done makes a later `OpenLastProject` call return null.
        _didLoadShow = true;
        OpenedExistingShow = false;
        CurrentFilePath = null;
        SuggestedName = null;
        Defaults.Remove(LastProjectKey);
        Pairing.Shared.Quietly(() => CurrentMode = default);
        ApplySongs([]);
        SetlistSubtitle = string.Empty;
        ReplaceSectionNames(new Dictionary<int, string>());
        ReplaceSectionColors(new Dictionary<int, string>());
        ReplaceLyrics(new Dictionary<string, SectionLyrics>());
        ReplaceMeterBefore(null);
        ReplaceMixedMeter(null);
        Pairing.Shared.Quietly(() => Queuing = false);
        CancelPlannedStart();
        ShowTimer.Reset();
        ClearShowAppearance();
        // The unsaved flag is cleared after every reset, so the new show starts clean.
        HasUnsavedChanges = false;
        PendingImportPrompt = offeringImport;
        return true;
    }

    private void ClearShowAppearance()
    {
        // When there is no provider or it returns null, appearance is left unchanged.
        var appearance = AppearanceProvider?.Invoke();
        if (appearance == null)
        {
            return;
        }

        appearance.ShowTimer = false;
        appearance.LyricsBar = false;
        appearance.CountIn = false;
        appearance.BackgroundImage = null;
        AppearanceApplier?.Invoke(appearance);
    }

    public bool ConfirmDiscardingChanges()
    {
        // A show marked `ShowFromMain` is discarded without asking.
        if (!HasUnsavedChanges || ShowFromMain)
        {
            return true;
        }

        return AskToSaveShow();
    }

    public bool AskToSaveShow()
    {
        // With no `AskDiscard` handler, the answer counts as Cancel and the method returns false.
        switch (AskDiscard?.Invoke() ?? DiscardAnswer.Cancel)
        {
            case DiscardAnswer.Save:
                if (AppearanceProvider?.Invoke() is { } appearance)
                {
                    SaveShow(appearance);
                }

                // Success is judged by the unsaved flag afterwards. A cancelled Save As, or a null
                // appearance, leaves the flag set, and the caller then stops.
                return !HasUnsavedChanges;
            case DiscardAnswer.Discard:
                DiscardRecovery();
                return true;
            default:
                return false;
        }
    }

    public void SaveShow(AppearanceSnapshot appearance)
    {
        if (CurrentFilePath is { } path)
        {
            WriteShow(path, appearance);
        }
        else
        {
            SaveShowAs(appearance);
        }
    }

    public void SaveShowAs(AppearanceSnapshot appearance)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "VelteVo Show|*.xdal",
            DefaultExt = ".xdal",
            AddExtension = true,
            FileName = CurrentFilePath != null ? Path.GetFileName(CurrentFilePath) : SuggestedName ?? "Show"
        };
        if (AppPaths.DialogDirectory(CurrentFilePath, true) is { } shows)
        {
            dialog.InitialDirectory = shows;
        }
        if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) != true)
        {
            return;
        }

        // The path and the recent list change only after `WriteShow` succeeds. `LastProjectKey` is
        // not written here.
        if (!WriteShow(dialog.FileName, appearance))
        {
            return;
        }

        CurrentFilePath = dialog.FileName;
        AddRecent(dialog.FileName);
    }

    public bool OpenedExistingShow
    {
        get;
        private set;
    }

    /// <summary>Loads the show left open by the previous session, once per launch, and returns its
    /// appearance; returns nothing when the show is gone.</summary>
    public AppearanceSnapshot OpenLastProject()
    {
        // Only one attempt is made per launch. `NewShow` also sets this flag.
        if (_didLoadShow)
        {
            return null;
        }

        _didLoadShow = true;
        // The flag stays set even when the stored path is empty or the file is gone.
        if (Defaults.String(LastProjectKey) is not { Length: > 0 } path || !File.Exists(path))
        {
            return null;
        }

        return OpenedByUser(() => LoadShow(path));
    }

    private void SelectFirstSong()
    {
        // Selects the index given by `FirstNoteRowFreeIndex` and clears marker, playhead, playing,
        // planned-start and timer state.
        CurrentIndex = FirstNoteRowFreeIndex();
        _currentMarker = null;
        _playheadPast = false;
        IsPlaying = false;
        CancelPlannedStart();
        ShowTimer.Reset();
    }

    public void LoadRecentFiles()
    {
        // Paths to missing files are filtered out here but are not removed from `Defaults`.
        RecentFiles = [.. Defaults.StringArray(RecentKey).Where(File.Exists)];
        Raise(nameof(RecentFiles));
    }

    private void AddRecent(string path)
    {
        // Duplicates are found case-insensitively, so reopening a listed file moves it to the
        // front. Example: 10 files plus a new one keeps the new one and the first nine.
        var files = RecentFiles.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToList();
        files.Insert(0, path);
        if (files.Count > 10)
        {
            files = files.Slice(0, 10);
        }
        RecentFiles = files;
        Defaults.Set(RecentKey, files);
        Raise(nameof(RecentFiles));
    }

    public void ClearRecentFiles()
    {
        RecentFiles = [];
        // The stored key is removed as well, so the list stays empty after a restart.
        Defaults.Remove(RecentKey);
        Raise(nameof(RecentFiles));
    }
}
