using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Core
{
    public sealed partial class SongStore : Observable
    {
        // Copy and Paste: the copied Song is inserted after the target, with its Lyrics.
        public void CopyCurrentSong()
        {
            // With no current Song this clears the copy.
            _copiedSong = CurrentSong;
            Raise("HasCopiedSong");
        }

        public void CopySong(Song song)
        {
            _copiedSong = song;
            Raise("HasCopiedSong");
        }

        /// <summary>Whether a copied Song is waiting to be pasted.</summary>
        public bool HasCopiedSong => _copiedSong is not null;

        public void PasteSong()
        {
            if (_copiedSong is not Song copied) return;
            InsertCopy(copied, CurrentIndex);
        }

        public void PasteSong(Song after)
        {
            if (_copiedSong is not Song copied) return;
            // If the target is no longer in the list, nothing is pasted.
            if (IndexOf(after.Id) is not int index) return;
            InsertCopy(copied, index);
        }

        private void InsertCopy(Song copied, int? afterIndex)
        {
            // Recorded before the list changes, so Undo removes the pasted Song.
            RecordUndo();
            // With no target the copy goes last. Min keeps an index past the end from throwing:
            // with 5 Songs and a target index of 4 or more, the position is 5.
            int position = Math.Min((afterIndex is int after ? after + 1 : _songs.Count), _songs.Count);
            var songs = new List<Song>(_songs);
            // The pasted Song gets a new id, so its Lyrics are copied across from the source id.
            var pasted = copied.CopyWithNewId();
            songs.Insert(position, pasted);
            SetSongs(songs);
            CopyLyrics(copied.Id, pasted.Id);
            CurrentIndex = position;
        }

        // Make a Song Again: a twin right after it with a brand-new id.
        public void DuplicateSong(Song song)
        {
            if (IndexOf(song.Id) is not int index) return;
            RecordUndo();
            var songs = new List<Song>(_songs);
            // Taken from the stored list at that id's position, not from the instance passed in.
            var duplicate = songs[index].CopyWithNewId();
            songs.Insert(index + 1, duplicate);
            SetSongs(songs);
            CopyLyrics(song.Id, duplicate.Id);
            CurrentIndex = index + 1;
        }

        public void DuplicateCurrentSong()
        {
            if (CurrentSong is Song song) DuplicateSong(song);
        }
        // ===== The file =====
        //
        // A Show with no file behind it turns Save into Save As.
        //
        // CurrentFilePath is the address of the saved file and nothing else — the setter
        // is private so no caller can point the Set at a file behind the engineer's
        // back.
        public string CurrentFilePath
        {
            get => _currentFilePath;
            private set
            {
                // Set returns true only on a change. A new non-null path clears ShowFromMain, but
                // setting null leaves it as it is.
                if (Set(ref _currentFilePath, value) && value is not null)
                    ShowFromMain = false;
            }
        }

        // Whether the Set was last shown from the main window; cleared once a file is behind it.
        public bool ShowFromMain { get; set; }
        public WindowFrameRecord PendingWindowFrame { get; set; }

        // Requests the window answers after a Set is set up.
        public bool PendingImportPrompt
        {
            get => _pendingImportPrompt;
            set => Set(ref _pendingImportPrompt, value);
        }

        public bool ImportOptionsRequested
        {
            get => _importOptionsRequested;
            set => Set(ref _importOptionsRequested, value);
        }

        public bool SetlistEditorRequested
        {
            get => _setlistEditorRequested;
            set => Set(ref _setlistEditorRequested, value);
        }
        // Adopt the address of a file that's been written or read.
        //
        // asOrigin decides whether the file becomes the Set's address, or only lends
        // its name as a suggestion for the first save.
        //
        // reopening decides whether launch will open it again.
        private void Adopt(string path, bool asOrigin = true, bool reopening = true)
        {
            // With asOrigin false, CurrentFilePath becomes null, so the next Save turns into Save
            // As offering the file's name.
            if (asOrigin) { CurrentFilePath = path; SuggestedName = null; }
            else { CurrentFilePath = null; SuggestedName = Path.GetFileNameWithoutExtension(path); }
            // This key decides whether OpenLastProject reopens the file at launch.
            if (reopening) Defaults.Set(LastProjectKey, path);
            else Defaults.Remove(LastProjectKey);
        }

        // What a Set with no file offers to be called when it's first saved.
        internal string SuggestedName { get; private set; }

        // Whether what's loaded was opened from a file (true) or started new (false).
        public bool OpenedExistingShow { get; private set; }

        // Reopens the last project at launch, once.
        public AppearanceSnapshot OpenLastProject()
        {
            if (_didLoadShow) return null;
            // Set before the file check, so a missing file isn't looked for again. NewShow and
            // LoadShow also set this flag, so an open Set is never replaced at launch.
            _didLoadShow = true;
            if (Defaults.String(LastProjectKey) is not string lastPath || !File.Exists(lastPath)) return null;
            return LoadShow(lastPath);
        }

        private void SelectFirstSong()
        {
            CurrentIndex = FirstNoteRowFreeIndex();
            _currentMarker = null;
            _playheadPast = false;
            IsPlaying = false;
            CancelPlannedStart();
            ShowTimer.Reset();
        }
        public void LoadRecentFiles()
        {
            // Only files that still exist are kept.
            var checkedFiles = new List<string>();
            // The filtered list isn't written back here. Defaults keeps vanished paths until the
            // next AddRecent or clear.
            checkedFiles.AddRange(Defaults.StringArray(RecentKey).Where(File.Exists));
            RecentFiles = new ColorChoiceList<string>(checkedFiles);
            Raise("RecentFiles");
        }

        private void AddRecent(string path)
        {
            // Duplicates are matched ignoring case. A path already third moves to the front and is
            // not listed twice.
            var files = RecentFiles.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToList();
            files.Insert(0, path);
            // At most 10 recent files are kept.
            if (files.Count > 10) files = files.Slice(0, 10);
            RecentFiles = files;
            Defaults.Set(RecentKey, files);
            Raise("RecentFiles");
        }

        public void ClearRecentFiles()
        {
            RecentFiles = Array.Empty<string>();
            Defaults.Remove(RecentKey);
            Raise("RecentFiles");
        }

        // Asks before moving off a Set when the Show holds unsaved changes.
        // Returns whether to carry on: yes after saving, or after setting the changes
        // aside; no if saving was cancelled.
        public bool ConfirmDiscardingChanges()
        {
            // A Set shown from the main window moves on without asking, even with unsaved changes.
            if (!HasUnsavedChanges || ShowFromMain) return true;
            return AskToSaveShow();
        }

        // The choice, on its own — used both when moving off a Set and when exiting.
        // Canceling here means "stay", and nothing moves on.
        public bool AskToSaveShow()
        {
            // With no question delegate the answer is Cancel, so nothing moves on.
            switch (AskDiscard?.Invoke() ?? DiscardAnswer.Cancel)
            {
                case DiscardAnswer.Save:
                    // If the save was cancelled there are still changes and the
                    // answer is not yet yes.
                    if (AppearanceProvider?.Invoke() is AppearanceSnapshot appearance)
                        SaveShow(appearance);
                    return !HasUnsavedChanges;
                case DiscardAnswer.Discard:
                    DiscardRecovery();
                    return true;
            }
            // Cancel and any other answer mean stay.
            return false;
        }
        // --- Setup ---
        //
        // Clears the stored answers to the setup prompts and the startup guide's
        // refusal to appear again, so they are asked again.
        public void ResetSetupPrompts()
        {
            Defaults.Remove(LinkPromptedKey);
            Defaults.Remove(StartupGuideHiddenKey);
            // Both DAW kinds are cleared, not only reaper. Example key:
            // "veltevo.reaper.midiPrompted.v1".
            foreach (var kind in new[] { "jalmetec", "reaper" })
            {
                Defaults.Remove("veltevo." + kind + ".midiPrompted.v1");
                Defaults.Remove("veltevo." + kind + ".hideStartupGuide.v1");
            }
            LinkSetupSuppressed = false;
            foreach (var kind in new[] { "jalmetec", "reaper" })
                Defaults.Remove("veltevo." + kind + ".linkSetupSuppressed.v1");
        }

        // --- The file ---
        //
        // Starts an empty Set with no file behind it. Whether the engineer is offered
        // an import afterward is left to PendingImportPrompt.
        public bool NewShow(bool offeringImport = true)
        {
            // A refusal returns before anything is reset.
            if (!ConfirmDiscardingChanges()) return false;
            ShowFromMain = false;
            // Undo after a new Show restores only what AppState holds: songs, appearance, section
            // names, colours and Lyrics. Markers, regions, subtitle and the file path stay as the
            // new Show left them.
            RecordUndo(); // undoable
            _didLoadShow = true;
            OpenedExistingShow = false;
            CurrentFilePath = null;
            SuggestedName = null;
            // This stops the next launch from reopening the previous file.
            Defaults.Remove(LastProjectKey);
            Pairing.Shared.Quietly(() => CurrentMode = Mode.Check);
            ApplySongs(new List<Song>(), false);
            SetlistSubtitle = string.Empty;
            ReplaceSectionNames(new Dictionary<int, string>());
            ReplaceSectionColors(new Dictionary<int, string>());
            ReplaceLyrics(new Dictionary<string, SectionLyrics>());
            Pairing.Shared.Quietly(() => Queuing = false);
            CancelPlannedStart();
            ShowTimer.Reset();
            ClearShowAppearance();
            // Cleared only after every reset above, so the empty Set starts clean.
            HasUnsavedChanges = false;
            PendingImportPrompt = offeringImport;   // offers to bring in the DAW's regions/cues/names
            return true;
        }

        // A new Set starts with the Show window's defaults, not the previous Set's
        // chrome. The clears go through the applier, so the record and the live
        // window agree. Deliberately NOT Defaults — those are the engineer's sticky
        // preferences, not a Set's contents.
        private void ClearShowAppearance()
        {
            // Only these four settings are cleared. ArrangementBar and CountInBars carry over.
            if (AppearanceProvider?.Invoke() is not AppearanceSnapshot snap) return;
            snap.ShowTimer = false;
            snap.LyricsBar = false;
            snap.CountIn = false;
            snap.BackgroundImage = null;
            AppearanceApplier?.Invoke(snap);
        }

        // Save writes back to the open file, unprompted; only with no file open does
        // it turn into Save As.
        public void SaveShow(AppearanceSnapshot appearance)
        {
            // With a file behind the Set, Save writes without a dialog and leaves the recent list
            // order alone.
            if (CurrentFilePath is string path) WriteShow(path, appearance);
            else SaveShowAs(appearance);
        }

        // Save As asks for the name and place, writes the Show there and makes that
        // file the Set's address. A cancelled dialog abandons the request.
        public void SaveShowAs(AppearanceSnapshot appearance)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "VelteVo Show|*.xdrp",
                DefaultExt = ".xdrp",
                AddExtension = true,
                FileName = CurrentFilePath != null ? Path.GetFileName(CurrentFilePath) : (SuggestedName ?? "Show"),
            };
            if (AppPaths.DialogDirectory(CurrentFilePath, true) is string saveDirectory)
                dialog.InitialDirectory = saveDirectory;
            if (dialog.ShowDialog(Application.Current?.MainWindow) != true) return;
            // If the write fails, the Set's address and the recent list are left unchanged.
            if (!WriteShow(dialog.FileName, appearance)) return; // nothing changed
            CurrentFilePath = dialog.FileName;
            // Only Save As and opening a file move a file to the top of the recent list.
            AddRecent(dialog.FileName);
        }

        // Assembles the file record for the current Set.
        private ShowFile MakeShowFile(AppearanceSnapshot appearance) => new()
        {
            Daw = ShowFile.DawIdentifier,
            Format = ShowFile.FormatMarker,
            FormatVersion = ShowFile.CurrentVersion,
            MinimumReader = ShowFile.CurrentMinimumReader,
            Songs = new List<Song>(_songs),
            Appearance = appearance,
            // Copies, so a later edit can't rewrite what this record says.
            MarkerPositions = new Dictionary<int, int>(_markerPositions),
            MarkerNames = _markerNames.Count == 0 ? null : new Dictionary<int, string>(_markerNames),
            SectionNames = _sectionNames.Count == 0 ? null : new Dictionary<int, string>(_sectionNames),
            SectionColors = _sectionColors.Count == 0 ? null : new Dictionary<int, string>(_sectionColors),
            Lyrics = _lyrics.Count == 0 ? null : new Dictionary<string, SectionLyrics>(_lyrics),
            RegionPositions = _regionPositions.Count == 0 ? null : new Dictionary<int, RegionSpan>(_regionPositions),
            RegionNames = _regionNames.Count == 0 ? null : new Dictionary<int, string>(_regionNames),
            SetlistSubtitle = SetlistSubtitle.Length == 0 ? null : SetlistSubtitle,
            SetlistPdf = _setlistPdf,
            WindowFrame = WindowFrameProvider?.Invoke(),
            Queuing = Queuing,
        };

        // Writes the Show to a temporary name beside the destination and then moves
        // it onto it, so what's at the address is never cut short. A failure is
        // reported through LastError.
        private bool WriteShow(string path, AppearanceSnapshot appearance)
        {
            var file = MakeShowFile(appearance);
            // The temporary file sits beside the destination: "Show.xdrp" is written as
            // "Show.xdrp.tmp".
            var temporaryPath = path + ".tmp";
            try
            {
                File.WriteAllBytes(temporaryPath, ShowJson.Write(file));
                // overwrite replaces an existing file at the destination.
                File.Move(temporaryPath, path, overwrite: true);
            }
            catch (Exception error)
            {
                // Any error from the cleanup is swallowed, so LastError reports the original
                // failure.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
                LastError = $"The Show couldn’t be saved to “{Path.GetFileName(path)}”. {error.Message}";
                return false;
            }
            // The address is adopted only after the move succeeds. It becomes the launch file too.
            Adopt(path);
            HasUnsavedChanges = false;
            return true;
        }

        // Adopts a Set recovered from discarded work. Returns the chrome the record
        // carried (null when it carried none), for the window to apply once.
        internal AppearanceSnapshot ApplyRecovered(ShowRecovery.Envelope envelope)
        {
            var file = envelope.Show;
            // With no Show in the envelope, nothing changes and no undo step is recorded.
            if (file == null) return null;
            _didLoadShow = true;
            RecordUndo();
            ApplySongs(file.Songs);
            _markerPositions = file.MarkerPositions ?? new Dictionary<int, int>();
            _markerNames = file.MarkerNames ?? new Dictionary<int, string>();
            _regionPositions = file.RegionPositions ?? new Dictionary<int, RegionSpan>();
            _regionNames = file.RegionNames ?? new Dictionary<int, string>();
            RaiseMarkerMaps();
            ReplaceSectionNames(file.SectionNames ?? new Dictionary<int, string>());
            ReplaceSectionColors(file.SectionColors ?? new Dictionary<int, string>());
            ReplaceLyrics(LyricsFromFile(file.Lyrics));
            SetlistSubtitle = file.SetlistSubtitle ?? string.Empty;
            Pairing.Shared.Quietly(() => Queuing = file.Queuing == true);
            // A file without a setlist PDF keeps the current one.
            SetlistPdf = file.SetlistPdf ?? _setlistPdf;
            PendingWindowFrame = file.WindowFrame;
            // Origin may be null, and then the first Save becomes Save As.
            CurrentFilePath = envelope.Origin;
            SuggestedName = null;
            SelectFirstSong();
            HasUnsavedChanges = true;               // it was never written as this Show
            return file.Appearance;
        }

        // Shows the file picker and hands back the chosen path (or null if canceled);
        // it doesn't load it. Callers run the unsaved-changes confirmation first.
        public string ChooseShowToOpen()
        {
            var dialog = new OpenFileDialog { Filter = "VelteVo Show|*.xdrp;*.xdal;*.xdlp|All files|*.*", Multiselect = false };
            if (AppPaths.DialogDirectory(CurrentFilePath, false) is string openDirectory)
                dialog.InitialDirectory = openDirectory;
            return dialog.ShowDialog(Application.Current?.MainWindow) != true ? null : dialog.FileName;
        }

        // Opens a file by path (used by Open Last Project and by the recent-files list).
        // Guards against unsaved changes first, same as choosing from the picker.
        public AppearanceSnapshot OpenRecent(string path)
        {
            if (!ConfirmDiscardingChanges()) return null;
            return LoadShow(path);
        }

        public AppearanceSnapshot OpenFile(string path) => OpenRecent(path);

        // A file saved for another DAW: the engineer is asked before it's opened.
        private bool ConfirmForeignShow(ShowFile file)
        {
            if (file.Daw == ShowFile.DawIdentifier) return true;
            // With no question delegate, a foreign file is never opened.
            return AskOpenForeignShow?.Invoke(file.Daw) == true;
        }

        // The questions asked when a file is about to be used — behind delegates so
        // the core stays platform-free. With no question to ask, the answer is Cancel.
        public Func<SongStore.DiscardAnswer> AskDiscard { get; set; }
        // The question asked when the file was written by a newer program. Null
        // reads like a No.
        public Func<bool> AskOpenNewerShow { get; set; }
        public Func<string, bool> AskOpenForeignShow { get; set; }
        // Loads a Show file and makes it the current Set. A file written for another
        // DAW or only partly readable keeps its name as a suggestion, not its address.
        private AppearanceSnapshot LoadShow(string path)
        {
            byte[] data;
            try { data = File.ReadAllBytes(path); }
            catch (Exception error) { LastError = $"The Show couldn’t be opened. {error.Message}"; return null; }
            // A parse failure leaves file null, so it gets the same message as a file that isn't a
            // Show.
            ShowFile file = null; try { file = ShowJson.Read<ShowFile>(data); } catch { }
            // A file is a Show only if it says so.
            if (file == null || !HasSongsKey(data) || file.IsLegacy || file.Daw == null) { LastError = "The file isn’t a Show VelteVo can open."; return null; }
            switch (file.Reads)
            {
                case ShowFile.Readability.Unreadable:
                    LastError = "This Show needs a newer version of VelteVo. Update VelteVo to open it.";
                    return null;
                // With no question delegate, an incomplete file is refused as if the answer were
                // No.
                case ShowFile.Readability.Incomplete when !(AskOpenNewerShow?.Invoke() ?? false):
                    return null;
            }
            var foreignDaw = file.Daw != ShowFile.DawIdentifier;
            // foreignDaw is taken before this check. A refusal here leaves the current Set
            // untouched.
            if (!ConfirmForeignShow(file)) return null;
            _didLoadShow = true;
            OpenedExistingShow = true;
            // Opening a file clears all history, so the open itself can't be undone. NewShow and
            // ApplyRecovered, by contrast, record an undo step.
            _undoStack.Clear(); _redoStack.Clear(); _lastRecord = DateTime.MinValue;
            Raise("CanUndo"); Raise("CanRedo");
            // A Show saved for another DAW brings none of that DAW's markers, regions,
            // section names, colors or Lyrics.
            ApplySongs(file.Songs);
            _markerPositions = foreignDaw ? new Dictionary<int, int>() : file.MarkerPositions ?? new Dictionary<int, int>();
            _markerNames = foreignDaw ? new Dictionary<int, string>() : file.MarkerNames ?? new Dictionary<int, string>();
            _regionPositions = foreignDaw ? new Dictionary<int, RegionSpan>() : file.RegionPositions ?? new Dictionary<int, RegionSpan>();
            _regionNames = foreignDaw ? new Dictionary<int, string>() : file.RegionNames ?? new Dictionary<int, string>();
            RaiseMarkerMaps();
            ReplaceSectionNames(foreignDaw ? new Dictionary<int, string>() : file.SectionNames ?? new Dictionary<int, string>());
            ReplaceSectionColors(foreignDaw ? new Dictionary<int, string>() : file.SectionColors ?? new Dictionary<int, string>());
            ReplaceLyrics(foreignDaw ? new Dictionary<string, SectionLyrics>() : LyricsFromFile(file.Lyrics));
            SetlistSubtitle = file.SetlistSubtitle ?? string.Empty;
            Pairing.Shared.Quietly(() => Queuing = file.Queuing == true);
            SetlistPdf = file.SetlistPdf ?? _setlistPdf;
            PendingWindowFrame = file.WindowFrame;  // the Show window's size and place, applied at next show
            var readAttempt = foreignDaw || file.Reads == ShowFile.Readability.Incomplete;
            // A foreign or incomplete file leaves no address, so Save becomes Save As under its
            // name. It is also removed as the launch file. It still joins the recent list.
            Adopt(path, asOrigin: !readAttempt, reopening: !readAttempt); // a read that can't rewrite the file stays a suggestion
            AddRecent(path);
            SelectFirstSong();
            HasUnsavedChanges = false;
            return file.Appearance;
        }

        // The top-level JSON object of a Show file carries a "songs" key.
        private static bool HasSongsKey(byte[] data)
        {
            try
            {
                var reader = new Utf8JsonReader(data);
                if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return false;
                var top = reader.CurrentDepth;
                while (reader.Read())
                {
                    // Only a key directly on the top object counts. {"a":{"songs":[]}} gives
                    // false.
                    if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == top + 1 && reader.ValueTextEquals("songs")) return true;
                    // Reaching the end of the top object without a match gives false. Malformed
                    // JSON throws, is caught, and also gives false.
                    if (reader.TokenType == JsonTokenType.EndObject && reader.CurrentDepth == top) return false;
                }
            }
            catch { }
            return false;
        }

        // --------------------------------------------------------------
        // Appearance — the window hands over its chrome as a plain record, applies
        // one back, and a change to it marks the Show dirty.
        // --------------------------------------------------------------
        public Func<AppearanceSnapshot> AppearanceProvider { get; set; }
        public void ResetAppearanceBaseline(AppearanceSnapshot snapshot) => _appearanceBaseline = ShowJson.Write(snapshot);
        public void NoteAppearanceChange(AppearanceSnapshot snapshot)
        {
            var data = ShowJson.Write(snapshot);
            // The first snapshot only sets the baseline and doesn't mark the Show dirty.
            if (_appearanceBaseline == null) { _appearanceBaseline = data; return; }
            // Compared as serialized bytes, so only a change in the written content counts.
            if (data.AsSpan().SequenceEqual(_appearanceBaseline)) return;
            // The baseline moves forward, so repeating the same snapshot doesn't mark the Show
            // again.
            _appearanceBaseline = data;
            HasUnsavedChanges = true; // the record's content changed
        }
        public Action<AppearanceSnapshot> AppearanceApplier { get; set; }
        // Asked for the Show window's size and place whenever the record is filled in.
        public Func<WindowFrameRecord> WindowFrameProvider { get; set; }
        // ===== Undo / Redo =====
        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;

        private AppState CurrentState() => new(new List<Song>(_songs), AppearanceProvider?.Invoke(), new Dictionary<int, string>(_sectionNames), new Dictionary<int, string>(_sectionColors), new Dictionary<string, SectionLyrics>(_lyrics));

        public void RecordUndo(bool coalescing = false)
        {
            var now = DateTime.UtcNow;
            // A coalescing call within 0.4 s of the last record adds no entry but pushes the
            // window forward. Calls at 0, 0.3 and 0.6 s make one undo step, while a gap of 0.4 s
            // or more starts a new one. With an empty stack it always records.
            if (coalescing && (now - _lastRecord).TotalSeconds < 0.4 && _undoStack.Count > 0) { _lastRecord = now; return; }
            // A recorded change ends the editor's coalescing run, so the keystrokes
            // after it start a new one.
            _editorUndoSongId = null;
            // It ends a Lyrics typing run the same way.
            _lyricsUndoSession = null;
            _undoStack.Add(CurrentState());
            // The history is capped at 100 steps, and the oldest step is dropped first.
            if (_undoStack.Count > 100) _undoStack.RemoveAt(0);
            _redoStack.Clear();
            // A plain record sets the time to MinValue, so the next coalescing call is always more
            // than 0.4 s later and records a step of its own.
            _lastRecord = coalescing ? now : DateTime.MinValue;
            Raise("CanUndo"); Raise("CanRedo");
        }

        public void Undo()
        {
            if (_undoStack.Count == 0) return;
            var state = _undoStack[^1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            // The current state goes onto the redo stack before the undone one is applied.
            _redoStack.Add(CurrentState());
            ApplyState(state);
            _lastRecord = DateTime.MinValue;
            _editorUndoSongId = null;
            _lyricsUndoSession = null;
            Raise("CanUndo"); Raise("CanRedo");
        }

        public void Redo()
        {
            if (_redoStack.Count == 0) return;
            var state = _redoStack[^1];
            _redoStack.RemoveAt(_redoStack.Count - 1);
            _undoStack.Add(CurrentState());
            ApplyState(state);
            _lastRecord = DateTime.MinValue;
            _editorUndoSongId = null;
            _lyricsUndoSession = null;
            Raise("CanUndo"); Raise("CanRedo");
        }

        private void ApplyState(AppState state)
        {
            // A recorded appearance is applied with the current layout toggles
            // (show timer, arrangement bar, Lyrics bar, count-in) kept as they are.
            ApplySongs(state.Songs, keepingPlayback: true);
            // A step recorded with no appearance provider leaves the window's chrome alone.
            if (state.Appearance is AppearanceSnapshot snap)
            {
                if (AppearanceProvider?.Invoke() is AppearanceSnapshot current)
                {
                    snap.ShowTimer = current.ShowTimer;
                    snap.ArrangementBar = current.ArrangementBar;
                    snap.LyricsBar = current.LyricsBar;
                    snap.CountIn = current.CountIn;
                    snap.CountInBars = current.CountInBars;
                }
                AppearanceApplier?.Invoke(snap);
            }
            // A snapshot that recorded the section names or Lyrics puts them back too;
            // snapshots that didn't leave the current ones alone.
            if (state.SectionNames is Dictionary<int, string> names) ReplaceSectionNames(names);
            if (state.SectionColors is Dictionary<int, string> colors) ReplaceSectionColors(colors);
            if (state.Lyrics is Dictionary<string, SectionLyrics> lyrics) ReplaceLyrics(lyrics);
        }

        // --------------------------------------------------------------
        // Songs, markers, selection and playback model
        // --------------------------------------------------------------
        private void ApplySongs(List<Song> newSongs, bool keepingPlayback = false)
        {
            var id = CurrentSong?.Id;
            SetSongs(newSongs);
            // The selection follows the Song by id, not by position. If that Song is gone, nothing
            // is selected.
            CurrentIndex = id is Guid g ? IndexOf(g) : null;
            // This early return needs all three: an undo or redo, a running transport, and the
            // current Song still in the list. Only then are the marker and loop kept.
            if (keepingPlayback && IsPlaying && CurrentIndex != null) return;
            _currentMarker = null;
            _playheadPast = false; IsPlaying = false;
            ForgetLoop();
            // A transport already running in the DAW when these Songs arrive is
            // followed, unless pairing is listening.
            if ((Midi?.IsAdvancing ?? false) && !Pairing.Shared.IsListening)
                Application.Current?.Dispatcher.BeginInvoke(new Action(FollowRunningDaw), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The Show adopts a transport that's already rolling in the DAW, and logs
        /// which Song it is following.
        /// </summary>
        private void FollowRunningDaw()
        {
            // These conditions are checked again because playing, scanning, pairing or the
            // transport may have changed while the call waited on the dispatcher.
            if (IsPlaying || Scanning || Pairing.Shared.IsListening
                || !(Midi?.IsAdvancing ?? false)) return;
            IsPlaying = true;
            SyncCurrentFromPosition();
            ShowLog.Line("·  The DAW was already playing — following it in " + ShowLog.Name(CurrentIndex));
        }
    }
}
