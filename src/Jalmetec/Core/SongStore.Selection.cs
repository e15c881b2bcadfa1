using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using Licensing;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core;

// The song store: the rows, the mode, the play state, the selection and the
// scheduling.
public sealed partial class SongStore : Observable
{
    // The group is what's ctrl-picked — with nothing ctrl-picked, the current
    // song alone (or nothing when there is none).
    public List<Song> EditSelection => _selectedIds.Count == 0
        ? (CurrentSong is { } cur ? [cur] : [])
        : [.. Songs.Where(s => _selectedIds.Contains(s.Id))];

    // The MIDI session: setting it wires its callbacks, starts it, and starts
    // the following timer and the plugin watch.
    public LiveSync? Midi
    {
        get => _midi;
        set
        {
            _midi = value;
            if (value is null) return;
            value.OnTransportStopped = HandleExternalStop;
            value.OnTransportStarted = HandleExternalStart;
            value.OnHeardAgain = () => { if (CommError) CommError = false; };
            value.OnCuePointsChanged = LocatorsChanged;
            value.OnSignature = HeardSignature;
            // The callbacks are wired before Start so that no early event goes unhandled.
            value.Start();
            StartFollowing();
            StartPluginWatch();
        }
    }

    void ClearSelection()
    {
        _selectionAnchor = null;
        // The anchor is cleared even when the group is already empty, and a change is raised only
        // when ids were removed.
        if (_selectedIds.Count == 0) return;
        _selectedIds.Clear();
        Raise(nameof(SelectedIds));
    }

    // A plain left click: just this row is the group; it becomes the range start.
    public void SelectOnly(Song song)
    {
        Select(song);
        // The anchor is set after Select because a change of current row clears both the group and
        // the anchor.
        _selectionAnchor = song.Id;
    }

    // Ctrl-click: add/remove this row from the group. Show mode has no group —
    // it behaves like SelectOnly. With nothing ctrl-picked, the playing/selected
    // row comes along first, so the click names a whole group.
    public void ToggleSelection(Song song)
    {
        if (CurrentMode != Mode.Check) { SelectOnly(song); return; }
        // With nothing ctrl-picked, a ctrl-click on the current row adds it here and then removes
        // it just below, which leaves the group empty. EditSelection then falls back to the
        // current row on its own.
        if (_selectedIds.Count == 0 && CurrentSong is { } cur) _selectedIds.Add(cur.Id);
        // The anchor moves only when a row is added, not when one is removed.
        if (!_selectedIds.Remove(song.Id))
        {
            _selectedIds.Add(song.Id);
            _selectionAnchor = song.Id;
        }
        Raise(nameof(SelectedIds));
    }

    // Shift-click: every row between the anchor (or the current row) and here,
    // replacing the ctrl-picked group. The anchor stays put for further extends.
    public void ExtendSelection(Song song)
    {
        if (CurrentMode != Mode.Check) { SelectOnly(song); return; }
        // The anchor falls back to the current row. If either row isn't in the list, the click
        // acts like a plain click.
        if ((_selectionAnchor ?? CurrentSong?.Id) is not { } anchor
            || IndexOf(anchor) is not { } a || IndexOf(song.Id) is not { } b)
        { SelectOnly(song); return; }
        // The anchor is stored here, even when it came from the current row, so the next
        // shift-click extends from the same place.
        _selectionAnchor = anchor;
        _selectedIds.Clear();
        // The range is inclusive in either direction: anchor 5 and a click on 2 picks rows 2 to 5.
        for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++)
            _selectedIds.Add(Songs[i].Id);
        Raise(nameof(SelectedIds));
    }

    // Select All: every song. Show mode has no group, so it's a quiet refusal there.
    public void SelectAll()
    {
        // An empty list leaves the group as it was.
        if (CurrentMode != Mode.Check || Songs.Count == 0) return;
        _selectedIds.Clear();
        foreach (var s in Songs) _selectedIds.Add(s.Id);
        Raise(nameof(SelectedIds));
    }

    // A whole-song change acts on every row in the selection when the clicked
    // row is part of it — otherwise on that row alone.
    List<Song> EditTargets(Song song) =>
        CurrentMode == Mode.Check && _selectedIds.Contains(song.Id) ? EditSelection : [song];

    // Delete: the clicked row, or the whole selection it belongs to, in one step.
    public void DeleteFrom(Song song)
    {
        var ids = EditTargets(song).Select(t => t.Id).ToHashSet();
        var from = new List<int>();
        // Indices are collected in list order, ascending.
        for (var i = 0; i < _songs.Count; i++)
            if (ids.Contains(_songs[i].Id)) from.Add(i);
        Delete(from);
    }

    // The flag rule: a selection with the flag somewhere clears it; one without sets it.
    static bool Levelled(IEnumerable<Song> rows, Func<Song, bool> flag) =>
        !rows.Any(flag);

    /// <summary>
    /// The row is passed by ref and written back into the list afterwards, so the setter's change
    /// lands in the list entry.
    /// </summary>
    delegate void FlagSetter(ref Song song, bool level);

    void SetFlag(Song song, Func<Song, bool> eligible, Func<Song, bool> get, FlagSetter set)
    {
        // Rows that fail the eligibility test neither count toward the rule nor change.
        var targets = EditTargets(song).Where(eligible).ToList();
        if (targets.Count == 0) return;
        // Undo is recorded only after the empty check, so a click that changes nothing leaves no
        // undo step.
        RecordUndo(false);
        // The rule runs over eligible rows only. For three rows with one flagged, all three are
        // cleared; with none flagged, all three are set.
        var on = Levelled(targets, get);
        var ids = targets.Select(t => t.Id).ToHashSet();
        var updated = new List<Song>(_songs);
        for (var i = 0; i < updated.Count; i++)
            if (ids.Contains(updated[i].Id)) { var s = updated[i]; set(ref s, on); updated[i] = s; }
        SetSongs(updated, true);
    }

    public void ToggleEnabled(Song song) => SetFlag(song, _ => true,
        s => s.Enabled, delegate(ref Song s, bool level) { s.Enabled = level; });
    public void ToggleAutoplay(Song song) => SetFlag(song, CanAutoplay,
        s => s.Autoplay, delegate(ref Song s, bool level) { s.Autoplay = level; });
    public void ToggleStopAtEnd(Song song) => SetFlag(song, CanStopAtEnd,
        s => s.StopAtEnd, delegate(ref Song s, bool level) { s.StopAtEnd = level; });

    // Autoplay is offered on a row that plays: not a note row, nor one marked
    // as having no playback.
    public bool CanAutoplay(Song song) => !song.IsNoteRow && !song.NoPlayback;

    // The setlist's locators in order of position: Live's cue points when it
    // reports any, else the document's markers.
    public IReadOnlyList<SetlistLocator> SetlistLocators
    {
        get
        {
            var live = Midi;
            // When Live reports any cue points, the document's markers are ignored completely.
            if (live is not null && live.CuePoints.Count > 0)
                return new ColorChoiceList<SetlistLocator>(live.CuePoints
                    .Select(c => new SetlistLocator(c.Number, c.Name, c.Beats))
                    .OrderBy(l => l.Beats)
                    .ToList());
            return new ColorChoiceList<SetlistLocator>(MarkerBeats
                .Select(p => new SetlistLocator(p.Key,
                    MarkerNames.TryGetValue(p.Key, out var n) ? n : "", p.Value))
                .OrderBy(l => l.Beats)
                .ToList());
        }
    }

    // The nearest start of another (non-note) song after this song's start;
    // infinity when there is none or the song's start is not among the locators.
    public double SetlistNextStart(Song song, IReadOnlyList<SetlistLocator> locators)
    {
        var beats = BeatsByNumber(locators);
        if (!beats.TryGetValue(song.Marker, out var here)) return double.PositiveInfinity;
        // A song whose marker isn't among the locators maps to null, and the lifted comparison
        // `null > here` is false, so that song drops out. An empty result gives a null Min, which
        // becomes infinity. With starts at 0, 16 and 32, the song at 16 gets 32.
        return _songs
            .Where(s => !s.IsNoteRow && s.Id != song.Id)
            .Select(s => beats.TryGetValue(s.Marker, out var b) ? b : (double?)null)
            .Where(b => b > here)
            .Min() ?? double.PositiveInfinity;
    }

    // The locators the song's start may be set to: its own start, or one that is
    // neither another song's start nor inside another song's span, and is not
    // named as a song section or a song end.
    public IReadOnlyList<SetlistLocator> SetlistFreeStarts(Song song, IReadOnlyList<SetlistLocator> locators)
    {
        var beats = BeatsByNumber(locators);
        var taken = new List<double>();
        var spans = new List<(double Start, double End)>();
        foreach (var s in _songs)
        {
            if (s.IsNoteRow || s.Id == song.Id || !beats.TryGetValue(s.Marker, out var start)) continue;
            taken.Add(start);
            if (s.LengthEndMarker is { } end && beats.TryGetValue(end, out var endBeats))
                spans.Add((start, endBeats));
        }
        return new ColorChoiceList<SetlistLocator>(locators
            .Where(l => l.Number == song.Marker
                || !taken.Contains(l.Beats)
                    && !spans.Any(sp => l.Beats > sp.Start && l.Beats < sp.End)
                    && !SongSectionName.Matches(l.Name)
                    && !SongEndName.Matches(l.Name))
            .ToList());
    }

    // The locators free as the song's end: none that another song already ends at.
    public IReadOnlyList<SetlistLocator> SetlistFreeEnds(Song song, IEnumerable<SetlistLocator> options)
    {
        var usedEnds = _songs.Where(s => !s.IsNoteRow && s.Id != song.Id).Select(s => s.LengthEndMarker).ToHashSet();
        return new ColorChoiceList<SetlistLocator>(options.Where(l => !usedEnds.Contains(l.Number)).ToList());
    }

    // Moves the song's start to a locator. An end lock at or before the new start
    // is dropped, and an automatic name follows the new locator.
    public void SetSetlistStart(Song song, SetlistLocator locator)
    {
        if (ListenerLocked) return;
        var locators = SetlistLocators;
        var updated = song;
        var oldName = locators.Where(l => l.Number == song.Marker).Select(l => l.Name).FirstOrDefault()
            ?? (MarkerNames.TryGetValue(song.Marker, out var n) ? n : null);
        // This test runs before Marker changes, because it compares the name against the old
        // locator's name.
        var automatic = SongBuilder.IsAutomaticName(song.Name, oldName, $"Song {song.Marker}");
        updated.Marker = locator.Number;
        // The end is dropped only when its locator is found at or before the new start. For
        // example, moving the start to 64 with the end at 64 drops the end, and an end that isn't
        // found is kept.
        if (updated.LengthMarker is { } end
            && locators.Where(l => l.Number == end).Select(l => (double?)l.Beats).FirstOrDefault() is { } endBeats
            && endBeats <= locator.Beats)
            updated.LengthMarker = null;
        if (automatic) updated.Name = SongBuilder.AutomaticName(locator.Name, $"Song {locator.Number}");
        Update(updated);
    }

    // Sets the song's end: a locator, none, or no playback at all. A song that
    // gains an end stops there.
    public void SetSetlistEnd(Song song, SetlistEndKind kind, int locator = 0)
    {
        if (ListenerLocked) return;
        var updated = song;
        switch (kind)
        {
            case SetlistEndKind.Locator:
                updated.LengthMarker = locator;
                updated.NoPlayback = false;
                break;
            case SetlistEndKind.None:
                updated.LengthMarker = null;
                updated.NoPlayback = false;
                break;
            default:
                updated.NoPlayback = true;
                updated.Autoplay = false;
                updated.StopAtEnd = false;
                break;
        }
        // StopAtEnd is forced on only when the song goes from having no end to having one.
        // Changing one end to another leaves StopAtEnd as it was.
        if (song.LengthEndMarker is null && updated.LengthEndMarker is not null)
            updated.StopAtEnd = true;
        Update(updated);
    }

    static Dictionary<int, double> BeatsByNumber(IReadOnlyList<SetlistLocator> locators)
    {
        var beats = new Dictionary<int, double>();
        // When two locators share a number, the first one wins.
        foreach (var l in locators) beats.TryAdd(l.Number, l.Beats);
        return beats;
    }

    // The mode by hand: refused while this DAW only listens to a paired one.
    public void SetModeByHand(Mode mode)
    {
        // Choosing the same mode returns before the pairing check, so it logs nothing.
        if (mode == CurrentMode) return;
        if (Pairing.Shared.IsListening)
        {
            ShowLog.Line("·  Pairing: mode refused — listening (SWITCH to drive this DAW)");
            return;
        }
        CurrentMode = mode;
    }

    /// <summary>The highest locator number a song's start or end may name.</summary>
    public const int LocatorMaximum = 999;

    /// <summary>Tells the views to redraw what follows the mode, without changing it.</summary>
    public void RaiseModeChanged() => Raise(nameof(CurrentMode));

    public Mode CurrentMode
    {
        get => _mode;
        set
        {
            // Set returns false when the value is unchanged, so the pair message, saved default
            // and timer run only on a real change.
            if (!Set(ref _mode, value)) return;
            Pairing.Shared.Send(new PairAction(PairActionKind.Mode, value == Mode.Show ? 1 : 0));
            Defaults.Set(ModeKey, value == Mode.Show ? "show" : "check");
            ShowTimer.SetActive(value == Mode.Show, IsPlaying);
            TakeUpPendingLocatorMeasures();
            Raise(nameof(VisibleSongs));
        }
    }

    public int? CurrentIndex
    {
        get => _currentIndex;
        private set
        {
            if (!Set(ref _currentIndex, value)) return;
            Raise(nameof(CurrentSong));
            // A new current row always drops the ctrl-picked group and the anchor.
            ClearSelection();
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            if (!Set(ref _isPlaying, value)) return;
            if (value) StartPlaybackTicker();
            else
            {
                _releasedLoop = null; // stopped isn't a queued release
                ApplyHeldSyncedShow();
                StopPlaybackTicker();
                _pendingLaunch = null; // a stale launch never fires after a stop
                QueuedSection = null;
                CountingIn = null;
                SetSectionLaunch(null);
                TakeQueuedOnStop();
                TakeUpPendingLocatorMeasures();
            }
            ShowTimer.Playing(value, CurrentIndex == FirstPlayableIndex());
        }
    }

    public int? PlaybackElapsedSeconds
    {
        get => _playbackElapsedSeconds;
        private set => Set(ref _playbackElapsedSeconds, value);
    }

    public int? PlaybackReachedSeconds
    {
        get => _playbackReachedSeconds;
        private set => Set(ref _playbackReachedSeconds, value);
    }

    // Record Arm: the toolbar toggle, logged when it changes.
    public bool RecordArmed
    {
        get => _recordArmed;
        set { if (Set(ref _recordArmed, value)) ShowLog.Line($"·  Record Mode {(value ? "on" : "off")}"); }
    }

    // The metronome readout: the plugin's state when known, else what MIDI heard.
    public bool? MetronomeOn => PluginMetronome ?? Midi?.MetronomeOn;

    // The click button: through the Metronome plugin when it is found, else
    // a metronome action sent to Live.
    public void ToggleMetronome()
    {
        if (ListenerLocked) return;
        if (!Licensing.LicenseManager.Instance.TryBeginOperation()) return;
        if (MetronomePlugin.Shared.FoundOn is { } pluginOn)
        {
            MetronomePlugin.Shared.SetOn(!pluginOn);
            // The new state is stored right away, so the readout changes without waiting for the
            // plugin.
            PluginMetronome = !pluginOn;
            ShowLog.Line($"·  Metronome {(pluginOn ? "off" : "on")} — the Metronome plugin");
            return;
        }
        // An unknown state counts as off, so the first press turns the metronome on.
        var on = !(MetronomeOn ?? false);
        ShowLog.Line($"·  Metronome {(on ? "on" : "off")} — pressed");
        LiveController.Send(new SingleItemList<LiveAction>(LiveAction.Metronome(on)), ReportError, null);
    }

    // Brings the metronome in line with the main's, when it differs.
    void FollowMetronome(bool on)
    {
        if (MetronomePlugin.Shared.FoundOn is { } pluginOn)
        {
            if (pluginOn == on) return;
            MetronomePlugin.Shared.SetOn(on);
            PluginMetronome = on;
            ShowLog.Line($"·  Metronome {(on ? "on" : "off")} — the Metronome plugin, following the main");
            return;
        }
        // When the state is unknown, nothing is sent, since there is no way to tell whether it
        // differs.
        if (MetronomeOn is not { } current || current == on) return;
        ShowLog.Line($"·  Metronome {(on ? "on" : "off")} — following the main");
        LiveController.Send(new SingleItemList<LiveAction>(LiveAction.Metronome(on)), ReportError, null);
    }

    public string? LastError
    {
        get => _lastError;
        set
        {
            if (_retired && value is not null) return; // retired window still in the legacy build
            // Only a new, non-null message is logged; clearing the error is not.
            if (value is not null && value != _lastError) ShowLog.Line($"!  {value}");
            Set(ref _lastError, value);
        }
    }

    // Latched while Live can't be reached; cleared when it is heard again or a send succeeds.
    public bool CommError
    {
        get => _commError;
        private set => Set(ref _commError, value);
    }

    bool PlayPressedRecently => (DateTime.UtcNow - _lastPlayPressAt).TotalSeconds < 3;

    public void ReportError(string message)
    {
        if (_retired) return;
        CommError = true;
        // Each kind of problem is told once, unless a play press was just made.
        var notRunning = message.Contains("running", StringComparison.Ordinal);
        var seen = notRunning ? _didWarnLiveNotRunning : _didWarnNotLinked;
        // The warned flag is set even when this message isn't shown, so the next one of the same
        // kind stays quiet too.
        if (notRunning) _didWarnLiveNotRunning = true;
        else _didWarnNotLinked = true;

        // `??=` keeps an earlier error; a new message shows only once LastError has been cleared.
        if (!seen || PlayPressedRecently) LastError ??= message;
        // Live isn't running after a play press: the song isn't playing either.
        if (notRunning && IsPlaying && PlayPressedRecently)
        {
            ShowLog.Line($"·  Not playing {ShowLog.Name(CurrentIndex)} — Live isn't running");
            IsPlaying = false;
        }
    }

    private static SendTicket BeginSend(IReadOnlyList<LiveAction> keys) => new()
    {
        HadWork = keys.Count > 0,
    };

    private System.Action<string> ErrorReporter(SendTicket ticket) => message =>
    {
        ticket.Failed = true;
        ReportError(message);
    };

    private void FinishSend(SendTicket ticket)
    {
        // A send with no actions proves nothing about the link, so only a send that had work and
        // didn't fail clears the latch.
        if (ticket.HadWork && !ticket.Failed && CommError)
            CommError = false;
    }

    // A row click: queued while playing, held while a planned start lands,
    // otherwise a jump to the song (a note row is only lit in Show mode).
    public void Select(Song song)
    {
        if (PlannedStart is not null) return;
        if (IsPlaying)
        {
            // While playing without queuing, the click is dropped.
            if (QueuingActive) QueueSong(song);
            return;
        }

        if (IndexOf(song.Id) is not { } i) return;
        // If the pair send refuses the selection, the local jump doesn't happen either.
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.Select, i))) return;
        // In Check mode, a click on a note row does nothing.
        if (song.IsNoteRow)
        { if (CurrentMode == Mode.Show) CurrentIndex = i; }
        else { SuppressMirroring(0.4); SyncMarkerIfLive(); Go(i, true); }
    }
}
