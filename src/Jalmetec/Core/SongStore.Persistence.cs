#nullable enable
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Win32;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core;

public sealed partial class SongStore : Observable
{
    // ----- Files -----

    private ShowFile MakeShowFile(AppearanceSnapshot? appearance)
    {
        // Empty optional maps are stored as null. Loading treats a null map as empty, so both read
        // back the same.
        return new ShowFile
        {
            Daw = ShowFile.DawIdentifier,
            Format = ShowFile.FormatMarker,
            FormatVersion = ShowFile.CurrentVersion,
            MinimumReader = ShowFile.CurrentMinimumReader,
            Songs = [.. _songs],
            Appearance = appearance,
            MarkerPositions = new Dictionary<int, int>(_markerPositions),
            MarkerBeats = _markerBeats.Count == 0 ? null : new Dictionary<int, double>(_markerBeats),
            MarkerNames = _markerNames.Count == 0 ? null : new Dictionary<int, string>(_markerNames),
            SectionNames = _sectionNames.Count == 0 ? null : new Dictionary<int, string>(_sectionNames),
            SectionColors = _sectionColors.Count == 0 ? null : new Dictionary<int, string>(_sectionColors),
            Lyrics = _lyrics.Count == 0 ? null : new Dictionary<string, SectionLyrics>(_lyrics),
            MeterBefore = MeterBeforeForShow,
            MixedMeter = MixedMeterForShow,
            SetlistSubtitle = SetlistSubtitle.Length == 0 ? null : SetlistSubtitle,
            SetlistPdf = _setlistPdf,
            WindowFrame = WindowFrameProvider?.Invoke(),
            Queuing = Queuing,
        };
    }

    /// <summary>Write-to-temp then replace, so the Show on disk is never left half-written.</summary>
    private bool WriteShow(string path, AppearanceSnapshot? appearance)
    {
        var file = MakeShowFile(appearance);
        // The Show is written next to its target and then moved over it. A failure at any point
        // leaves the existing file at the path unchanged.
        var temp = path + ".tmp";
        try
        {
            File.WriteAllBytes(temp, ShowJson.Write(file));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failing cleanup is ignored so the reported error is the save error.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            LastError = $"The Show couldn’t be saved to “{Path.GetFileName(path)}”. {ex.Message}";
            return false;
        }

        // The file is adopted and the dirty flag cleared only after the replace succeeded. A
        // failed save leaves the document unsaved.
        Adopt(path, asOrigin: true, reopening: true);
        HasUnsavedChanges = false;
        return true;
    }

    /// <summary>
    /// Installs a recovered envelope the way Open installs a healthy file. It arrives dirty — the
    /// file on disk isn't what's on screen, and must not be saved over until the operator says so.
    /// Returns the carried appearance for the shell to apply.
    /// </summary>
    internal AppearanceSnapshot? ApplyRecovered(ShowRecovery.Envelope envelope)
    {
        if (envelope.Show is not { } file) return null;

        _didLoadShow = true;
        // Installed as one undoable step, so Undo is a real way out of the restore.
        RecordUndo();
        ApplySongs(file.Songs);
        _markerPositions = file.MarkerPositions ?? new Dictionary<int, int>();
        _markerBeats = file.MarkerBeats ?? new Dictionary<int, double>();
        _markerNames = file.MarkerNames ?? new Dictionary<int, string>();
        RaiseMarkerMaps();
        ReplaceSectionNames(file.SectionNames ?? new Dictionary<int, string>());
        ReplaceSectionColors(file.SectionColors ?? new Dictionary<int, string>());
        ReplaceLyrics(LyricsFromFile(file.Lyrics));
        ReplaceMeterBefore(file.MeterBefore);
        ReplaceMixedMeter(file.MixedMeter);
        SetlistSubtitle = file.SetlistSubtitle ?? string.Empty;
        Pairing.Shared.Quietly(() => Queuing = file.Queuing ?? false);
        // A file without a setlist PDF keeps the current one.
        SetlistPdf = file.SetlistPdf ?? _setlistPdf;
        PendingWindowFrame = file.WindowFrame;
        // No Adopt, AddRecent or _loadedShows change happens here, unlike LoadShow. The origin is
        // only remembered as the current path.
        CurrentFilePath = envelope.Origin;
        SuggestedName = null;
        SelectFirstSong();
        // Set last so it overrides anything the replace calls did to the flag.
        HasUnsavedChanges = true;
        return file.Appearance;
    }

    /// <summary>The picker for an existing Show. Returns the chosen path, or null if cancelled.</summary>
    public string? ChooseShowToOpen()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "VelteVo Show|*.xdal;*.xdrp;*.xdlp|All files|*.*",
            Multiselect = false,
        };
        var directory = AppPaths.DialogDirectory(CurrentFilePath);
        if (directory != null) dialog.InitialDirectory = directory;
        // A null result from ShowDialog counts as cancelled, as does false.
        return dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) == true
            ? dialog.FileName : null;
    }

    /// <summary>The single path for "the operator asked to open this file" — confirms first,
    /// then returns the opened Show's appearance, or null when nothing was opened.</summary>
    public AppearanceSnapshot? OpenRecent(string path)
    {
        // The discard prompt comes before any file is read; declining leaves everything as it is.
        if (!ConfirmDiscardingChanges()) return null;
        return OpenedByUser(() => LoadShow(path));
    }

    /// <summary>
    /// Runs an operator's open. When it actually loaded a Show and no pairing is listening,
    /// Live's locators are scanned a moment later, unless the transport is running by then.
    /// </summary>
    private AppearanceSnapshot? OpenedByUser(Func<AppearanceSnapshot?> load)
    {
        // The counter is read before the load because LoadShow increments it only after a Show is
        // fully installed, so a changed value means something was actually opened. A cancelled,
        // refused or failed open leaves it equal and schedules no scan.
        var loadedShows = _loadedShows;
        var result = load();

        if (_loadedShows != loadedShows && Pairing.Shared.IsListening is false
            && System.Windows.Application.Current is { } app)
            _ = app.Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(1500);
                if (Midi?.TransportRunning == true) return;
                ScanAllLocators();
            });
        return result;
    }

    public AppearanceSnapshot? OpenFile(string path) => OpenRecent(path);

    /// <summary>A Show another DAW wrote: it opens as a draft, never under its own name.</summary>
    private bool ConfirmForeignShow(ShowFile file) =>
        file.Daw == ShowFile.DawIdentifier ? true : (AskOpenForeignShow?.Invoke(file.Daw) ?? false);

    /// <summary>The one prompt shown when unsaved changes would be replaced. Set by the shell.</summary>
    public Func<DiscardAnswer>? AskDiscard { get; set; }

    /// <summary>
    /// Asked before opening a Show another DAW wrote. True keeps it readable as a draft; false
    /// cancels. Set by the shell; when unset a foreign Show is never opened.
    /// </summary>
    public Func<string, bool>? AskOpenForeignShow { get; set; }

    /// <summary>
    /// Asked before opening a Show written by a later VelteVo than this one. True proceeds;
    /// false cancels. Set by the shell; when unset a newer Show is never opened.
    /// </summary>
    public Func<bool>? AskOpenNewerShow { get; set; }

    private AppearanceSnapshot? LoadShow(string path)
    {
        byte[] json;
        try { json = File.ReadAllBytes(path); }
        catch (Exception ex)
        {
            LastError = $"The Show couldn’t be opened. {ex.Message}";
            return null;
        }

        // Parse errors are swallowed here. A null result is rejected just below with the same
        // message as a non-Show file.
        ShowFile? file = null;
        try { file = ShowJson.Read<ShowFile>(json); } catch { }

        // A file with no songs array isn't a Show — say so rather than opening it empty.
        if (file is null || !HasSongsKey(json) || file.IsLegacy || file.Daw is null)
        {
            LastError = "The file isn’t a Show VelteVo can open.";
            return null;
        }

        switch (file.Reads) // how much of it can this build show?
        {
            // With no handler installed, an Incomplete Show is cancelled without an error message.
            // When the operator agrees, it falls through to default.
            case ShowFile.Readability.Incomplete when !(AskOpenNewerShow?.Invoke() ?? false):
                return null;
            case ShowFile.Readability.Unreadable:
                LastError = "This Show needs a newer version of VelteVo. Update VelteVo to open it.";
                return null;
            default:
                break;
        }

        var foreign = file.Daw != ShowFile.DawIdentifier;
        // The foreign-DAW prompt comes after the readability check and before any state changes,
        // so cancelling leaves the current document untouched.
        if (!ConfirmForeignShow(file)) return null;

        _didLoadShow = true;
        OpenedExistingShow = true;
        // Opening a file starts a fresh history, unlike a recovery restore, which keeps its
        // history and adds an undoable step.
        _undoStack.Clear(); _redoStack.Clear(); _lastRecord = DateTime.MinValue;
        Raise(nameof(CanUndo)); Raise(nameof(CanRedo));

        ApplySongs(file.Songs);
        // A foreign Show keeps its songs, subtitle, queuing, PDF and window frame. Markers,
        // section names and colours, lyrics and meters are dropped.
        _markerPositions = foreign ? new Dictionary<int, int>() : file.MarkerPositions ?? new Dictionary<int, int>();
        _markerBeats = foreign ? new Dictionary<int, double>() : file.MarkerBeats ?? new Dictionary<int, double>();
        _markerNames = foreign ? new Dictionary<int, string>() : file.MarkerNames ?? new Dictionary<int, string>();
        RaiseMarkerMaps();
        ReplaceSectionNames(foreign ? new Dictionary<int, string>() : file.SectionNames ?? new Dictionary<int, string>());
        ReplaceSectionColors(foreign ? new Dictionary<int, string>() : file.SectionColors ?? new Dictionary<int, string>());
        ReplaceLyrics(foreign ? new Dictionary<string, SectionLyrics>() : LyricsFromFile(file.Lyrics));
        ReplaceMeterBefore(foreign ? null : file.MeterBefore);
        ReplaceMixedMeter(foreign ? null : file.MixedMeter);
        SetlistSubtitle = file.SetlistSubtitle ?? string.Empty;
        Pairing.Shared.Quietly(() => Queuing = file.Queuing ?? false);
        SetlistPdf = file.SetlistPdf ?? _setlistPdf;
        PendingWindowFrame = file.WindowFrame;

        // A foreign Show opens as a draft (no path → Save As);
        // a newer Show does too, rather than overwriting what's on disk.
        var draft = foreign || file.Reads == ShowFile.Readability.Incomplete;
        // A draft is not adopted as a Show, so its file is never the save target, yet it still
        // enters the recent list.
        Adopt(path, asOrigin: !draft, reopening: !draft);
        AddRecent(path);
        SelectFirstSong();
        HasUnsavedChanges = false;
        // Incremented only on this fully successful path; OpenedByUser relies on that.
        _loadedShows++;
        return file.Appearance;
    }

    /// <summary>True when the JSON root object has a songs property — i.e. it's a Show at all.</summary>
    private static bool HasSongsKey(byte[] data)
    {
        try
        {
            // Only properties of the root object count. In {"a":{"songs":[]}} the key sits at
            // depth 2 and is ignored. Malformed JSON throws, and that is caught as false.
            var reader = new System.Text.Json.Utf8JsonReader(data);
            if (!reader.Read() || reader.TokenType != System.Text.Json.JsonTokenType.StartObject) return false;
            var root = reader.CurrentDepth;
            while (reader.Read())
            {
                if (reader.TokenType == System.Text.Json.JsonTokenType.PropertyName
                    && reader.CurrentDepth == root + 1
                    && reader.ValueTextEquals("songs")) return true;
                // The root object closed without a songs key.
                if (reader.TokenType == System.Text.Json.JsonTokenType.EndObject && reader.CurrentDepth == root) return false;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Supplies the shell's current appearance, so it is recorded with each undo step.
    /// </summary>
    public Func<AppearanceSnapshot?>? AppearanceProvider { get; set; }

    /// <summary>
    /// Forgets where the appearance control starts: a fresh document — or one the operator
    /// has just saved — isn't out of date for having carried its control along.
    /// </summary>
    public void ResetAppearanceBaseline(AppearanceSnapshot snapshot)
        => _appearanceBaseline = ShowJson.Write(snapshot);

    /// <summary>Notes a change to the appearance control, marking the document unsaved.
    /// The first snapshot only sets the baseline.</summary>
    public void NoteAppearanceChange(AppearanceSnapshot snapshot)
    {
        var bytes = ShowJson.Write(snapshot);
        // The first snapshot after start only sets the baseline and does not mark the document
        // unsaved.
        if (_appearanceBaseline is null)
        {
            _appearanceBaseline = bytes;
            return;
        }
        // Snapshots are compared by their serialized bytes, so only a change that alters the
        // written JSON marks the document unsaved.
        if (bytes.AsSpan().SequenceEqual(_appearanceBaseline)) return;
        _appearanceBaseline = bytes;
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Supplies the shell's applier for the appearance control, so appearance rides undo and
    /// redo with the rest of the document.
    /// </summary>
    public Action<AppearanceSnapshot>? AppearanceApplier { get; set; }

    /// <summary>Supplies the shell's window frame: where the window sits now, saved with the Show.</summary>
    public Func<WindowFrameRecord?>? WindowFrameProvider { get; set; }

    // ----- Undo / redo -----

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>
    /// Songs ride in one coherent value, tagged with the appearance set it belongs to:
    /// undo and redo swap both together, so one step restores both.
    /// </summary>
    private sealed record AppState(
        List<Song> Songs,
        AppearanceSnapshot? Appearance,
        Dictionary<int, string>? SectionNames,
        Dictionary<int, string>? SectionColors,
        Dictionary<string, SectionLyrics>? Lyrics);

    /// <summary>
    /// The list and maps are copied so later edits don't change stored steps. The Song items
    /// themselves are not copied here.
    /// </summary>
    private AppState CurrentState()
        => new([.. _songs], AppearanceProvider?.Invoke(), new(_sectionNames), new(_sectionColors), new(_lyrics));

    public void RecordUndo(bool coalescing = false)
    {
        var now = DateTime.UtcNow;
        // Coalescing only merges with a step already on the stack. Each merged call pushes the
        // window on, so keystrokes 0.3 s apart stay one step however long they run. A
        // non-coalescing record sets _lastRecord to MinValue, so the next coalescing call always
        // opens a fresh step.
        if (coalescing && (now - _lastRecord).TotalSeconds < 0.4 && _undoStack.Count > 0)
        {
            _lastRecord = now;
            return;
        }
        _editorUndoSongId = null;   // Ending editor coalescing opens a fresh step on the next keystroke.
        _lyricsUndoSession = null;
        _undoStack.Add(CurrentState());
        // The history keeps at most 100 steps; the oldest is dropped first.
        if (_undoStack.Count > 100) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        _lastRecord = coalescing ? now : DateTime.MinValue;
        Raise(nameof(CanUndo)); Raise(nameof(CanRedo));
    }

    public void Undo()
    {
        if (_undoStack.Count == 0) return;
        var state = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // The current state goes onto the redo stack before the step is applied, so Redo returns
        // exactly here. Redo mirrors this.
        _redoStack.Add(CurrentState());
        ApplyState(state);
        _lastRecord = DateTime.MinValue;
        _editorUndoSongId = null;
        _lyricsUndoSession = null;
        Raise(nameof(CanUndo)); Raise(nameof(CanRedo));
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
        Raise(nameof(CanUndo)); Raise(nameof(CanRedo));
    }

    /// <summary>
    /// Steps recorded by the appearance overload carry null section maps, so the names, colours and
    /// lyrics on screen are left as they are.
    /// </summary>
    private void ApplyState(AppState state)
    {
        ApplySongs(state.Songs, keepingPlayback: true);

        // The show timer, the arrangement and lyrics bars and the count-in stay as they are
        // now; the rest of the appearance rides the step.
        if (state.Appearance is { } previous)
        {
            if (AppearanceProvider?.Invoke() is { } current)
            {
                // These fields are written onto the stored snapshot itself before it is applied,
                // so the step keeps the current values from here on.
                previous.ShowTimer = current.ShowTimer;
                previous.ArrangementBar = current.ArrangementBar;
                previous.LyricsBar = current.LyricsBar;
                previous.CountIn = current.CountIn;
                previous.CountInBars = current.CountInBars;
            }
            AppearanceApplier?.Invoke(previous);
        }

        if (state.SectionNames is { } names) ReplaceSectionNames(names);
        if (state.SectionColors is { } colors) ReplaceSectionColors(colors);
        if (state.Lyrics is { } lyrics) ReplaceLyrics(lyrics);
    }


    private void ApplySongs(List<Song> newSongs, bool keepingPlayback = false)
    {
        // The playing song is found again by id, not by index, because the new list may have
        // reordered or dropped it. If it is gone, CurrentIndex becomes null.
        var playingId = CurrentSong?.Id;
        SetSongs(newSongs, true);
        CurrentIndex = playingId is { } id ? IndexOf(id) : null;

        // Undo and redo while playing keep playback going when the playing song is still in
        // the list; otherwise playback stops, as a plain load does.
        if (keepingPlayback && IsPlaying && CurrentIndex is not null) return;
        _currentMarker = null;
        _playheadPast = false;
        IsPlaying = false;
        ForgetLoop();

        // The DAW is already playing: follow it like a manual Play, once the dispatcher's
        // current work has finished.
        if (Midi?.TransportRunning == true && !Pairing.Shared.IsListening)
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                new Action(FollowRunningDaw), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void FollowRunningDaw()
    {
        if (IsPlaying || Scanning || Pairing.Shared.IsListening || Midi?.TransportRunning != true) return;
        IsPlaying = true;
        SyncCurrentFromPosition();
        ShowLog.Line($"·  The DAW was already playing — following it in {ShowLog.Name(CurrentIndex)}");
    }

    // ----- Appearance undo -----
    // Records a step that carries only the appearance before a change; undoing it leaves
    // section names, colours and lyrics as they are.
    public void RecordUndo(AppearanceSnapshot previous)
    {
        _editorUndoSongId = null;
        _lyricsUndoSession = null;
        // The songs are captured as well, so undoing this step reapplies the current song list
        // along with the earlier appearance.
        _undoStack.Add(new AppState([.. _songs], previous, null, null, null));
        if (_undoStack.Count > 100) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        _lastRecord = DateTime.MinValue;
        Raise(nameof(CanUndo)); Raise(nameof(CanRedo));
    }

    internal void Shutdown()
    {
        _retired = true;
        ShowLog.Line("·  Jalmetec edition retired");
        StopPluginWatch();
        _recoveryTimer?.Stop();
        _playbackTimer?.Stop();
        _progressTimer?.Stop();
        _followTimer?.Stop();
        _plannedStartTimer?.Stop();
        // Only the planned-start timer is also released here.
        _plannedStartTimer = null;
        ShowTimer.Retire();
        _locatorMeasureTimer?.Stop();
    }

    private void Persist()
    {
        // A failure to store the defaults is ignored.
        try { Defaults.SetData(DefaultsKey, ShowJson.Write(_songs)); } catch { }
    }

    // ----- Song ends and handovers -----

    /// <summary>Whether a stop at the song's end is armed; disarming it also drops the queue's end.</summary>
    private bool _stopAtEndArmed
    {
        get => _stopAtEndArmedValue;
        set
        {
            _stopAtEndArmedValue = value;
            // Disarming also clears the queue's end; arming leaves it as it was.
            if (!value) _endArmedForQueue = false;
        }
    }

    /// <summary>True when Live stopped at (or within a bar of) the armed end, or when there is
    /// nothing to compare; otherwise the stop was the operator's and is logged unless quiet.</summary>
    private bool StoppedAtArmedEnd(bool quietly = false)
    {
        // With no armed end, no MIDI link or no running position, the stop is treated as the
        // song's.
        if (_armedEndBeats is not { } armedEnd || Midi is not { } midi
            || midi.RunningPositionBeats is not { } position) return true;

        // A stop counts as the song's own if it lands within one bar of the armed end. In 4/4 with
        // the end at 128 beats, a stop at 124 or later counts. Math.Max keeps the tolerance at
        // least one beat when the bar length is zero or negative.
        var reached = position >= armedEnd - Math.Max(midi.BeatsPerBar, 1d);
        if (!reached && !quietly)
            ShowLog.Line(FormattableString.Invariant(
                $"·  Stop in Live at {position} beats, armed end {armedEnd} — the operator's, not the song's"));
        return reached;
    }

    /// <summary>The beat the song stops at, when it is set to stop at its end.</summary>
    private double? SongEndBeats(Song song) => song.StopAtEnd ? EndLocatorBeats(song) : null;

    /// <summary>The song's end locator beat, when it lies after the song's start locator.</summary>
    private double? EndLocatorBeats(Song song)
    {
        if (song.LengthEndMarker is not { } endMarker) return null;
        if (LocatorBeats(endMarker) is not { } end) return null;
        if (LocatorBeats(song.Marker) is not { } start) return null;
        // An end locator at or before the start locator gives no end.
        return end > start ? end : null;
    }

    public static bool IsOnBarLine(double beats, double perBar)
    {
        if (perBar <= 0d) return false;
        var rest = beats % perBar;
        // Both edges are tested so floating drift on either side of a bar line still counts. With
        // perBar 4, a value of 127.9999 leaves a rest of 3.9999, which is within tolerance of 4.
        return rest < BarTolerance || perBar - rest < BarTolerance;
    }

    /// <summary>Where the song hands over at its end: the next autoplaying song, either starting
    /// exactly where this one ends or with both locators on bar lines.</summary>
    private Handover? HandoverTarget(Song song, double endBeats)
    {
        if (HandoverPair(song) is not { } next) return null;
        if (Midi is not { } midi) return null;
        var perBar = midi.BeatsPerBar;
        if (LocatorBeats(Songs[next].Marker) is not { } start) return null;

        // A run-on needs no bar lines, because playback simply continues into the next song. Only
        // a jump between separate locators needs both on the grid.
        if (RunsOnInto(endBeats, start))
            return new Handover
            {
                SongId = song.Id,
                TargetIndex = next,
                TargetMarker = Songs[next].Marker,
                EndBeats = endBeats,
                BarBeats = perBar,
                RunsOn = true,
            };

        // Without a run-on, both this song's end and the next song's locator must sit on bar
        // lines.
        if (!LocatorOnBarLine(endBeats, song, perBar) || !LocatorOnBarLine(start, Songs[next], perBar)) return null;
        return new Handover
        {
            SongId = song.Id,
            TargetIndex = next,
            TargetMarker = Songs[next].Marker,
            EndBeats = endBeats,
            BarBeats = perBar,
        };
    }

    /// <summary>Whether the song's end hands over to the next song rather than stopping: a handover
    /// is armed for it, or one would be at its end.</summary>
    private bool HandoverApplies(Song song)
        => _handover is { } run ? run.SongId == song.Id
            : SongEndBeats(song) is { } end && HandoverTarget(song, end) is not null;

    /// <summary>The index of the next playable song, when it autoplays and has a known locator.</summary>
    private int? HandoverPair(Song song)
    {
        if (IndexOf(song.Id) is not { } index) return null;
        if (NextPlayableIndex(index) is not { } next) return null;
        var candidate = Songs[next];
        // Only a next song that autoplays, has playback and has a known locator can receive a
        // handover.
        if (!candidate.Autoplay || candidate.NoPlayback) return null;
        return LocatorBeats(candidate.Marker).HasValue ? next : null;
    }

    /// <summary>True when the song stops at its end into <paramref name="next"/> but a locator off
    /// the bar grid blocks the handover.</summary>
    public bool LinksOffGrid(Song song, Song next)
        => HandoverPair(song) is { } pair && Songs[pair].Id == next.Id && song.StopAtEnd
           && (HandoverBlockedByBarLine(song) || HandoverBlockedByNextLocator(song));

    /// <summary>True when the song's own end locator is off the bar grid and doesn't run straight on.</summary>
    public bool HandoverBlockedByBarLine(Song song)
    {
        if (SongEndBeats(song) is not { } end) return false;
        if (HandoverPair(song) is not { } pair) return false;
        if (Midi is not { } midi) return false;
        // A song that runs straight on is never blocked by its end being off the grid.
        if (LocatorBeats(Songs[pair].Marker) is { } start && RunsOnInto(end, start)) return false;
        return !LocatorOnBarLine(end, song, midi.BeatsPerBar);
    }

    private static bool RunsOnInto(double end, double start) => Math.Abs(start - end) < BarTolerance;

    /// <summary>True when the song ends on a bar line but the next song's locator doesn't.</summary>
    public bool HandoverBlockedByNextLocator(Song song)
    {
        if (SongEndBeats(song) is not { } end) return false;
        if (HandoverPair(song) is not { } pair) return false;
        if (Midi is not { } midi || !LocatorOnBarLine(end, song, midi.BeatsPerBar)) return false;
        if (LocatorBeats(Songs[pair].Marker) is not { } start) return false;
        return !LocatorOnBarLine(start, Songs[pair], midi.BeatsPerBar);
    }

    /// <summary>True when playing <paramref name="song"/> carries on into <paramref name="next"/>.</summary>
    public bool PlaysInto(Song song, Song next)
    {
        // Three routes carry on: the song's own link, an end locator touching the next start when
        // not stopping at the end, or a stop-at-end handover to this next song.
        if (song.RunsInto(next)) return true;

        if (!song.StopAtEnd && !song.IsNoteRow && !next.IsNoteRow
            && EndLocatorBeats(song) is { } end
            && LocatorBeats(next.Marker) is { } start
            && RunsOnInto(end, start)) return true;

        if (SongEndBeats(song) is not { } stopEnd) return false;
        if (HandoverTarget(song, stopEnd) is not { } handover) return false;
        return Songs[handover.TargetIndex].Id == next.Id;
    }
}
