using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;

namespace VelteVo.Reaper.Core;

public sealed partial class SongStore
{
    /// <summary>
    /// Moves lyrics to the markers' new numbers after markers moved.
    /// Lyrics of markers that didn't move stay where they are.
    /// </summary>
    private void RekeyLyrics(IReadOnlyDictionary<int, int> moved)
    {
        // With nothing moved or no lyrics, the lyrics are not replaced at all.
        if (moved.Count == 0 || _lyrics.Count == 0) return;
        var retained = new Dictionary<string, SectionLyrics>();
        var renamed = new List<(string Key, int Source, SectionLyrics Lyrics)>();
        foreach (var (key, sectionLyrics) in _lyrics)
        {
            var colon = key.IndexOf(':');
            // Keys are read as "prefix:number". A key with no colon, a tail that isn't a number,
            // or a number that didn't move is kept unchanged.
            if (colon >= 0 && int.TryParse(key[(colon + 1)..], out var source) && moved.TryGetValue(source, out var now))
                renamed.Add((key[..(colon + 1)] + now, source, sectionLyrics));
            else
                retained[key] = sectionLyrics;
        }

        // Renamed entries are written after the retained ones, so a moved lyric replaces any
        // unmoved lyric already at its new key. Going from the highest old number down makes the
        // lowest old number win when two land on one key: 7→5 and 4→5 leave marker 4's lyrics
        // under 5.
        foreach (var (key, _, sectionLyrics) in renamed.OrderByDescending(entry => entry.Source))
            retained[key] = sectionLyrics;
        ReplaceLyrics(retained);
    }

    /// <summary>
    /// The Metronome plugin's own switch as last seen; null while the
    /// plugin hasn't been found.
    /// </summary>
    public bool? PluginMetronome
    {
        get => _pluginMetronome;
        private set
        {
            if (_pluginMetronome == value) return;
            _pluginMetronome = value;
            Raise(nameof(PluginMetronome));
            // MetronomeOn is raised too, so its bindings refresh whenever the plugin's switch
            // changes.
            Raise(nameof(MetronomeOn));
        }
    }

    /// <summary>
    /// The Metronome plugin is counting the bars in before a run —
    /// nothing starts until it says.
    /// </summary>
    public bool PluginCountIn
    {
        get => _pluginCountIn;
        private set
        {
            if (_pluginCountIn == value) return;
            _pluginCountIn = value;
            Raise(nameof(PluginCountIn));
        }
    }

    /// <summary>
    /// Watches the Metronome plugin's switch every half second while
    /// this VelteVo is up.
    /// </summary>
    private void StartPluginWatch()
    {
        // Started once. A second call while watching does nothing.
        if (_pluginTimer is not null) return;
        MetronomePlugin.Shared.Start("reaper");
        _pluginTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
        _pluginTimer.Tick += (_, _) =>
        {
            PluginMetronome = MetronomePlugin.Shared.FoundOn;
        };
        _pluginTimer.Start();
    }

    private void StopPluginWatch()
    {
        _pluginTimer?.Stop();
        // Cleared so a later StartPluginWatch creates a new timer.
        _pluginTimer = null;
        MetronomePlugin.Shared.Stop();
    }

    /// <summary>
    /// Starts the song through the Metronome plugin's count-in when the
    /// plugin is found: the marker is put in place first, and playback
    /// starts once the plugin has counted the bars in. False when there
    /// is no count-in to run at all (no plugin, no bars, no song), and
    /// the caller starts as it always did.
    /// </summary>
    private bool StartWithPluginCountIn()
    {
        if (!MetronomePlugin.Shared.IsFound
            || CountInBars is not { } bars
            || CurrentSong is not { } song
            || CuedMarker(song) is not { } marker
            || MarkerSeconds(marker) is not { } startSeconds)
            return false;

        // The flag and the count-in state are set before anything is sent, so a call-off that
        // lands while the marker is still being sent is seen by the callbacks.
        PluginCountIn = true;
        CountingIn = new SectionMark(song.Id, marker);
        _countInUntil = startSeconds;
        _countInFrom = SectionFraction(marker, song);
        ShowLog.Line(
            $"·  Play {ShowLog.Name(CurrentIndex)} with the Metronome plugin's count-in of {bars} bar{(bars == 1 ? "" : "s")}");

        SuppressMirroring(0.4);
        SyncMarkerIfLive();

        // The live loop keys are cleared first, and the marker is in
        // place before the count-in starts.
        var commands = ClearLiveLoopKeys();
        commands.Add(ReaperAction.GoToMarker(marker));
        SendDriving(commands, () =>
        {
            // Every callback checks the flag again and clears it before starting, so playback
            // starts at most once, and never after a call-off.
            if (!PluginCountIn) return;      // called off in the meantime
            MetronomePlugin.Shared.StartCountIn(bars, null,
                () =>
                {
                    if (!PluginCountIn) return;
                    PluginCountIn = false;
                    StartPlayback();
                },
                () =>
                {
                    if (!PluginCountIn) return;
                    PluginCountIn = false;
                    // When no count-in start time comes back, the count-in marks are dropped and
                    // playback starts plainly.
                    if (CountInStart() is { } inTime)
                        StartPlayback(null, inTime);
                    else
                    {
                        CountingIn = null;
                        _countInUntil = null;
                        StartPlayback();
                    }
                });
        });
        return true;
    }

    /// <summary>The plugin's count-in, called off — nothing runs at all.</summary>
    private void CancelPluginCountIn()
    {
        // The flag goes false before the plugin is told, so a callback that fires during the
        // call-off starts nothing.
        PluginCountIn = false;
        MetronomePlugin.Shared.CancelCountIn();
        CountingIn = null;
        _countInUntil = null;
        ShowLog.Line("·  Count-in called off");
    }

    /// <summary>
    /// The one place a plugin count-in is called off from here: false
    /// when there is none, and whoever asked goes on as before.
    /// </summary>
    public bool CallOffCountIn()
    {
        if (!PluginCountIn) return false;
        CancelPluginCountIn();
        return true;
    }

    /// <summary>
    /// True while this VelteVo is paired and listening to a main.
    /// </summary>
    public static bool ListenerLocked => Pairing.Shared.IsListening;

    /// <summary>
    /// Editing is locked in Show mode and while listening to a main.
    /// </summary>
    public bool EditingLocked => CurrentMode == Mode.Show || ListenerLocked;

    private void AttachPairing()
    {
        // The hooks are positional and must stay in the order the PairingHooks constructor takes
        // them.
        Pairing.Shared.Attach("reaper", new PairingHooks(
            () => PairState,
            PerformPaired,
            AdoptPaired,
            ExportShowForPairing,
            ImportSyncedShow,
            ApplySyncedShow,
            () => !IsPlaying && _pendingNavigations == 0,
            (listen, playing) =>
            {
                FollowClock(listen, playing);
                if (listen) DisarmSongEndForListening();
                else RearmSongEndAsMain();
            },
            ReconcilePaired,
            up =>
            {
                if (up)
                {
                    DisarmSongEndForListening();
                    StartPressingAfterRowChanges();
                }
                else { _linkLostHere = true; RearmSongEndAsMain(); LetGoOfClockAtDrop(); }
            },
            name => { if (CurrentFilePath == null) SuggestedName = name; }, // an unsaved show wears the main's name
            () => { _owesMidiReset = true; ResetMidiIfOwed(); },
            ResendPositionForListener,
            CueAtPairing,
            FollowMetronome));
    }

    /// <summary>
    /// The listener has lost its place: while this main plays, REAPER
    /// sends its position again, at most once every four seconds.
    /// </summary>
    private void ResendPositionForListener()
    {
        // Throttled: a request 3 s after the last resend is dropped. The stamp moves only when a
        // resend goes out.
        if (!IsPlaying || !Pairing.Shared.IsMain ||
            (DateTime.UtcNow - _lastResendAt).TotalSeconds < 4) return;
        _lastResendAt = DateTime.UtcNow;
        ShowLog.Line("·  Pairing: the listener is off — this REAPER sends its position again");
        ReaperController.Send([ReaperAction.ResendPosition()], ReportError);
    }

    /// <summary>
    /// REAPER reset its MIDI devices in the reconnect — half a second
    /// later, if still stopped and the main, a MIDI reset goes out once.
    /// </summary>
    private void ResetMidiIfOwed()
    {
        if (!_owesMidiReset || IsPlaying) return;
        // One-shot timer that stops itself on its first tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Checked again at the tick because things may have changed in the half second. The
            // debt is cleared only when the reset is sent, so a tick that finds playback running
            // leaves it owed.
            if (!_owesMidiReset || IsPlaying || !Pairing.Shared.IsMain) return;
            _owesMidiReset = false;
            ShowLog.Line("·  Pairing: REAPER's MIDI devices reset after the reconnect — the clock goes out again");
            ReaperController.Send([ReaperAction.MidiReset()], ReportError);
        };
        timer.Start();
    }

    /// <summary>
    /// Positional as well. The two zeros are fixed here, and a null transport means MIDI isn't
    /// being received.
    /// </summary>
    private PairState PairState => new(
        0,
        CurrentIndex,
        IsPlaying,
        Midi?.PositionSeconds,
        CurrentMode == Mode.Show,
        Queuing,
        0,
        Midi is { IsReceiving: true } sync ? sync.TransportRunning : (bool?)null,
        QueuedSongId is { } id ? IndexOf(id) : null,
        MetronomeOn);

    /// <summary>
    /// Arms the playing song's end again once this window is the main
    /// (the link dropped, or it stopped listening). Only the song that
    /// is actually playing is armed.
    /// </summary>
    private void RearmSongEndAsMain()
    {
        // A null Midi doesn't stop the re-arm. Only a Midi that is known not to be advancing does,
        // and note rows never arm.
        if (!IsPlaying || Midi?.IsAdvancing == false || CurrentSong is not { } song || song.IsNoteRow) return;
        var commands = ArmSongEndKeys(song);
        // No end keys to send: during a handover only the log line goes out, otherwise the end is
        // armed for the queue.
        if (commands.Count == 0)
        {
            if (_handover is not null) { ShowLog.Line("·  Pairing: this song’s end is armed here again — a handover"); return; }
            ArmEndForQueue();
        }
        else
        {
            ShowLog.Line("·  Pairing: this song’s end is armed here again");
            SendLoop(commands);
        }
    }

    /// <summary>
    /// Listening now: what this window had armed is stood down.
    /// </summary>
    private void DisarmSongEndForListening()
    {
        if (CancelArmedSongEndKeys() is { Count: > 0 } commands) SendLoop(commands);
    }

    private void PerformPaired(PairAction action)
    {
        // The first switch only stamps when the main's play word came in. The second one acts on
        // it.
        switch (action.Kind)
        {
            case PairActionKind.Play:
            case PairActionKind.PlaySong:
            case PairActionKind.LaunchQueued:
            case PairActionKind.RestartAt:
                _mainPlayWordAt = DateTime.UtcNow;
                break;
        }
        switch (action.Kind)
        {
            case PairActionKind.Play:
                // Clearing the press-after-row-change and the restart guard before arming keeps
                // ArmForMainPlay's timer from being held back by an earlier stop.
                _pressAfterRowChanges = false; _restartGuardUntil = DateTime.MinValue;
                ArmForMainPlay();
                // A listener plays the main's last selected song when its
                // own current song has come apart from it.
                if (Pairing.Shared.IsListening)
                {
                    IsPlaying = false;
                    if (_lastMainIndex is { } main && main >= 0 && main < Songs.Count && CurrentIndex != main)
                        Play(Songs[main]);
                    else
                        Play();
                }
                else Play();
                break;
            case PairActionKind.PlaySong:
                _pressAfterRowChanges = false; _restartGuardUntil = DateTime.MinValue;
                ArmForMainPlay();
                // Indices outside the setlist are ignored here and in every other case below.
                if (action.Index >= 0 && action.Index < Songs.Count)
                {
                    if (Pairing.Shared.IsListening) IsPlaying = false;
                    Play(Songs[action.Index]);
                }
                break;
            case PairActionKind.Stop:
                // The restart guard is armed before the stop, so an arming timer still pending
                // doesn't press Play straight after it.
                if (Pairing.Shared.IsListening) ArmRestartGuard();
                PairingGate.WithMainStop(Midi?.TransportRunning == false, () =>
                {
                // While listening, "playing" is theirs (the echo). Pressing stop
                // must make the transition happen, so treat it as playing for the press.
                if (Pairing.Shared.IsListening) IsPlaying = true;
                if (IsPlaying) Stop(false);
                });
                FollowClockAgainIfReleased();
                RearmWhileQuiet(1200);
                break;
            case PairActionKind.StopInPlace:
                if (Pairing.Shared.IsListening) ArmRestartGuard();
                // A listener with a queued song spends the main's Stop (Stay) on the queue.
                PairingGate.WithMainStop(Midi?.TransportRunning == false, () =>
                {
                    if (Pairing.Shared.IsListening && QueuedSongId != null)
                        ShowLog.Line("·  Pairing: the main's Stop (Stay) spent on the queue — REAPER not stopped");
                    if (Pairing.Shared.IsListening && QueuedSongId == null) IsPlaying = true;
                    // With a queued song this still runs even when nothing plays, and the stop is
                    // spent on the queue.
                    if (IsPlaying || QueuedSongId != null) StopPlaybackOnly();
                });
                FollowClockAgainIfReleased();
                RearmWhileQuiet(1200);
                break;
            case PairActionKind.RestartAt:
                RestartWithMain(action.Index);
                break;
            case PairActionKind.Select:
                if (Pairing.Shared.IsListening)
                {
                    IsPlaying = false;                            // stop any cue, so the selection actually takes
                    _lastMainIndex = action.Index;               // the main's; what Play plays if we're cued now
                }
                // Gated and REAPER already running on the main's clock: the
                // row changes and Play is pressed after the change.
                if (Pairing.Shared.IsListening && PairingGate.IsGating && !PairingGate.SyncReleased && _mainPlayingHeard != true
                    && (Midi?.TransportRunning ?? false)
                    && action.Index >= 0 && action.Index < Songs.Count)
                {
                    if (CurrentIndex != action.Index) CurrentIndex = action.Index;
                    PressPlayAfterRowChange();
                    // Leaves before the quiet re-arm below, because Play is pressed after the row
                    // change instead.
                    break;
                }
                if (action.Index >= 0 && action.Index < Songs.Count && !IsPlaying) Select(Songs[action.Index]);
                RearmWhileQuiet(300);
                break;
            case PairActionKind.Queue:
                // Note rows can't be queued.
                if (action.Index >= 0 && action.Index < Songs.Count && !Songs[action.Index].IsNoteRow)
                    QueuedSongId = Songs[action.Index].Id;
                break;
            case PairActionKind.CancelQueue:
                CancelQueue();
                break;
            case PairActionKind.Mode:
                // Only 1 means Show. Any other value means Editor.
                CurrentMode = action.Index == 1 ? Mode.Show : Mode.Check;
                break;
            case PairActionKind.ResetTimer:
                ResetShowTimer();
                break;
            case PairActionKind.Queuing:
                Queuing = action.Index == 1;
                break;
            case PairActionKind.LaunchQueued:
                _restartGuardUntil = DateTime.MinValue;
                if (Pairing.Shared.IsListening) IsPlaying = true;
                LaunchQueued();
                break;
            case PairActionKind.ReleaseLoop:
                if (IsLoopEngaged)
                {
                    ArmQueueForLoopEnd();
                    NoteLoopLetGo();
                    ReleaseLoop();
                    UpdateQueueAfterLoop(fromPress: true);
                }
                break;
            case PairActionKind.CueSection:
                if (Pairing.Shared.IsListening) IsPlaying = false; // a cue; MIDI still plays
                if (!IsPlaying) SelectSection(action.Index);
                break;
            case PairActionKind.QueueSection:
                if (CurrentSong is { } cueSong) QueuedSection = new SectionMark(cueSong.Id, action.Index);
                break;
            case PairActionKind.CancelSectionQueue:
                QueuedSection = null;
                break;
            case PairActionKind.LaunchSection:
                if (Pairing.Shared.IsListening) IsPlaying = true;
                LaunchQueuedSection();
                break;
            case PairActionKind.PlaySection:
                PlaySection(action.Index);
                break;
            case PairActionKind.CountIn:
                // Keeps the count-in value and when it was heard. Nothing acts on it here.
                _mainCountIn = (action.Index, DateTime.UtcNow);
                break;
        }
    }

    /// <summary>Offered to a partner that just found this window, or whose Show got lost.</summary>
    private (string Name, byte[] Bytes)? ExportShowForPairing()
    {
        // No appearance means nothing is offered. An unsaved show goes out named "Show".
        if (AppearanceProvider?.Invoke() is not { } appearance) return null;
        var name = CurrentFilePath is { } p ? Path.GetFileNameWithoutExtension(p) : "Show";
        return (name, ShowJson.Write(MakeShowFile(appearance)));
    }

    /// <summary>
    /// The main's Show for this pair, opened from a temporary file and
    /// unsaved-changes-safe.
    /// </summary>
    private void ImportSyncedShow(string name, byte[] bytes, bool askFirst)
    {
        ShowLog.Line("·  Pairing: the Show goes in — " + (HasUnsavedChanges ? "unsaved changes here" : "nothing unsaved here") + ", " + (askFirst ? "asks first if unsaved" : "no question (edition switched)"));
        if (askFirst && !ConfirmDiscardingChanges())
        {
            Pairing.Shared.ForgetReceivedShow(); // declined once — same bytes won't ask again
            return;
        }
        // A fresh file name for every import, so two imports never share a temporary file.
        var temp = Path.Combine(Path.GetTempPath(), $"veltevo-sync-{Guid.NewGuid():N}.{Editions.FileExtension(Edition.Reaper)}");
        try
        {
            File.WriteAllBytes(temp, bytes);
            // A show that doesn't load leaves everything as it was. The temporary file is still
            // deleted below.
            if (LoadShow(temp) is not { } appearance) return;
            // Cleared so a save can't write to the temporary path, which is deleted below.
            CurrentFilePath = null;                              // the main keeps the file
            SuggestedName = name;
            // The temporary path is taken out of the recent files, since the file won't exist
            // after this method.
            var recents = RecentFiles.Where(p => !string.Equals(p, temp, StringComparison.OrdinalIgnoreCase)).ToList();
            RecentFiles = recents;
            Defaults.Set(RecentKey, recents);
            Raise(nameof(RecentFiles));
            if (string.Equals(Defaults.String(LastProjectKey), temp, StringComparison.OrdinalIgnoreCase))
                Defaults.Remove(LastProjectKey); // don't auto-reopen the temporary path next launch
            HasUnsavedChanges = false;
            ShowFromMain = true; // the name says where this show came from
            AppearanceApplier?.Invoke(appearance);
        }
        catch (Exception ex) { LastError = "The Show couldn’t be opened. " + ex.Message; }
        finally { try { File.Delete(temp); } catch { } }
    }

    /// <summary>
    /// The main's Show changed: held while playing or while navigations
    /// are pending, and applied once things are quiet. Applied as one
    /// undoable step; a saved or already changed Show is left with
    /// unsaved changes.
    /// </summary>
    private void ApplySyncedShow(byte[] bytes)
    {
        ShowFile? file;
        try { file = ShowJson.Read<ShowFile>(bytes); } catch { file = null; }
        // Legacy files, files for another DAW and files with nonzero Reads are dropped without
        // touching anything.
        if (file is null || file.IsLegacy || file.Daw != ShowFile.DawIdentifier || file.Reads != ShowFile.Readability.Fine)
        { ShowLog.Line("·  Pairing: an update arrived that this build can’t read; ignored"); return; }
        if (IsPlaying || _pendingNavigations != 0)
        {
            // Only the newest held update is kept. An earlier one waiting is overwritten.
            _heldSyncedShow = bytes;
            ApplyHeldSyncedShow();
            return;
        }
        var unsavedBefore = HasUnsavedChanges;
        var savedBefore = CurrentFilePath is not null;
        // Recorded before any change, so the whole update undoes as one step.
        RecordUndo(coalescing: false);
        _markerPositions = file.MarkerPositions ?? new();
        _markerNames = file.MarkerNames ?? new();
        _regionPositions = file.RegionPositions ?? new();
        _regionNames = file.RegionNames ?? new();
        RaiseMarkerMaps();
        ReplaceSectionNames(file.SectionNames ?? new());
        ReplaceSectionColors(file.SectionColors ?? new());
        ReplaceLyrics(LyricsFromFile(file.Lyrics));
        ApplySongs(file.Songs, keepingPlayback: false);
        SetlistSubtitle = file.SetlistSubtitle ?? string.Empty;
        Pairing.Shared.Quietly(() => Queuing = file.Queuing ?? false);
        // A file without a PDF keeps the current one.
        SetlistPdf = file.SetlistPdf ?? _setlistPdf;
        if (file.Appearance is { } appearance) AppearanceApplier?.Invoke(appearance);
        // A saved show, or one with edits, ends up with unsaved changes. An unsaved show with no
        // edits stays clean.
        HasUnsavedChanges = unsavedBefore || savedBefore;
        if (CurrentFilePath == null) ShowFromMain = true;
    }

    /// <summary>Waits out what kept the Show from landing, checking again every one and a half seconds.</summary>
    private void ApplyHeldSyncedShow()
    {
        if (_heldSyncedShow is null) return;
        // One-shot: each tick stops its timer and schedules a new one if the show is still held.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_heldSyncedShow is not { } bytes) return;
            if (IsPlaying || _pendingNavigations != 0)
            {
                ApplyHeldSyncedShow();
                return;
            }
            // Cleared before applying so that call doesn't hold the same bytes again.
            _heldSyncedShow = null;
            Pairing.Shared.Quietly(() => ApplySyncedShow(bytes));
        };
        timer.Start();
    }

    /// <summary>
    /// A window that isn't listening has no clock to follow: once, while
    /// REAPER's MIDI is received but not advancing, timecode sync is
    /// switched off (with a Stop when the transport runs).
    /// </summary>
    private void UntickSyncWhenAlone()
    {
        // Runs once until FollowClock starts listening again and resets the flag.
        if (_syncUntickedAlone || Pairing.Shared.IsListening || Midi is not { IsReceiving: true } m || m.IsAdvancing) return;
        _syncUntickedAlone = true;
        ShowLog.Line("·  REAPER: synchronization to timecode off — this VelteVo is not listening");
        List<ReaperAction> commands = [];
        // The Stop goes before sync is switched off.
        if (m.TransportRunning) commands.Add(ReaperAction.Stop());
        commands.Add(ReaperAction.TimecodeSync(false));
        ReaperController.Send(commands, ErrorReporter(BeginSend(commands)));
    }

    /// <summary>
    /// Arms and releases REAPER's Timecode Sync: switching to listening arms it;
    /// back to main disarms it — plus a Stop when REAPER isn't running.
    /// </summary>
    private void FollowClock(bool on, bool mainPlaying)
    {
        // Without MIDI, the window's own playing state stands in for the engine.
        var engineRunning = Midi?.IsAdvancing ?? IsPlaying;

        if (on)
        {
            _mainPlayingHeard = mainPlaying;
            _syncUntickedAlone = false; // pairing with a main's clock makes Sync the right setting again
        }

        // Already running while the main plays (or released before): this
        // REAPER plays on by itself until the main's next Stop.
        if (on && engineRunning && (PairingGate.SyncReleased || mainPlaying))
        {
            if (!PairingGate.SyncReleased)
            {
                // Sync is switched off only on the first release. Later calls just log.
                PairingGate.SyncReleased = true;
                ReaperController.Send([ReaperAction.TimecodeSync(false)], ReportError);
            }
            ShowLog.Line("·  Pairing: this REAPER plays on by itself until the main's next Stop — then it follows the clock again");
            return;
        }
        PairingGate.SyncReleased = false;

        // Listening arms sync. As main, sync is switched off, with a Stop in front when the engine
        // isn't running.
        IReadOnlyList<ReaperAction> commands = on
            ? [ReaperAction.TimecodeSync(true)]
            : engineRunning ? [ReaperAction.TimecodeSync(false)]
                : [ReaperAction.Stop(), ReaperAction.TimecodeSync(false)];
        ReaperController.Send(commands, ReportError);

        // Listening: a quarter second later, if still listening, Play
        // goes out under the gate's arming.
        if (on)
        {
            var joinTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            joinTimer.Tick += (_, _) =>
            {
                joinTimer.Stop();
                // The window may have stopped listening during the quarter second.
                if (!Pairing.Shared.IsListening) return; // switched off meanwhile
                PairingGate.WithArming(() => { ReaperController.Send([ReaperAction.Play()], ReportError); });
            };
            joinTimer.Start();
        }
    }

    /// <summary>
    /// A gated listener is armed for the main's Play: a quarter second
    /// later, if REAPER's transport still isn't running and no restart
    /// guard holds it, Play goes out under the gate's arming.
    /// </summary>
    private void ArmForMainPlay()
    {
        if (!Pairing.Shared.IsListening || !PairingGate.IsGating) return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!Pairing.Shared.IsListening || !PairingGate.IsGating) return;      // the release landed
            if (DateTime.UtcNow < _restartGuardUntil) return; // held until the restart guard runs out
            // Play is pressed only when the transport is known to be stopped.
            if (Midi?.TransportRunning ?? false) return;      // playing after all
            ShowLog.Line("·  Pairing: this REAPER was not armed for the main's Play — armed it");
            PairingGate.WithArming(() => { ReaperController.Send([ReaperAction.Play()], ReportError); });
        };
        timer.Start();
    }

    /// <summary>
    /// Link lost while playing against the main's clock: Timecode Sync is
    /// switched off, so REAPER keeps running on its own.
    /// </summary>
    private void LetGoOfClockAtDrop()
    {
        // Only a listener that isn't released yet and whose REAPER is known to be advancing lets
        // go.
        if (!Pairing.Shared.IsListening || PairingGate.SyncReleased || Midi?.IsAdvancing != true) return;
        ShowLog.Line("·  Pairing: link lost while playing — this REAPER plays on by itself, off the main's clock");
        PairingGate.SyncReleased = true; // the main's next Stop alone follows the clock again
        List<ReaperAction> letGo = [ReaperAction.TimecodeSync(false)];
        // REAPER may have run past the loop's end since the position was
        // last heard: the loop is set again and the cursor is nudged back
        // inside it.
        if (CurrentLoop is { Engaged: true } loop && Midi is { PositionSeconds: double heard }
            && loop.EndSeconds > loop.StartSeconds)
        {
            // The position's age is clamped at zero, so an update stamped later than now can't
            // pull the estimate back.
            var age = Math.Max(0, (DateTime.UtcNow - Midi.PositionUpdatedAt).TotalSeconds);
            var estimate = heard + age;
            // Only an overrun of under 8 s is folded back. Further past the end, REAPER is left
            // where it is.
            if (estimate > loop.EndSeconds && estimate < loop.EndSeconds + 8)
            {
                // Folds the estimate back into the loop. For a loop of 10–20 s, heard at 18 s and
                // 5 s old, the estimate is 23 and the cursor goes back in at 10 + 13 % 10 = 13 s.
                var rewrap = loop.StartSeconds + (estimate - loop.StartSeconds) % (loop.EndSeconds - loop.StartSeconds);
                ShowLog.Line("·  Pairing: the loop is kept — REAPER had run past its end, back in at " +
                    rewrap.ToString("0.0", CultureInfo.InvariantCulture) + " s");
                // Mirroring is held off while the loop and the nudge land.
                SuppressMirroring(1.5);
                letGo.Add(ReaperAction.Loop(loop.StartSeconds, loop.EndSeconds));
                letGo.Add(ReaperAction.Nudge(rewrap));
            }
        }
        ReaperController.Send(letGo, ReportError);
    }

    /// <summary>
    /// REAPER is back while this window listens, gated and not released,
    /// and the main isn't heard playing: Timecode Sync goes on again and
    /// the re-arm waits for quiet.
    /// </summary>
    private void RearmWhenReaperIsBack()
    {
        // Nothing is re-armed when released or when the main is heard playing.
        if (!Pairing.Shared.IsListening || !PairingGate.IsGating || PairingGate.SyncReleased || _mainPlayingHeard == true) return;
        ShowLog.Line("·  Pairing: REAPER is back — this REAPER follows the main's clock and is armed again");
        ReaperController.Send([ReaperAction.TimecodeSync(true)], ReportError);
        RearmWhileQuiet(1000);
    }
}
