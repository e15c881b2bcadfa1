using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace VelteVo.Jalmetec.Core;

public sealed partial class SongStore : Observable
{
    /// <summary>Check prepares and rehearses the Show; Show performs it.</summary>
    public enum Mode { Check, Show }

    /// <summary>What the user chose to do with an unsaved Show.</summary>
    public enum DiscardAnswer { Save, Discard, Cancel }

    /// <summary>How an import turns Live's locators into songs: by the naming rules of SongBuilder.</summary>
    public enum ImportMode { ByRules }

    /// <summary>How a song's end is set in the setlist: at a locator, none, or no backing track
    /// at all (the default branch of SetSetlistEnd).</summary>
    public enum SetlistEndKind { Locator, None, NoBackingTrack }

    /// <param name="Number">The locator's number.</param>
    /// <param name="Name">The locator's name, empty when it has none.</param>
    /// <param name="Beats">Where the locator sits, in beats.</param>
    /// <param name="End">Where a span ends, in beats; null for a point.</param>
    public readonly record struct SetlistLocator(int Number, string Name, double Beats, double? End = null);

    /// <summary>One send's outcome. A class, so the error callback and the finisher share the flags.</summary>
    private sealed class SendTicket
    {
        public bool HadWork;
        public bool Failed;
    }

    /// <summary>A launch sent to Live and not yet seen to land: the target row and its locator.</summary>
    private struct PendingLaunch
    {
        public int Index;
        public int Marker;
    }

    /// <summary>
    /// The song end handing over to the next autoplaying song, in beats. A mutable struct: setting
    /// Sent on a copy changes the stored handover only once the copy is written back.
    /// </summary>
    private struct Handover
    {
        public Guid SongId;
        public int TargetIndex;
        public int TargetMarker;
        public double EndBeats;
        public double BarBeats;
        public bool Sent;
        /// <summary>The next song starts where this one ends, so playback simply runs on.</summary>
        public bool RunsOn;
    }

    /// <summary>A song queued behind a loop: it launches once the loop's full pass ends.</summary>
    private struct QueuedLoopLaunch
    {
        /// <summary>The beat the loop's pass runs to.</summary>
        public double EndBeats;
        /// <summary>Length of a bar, in beats.</summary>
        public double BarBeats;
        /// <summary>The launch has gone to Live.</summary>
        public bool Sent;
    }

    /// <summary>The first song we may play: skips note rows and disabled rows.</summary>
    private int? FirstPlayableIndex()
    {
        for (int i = 0; i < Songs.Count; i++)
            if (Songs[i].Enabled && !Songs[i].IsNoteRow) return i;
        return null;
    }

    /// <summary>
    /// A null index is never the last playable.
    /// </summary>
    private bool IsLastPlayable(int? index)
        => index is int i && NextPlayableIndex(i) is null;

    /// <summary>Next navigation target after <paramref name="index"/>.</summary>
    private int? NextNavIndex(int index)
    {
        if (CurrentMode == Mode.Show)
            return NextPlayableIndex(index);
        // Record mode: any non-note next row is a target, including disabled.
        for (int i = index + 1; i < Songs.Count; i++)
            if (!Songs[i].IsNoteRow) return i;
        return null;
    }

    /// <summary>Previous navigation target before <paramref name="index"/>.</summary>
    private int? PrevNavIndex(int index)
    {
        if (CurrentMode == Mode.Show)
            return PrevPlayableIndex(index);
        for (int i = index - 1; i >= 0; i--)
            if (!Songs[i].IsNoteRow) return i;
        return null;
    }

    /// <summary>First nav target for an empty selection.</summary>
    private int? FirstNavIndex()
    {
        if (CurrentMode == Mode.Show)
            return FirstPlayableIndex();
        for (int i = 0; i < Songs.Count; i++)
            if (!Songs[i].IsNoteRow) return i;
        return null;
    }

    private int? LastNavIndex()
    {
        // In Show mode disabled rows are skipped. In Record mode any non-note row counts.
        for (int i = Songs.Count - 1; i >= 0; i--)
            if (!Songs[i].IsNoteRow && (CurrentMode != Mode.Show || Songs[i].Enabled))
                return i;
        return null;
    }

    /// <summary>Move the selection to the first song. Stopped only.</summary>
    public void MoveToFirstSong()
    {
        // Ignored while playing and when no row qualifies.
        if (IsPlaying || FirstNavIndex() is not int first) return;
        MoveSelection(first);
    }

    /// <summary>Move the selection to the last song. Stopped only.</summary>
    public void MoveToLastSong()
    {
        if (IsPlaying || LastNavIndex() is not int last) return;
        MoveSelection(last);
    }

    /// <summary>Next song. Stopped: move the selection; playing: queue a step forward.
    /// Ignored while a planned start is pending.</summary>
    public void Next()
    {
        // A pending planned start blocks navigation before the playing check, so nothing is queued
        // either.
        if (PlannedStart.HasValue) return;
        if (IsPlaying)
        {
            // While the pairing is listening, steps are not queued during playback.
            if (Pairing.Shared.IsListening) return;
            QueueStep(+1);
            SendQueueState();
            return;
        }
        int? next = CurrentIndex is int i ? NextNavIndex(i) : FirstNavIndex();
        if (next is int idx) MoveSelection(idx);
    }

    /// <summary>Previous song. Stopped: move the selection; playing: queue a step back.
    /// Ignored while a planned start is pending.</summary>
    public void Previous()
    {
        if (PlannedStart.HasValue) return;
        if (IsPlaying)
        {
            if (Pairing.Shared.IsListening) return;
            QueueStep(-1);
            SendQueueState();
            return;
        }
        // With no selection, Previous also goes to the first target, not the last.
        int? prev = CurrentIndex is int i ? PrevNavIndex(i) : FirstNavIndex();
        if (prev is int idx) MoveSelection(idx);
    }

    /// <summary>Select the song once the pairing accepts it, then go there — or, while
    /// navigations are still pending, remember it as the target.</summary>
    private void MoveSelection(int index)
    {
        // The selection changes only after the pairing accepts the Select action. A refused send
        // leaves CurrentIndex and the cue as they were.
        if (PlannedStart.HasValue) return;
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.Select, index))) return;
        if (index < 0 || index >= Songs.Count) return;
        CurrentIndex = index;
        // While navigations are pending, nothing is sent. Only the latest index is kept as the
        // target, so repeated moves collapse into one.
        if (_pendingNavigations == 0)
        {
            SyncMarkerIfLive();
            Go(index);
        }
        else
            _pendingNavTarget = index;
    }

    /// <summary>A queued move that became immediate: stop where we are.</summary>
    private void StopForQueue()
    {
        StopInPlace();
    }

    /// <summary>Whether a gated pairing holds the playhead at the armed end: from just
    /// before it up to half a bar past it.</summary>
    private bool ListenerHoldsAtArmedEnd()
    {
        if (!PairingGate.IsGating || !_stopAtEndArmed) return false;
        if (_armedEndBeats is not double end || Midi is not LiveSync sync || sync.PositionBeats is not double p)
            return false;
        // Example with 4 beats per bar and an armed end at beat 64: holds from 64 - LoopEnter up
        // to, but not including, beat 66.
        return p >= end - LoopEnter && p < end + sync.BeatsPerBar / 2d;
    }

    /// <summary>While a gated pairing is stopped, check every 600 ms whether the playhead
    /// has left the current song's locator and cue it again there. Stops as soon as the
    /// playhead sits on it, or after three ticks.</summary>
    private void RecueOnceAtRest()
    {
        var tries = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        timer.Tick += (_, _) =>
        {
            // The timer fires at most three times (600, 1200 and 1800 ms) and then stops.
            var last = ++tries >= 3;
            if (PairingGate.IsGating && Midi is LiveSync sync && !sync.TransportRunning
                && sync.PositionBeats is double at
                && CurrentSong is Song song && LocatorBeats(song.Marker) is double beats
                && Math.Abs(at - beats) > 0.05)
            {
                ShowLog.Line(FormattableString.Invariant($"·  Pairing: Live moved back to beat {at:F2} — cued again at {beats:F2}"));
                SendLoop(new[] { LiveAction.GoToMarker(song.Marker) });
            }
            else last = true;
            if (last) timer.Stop();
        };
        timer.Start();
    }

    /// <summary>Stop without moving the cue.</summary>
    private void StopInPlace()
    {
        var actions = ReleaseKeys();
        // No Stop is sent when _dawStoppedItself is set. Held keys are still released.
        if (IsPlaying && !_dawStoppedItself) actions.Add(LiveAction.Stop());
        SendDriving(actions);
        IsPlaying = false;
        // Unlike StopAndRecue, the cue stays where playback stopped, so the playhead counts as
        // past it.
        _playheadPast = true;
    }

    /// <summary>Stop and cue the current song again: its cued section, else its start.</summary>
    private void StopAndRecue()
    {
        // Without a current song, this only stops the transport. No keys are released and no
        // marker is cued.
        if (CurrentSong is not Song song) { if (IsPlaying) { SendDriving(new[] { LiveAction.Stop() }); IsPlaying = false; } return; }
        var actions = ReleaseKeys();
        if (IsPlaying) actions.Add(LiveAction.Stop());
        // A cued section takes precedence over the song's start marker.
        int target = CuedMarker(song) ?? song.Marker;
        actions.AddRange(NavigationKeys(target));
        SendDriving(actions);
        IsPlaying = false;
        _currentMarker = target;
        _playheadPast = false;
    }

    // The message is kept even when it isn't a failure.
    public void DumpLinkState()
        => LiveController.DumpLinkState(message => LastError = message);

    /// <summary>Start the sync and wait up to four seconds: true once traffic arrives and
    /// the script reports its version, otherwise whether traffic was seen at all.</summary>
    public async Task<bool> VerifyLinkAsync()
    {
        if (Midi is not LiveSync sync) return false;
        sync.Start();
        var deadline = DateTime.UtcNow.AddSeconds(4);
        var answering = false;
        while (DateTime.UtcNow < deadline)
        {
            // Holds the result of the latest poll only. Traffic seen earlier but not in the last
            // poll gives false.
            answering = sync.ReceivedRecently(2);
            if (answering && LiveLink.Shared.ScriptVersion is not null) return true;
            // Polls every 100 ms, about 40 times in the four seconds. ConfigureAwait(true) resumes
            // each poll on the captured context, which is the UI dispatcher when called from the
            // UI.
            await Task.Delay(100).ConfigureAwait(true);
        }
        return answering;
    }

    /// <summary>Move the cue to <paramref name="index"/>: stop if playing, release held
    /// keys and jump to the song's marker. Nothing is sent when <paramref name="sending"/>
    /// is false.</summary>
    private void Go(int index, bool sending = true)
    {
        if (index < 0 || index >= Songs.Count) return;
        // With a live position, the current marker comes from the playhead. Without one, only the
        // first row clears it, and other rows keep the stored marker.
        if (HasLivePosition) SyncMarkerFromPosition();
        else if (index == 0) _currentMarker = null; // cold first cue
        var target = Songs[index];
        var targetMarker = target.Marker;
        bool wasPlaying = IsPlaying;
        // A cued section belongs to its song: drop it when going anywhere else.
        if (_cuedSection?.Song != target.Id) { CuedSection = null; _pendingSectionLocate = null; }

        var actions = ReleaseKeys();
        if (wasPlaying)
            actions.Add(LiveAction.Stop());
        actions.AddRange(NavigationKeys(targetMarker));
        if (sending) SendDriving(actions);
        CurrentIndex = index;
        _currentMarker = targetMarker;
        _playheadPast = false;
        IsPlaying = false;
        // Both positions are null when there is no Midi.
        _lastSyncedPosition = Midi?.PositionClocks;
        _lastFollowedClocks = Midi?.PositionClocks; // so the first tick doesn't re-fire a queue
    }

    private static List<LiveAction> NavigationKeys(int targetMarker)
        => new() { LiveAction.GoToMarker(targetMarker) };

    /// <summary>Move the cue to <paramref name="index"/> from scratch: the current marker
    /// is cleared first, then the move is always sent.</summary>
    private void ColdGo(int index)
    {
        if (index < 0 || index >= Songs.Count) return;
        // Unlike Go, this skips syncing from the live position, keeps any cued section and sends
        // even when a send would otherwise be suppressed.
        _currentMarker = null;
        _playheadPast = false;
        var actions = ReleaseKeys();
        if (IsPlaying) actions.Add(LiveAction.Stop());
        actions.AddRange(NavigationKeys(Songs[index].Marker));
        SendDriving(actions);
        CurrentIndex = index;
        _currentMarker = Songs[index].Marker;
        _playheadPast = false;
        IsPlaying = false;
        _lastSyncedPosition = Midi?.PositionClocks;
        _lastFollowedClocks = Midi?.PositionClocks; // so the first tick doesn't re-fire a queue
    }

    private static readonly TimeSpan RecoveryInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan EditorUndoGrouping = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan PlaybackTickInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// One thirtieth of a second gives about 33.3 ms, or 30 ticks per second.
    /// </summary>
    private static readonly TimeSpan ProgressTickInterval = TimeSpan.FromSeconds(0.03333333333333333);
    private static readonly TimeSpan LocatorMeasureDelay = TimeSpan.FromSeconds(1.5);

    /// <summary>After a short wait, scan all locators unless the transport is running.</summary>
    private async Task ScanLocatorsWhenIdle()
    {
        await Task.Delay(1500);
        // The transport is checked after the wait, so a start during the wait skips the scan. With
        // no Midi, the scan runs.
        if (Midi?.TransportRunning ?? false) return;
        ScanAllLocators();
    }

    public readonly record struct LoopRun(Guid SongId, int Index, double StartBeats, double EndBeats, bool Engaged);

    private sealed record ScanMemory(
        Dictionary<int, int> Positions,
        Dictionary<int, double> Beats,
        Dictionary<int, string> Names);

    private sealed class ScanResult
    {
        public List<string> Orphaned { get; set; } = new();
    }

    private sealed class PendingScanImport
    {
        public int LocatorCount { get; set; }
        public int Unreadable { get; set; }
        public int Markers { get; set; }
        public List<(int, Song)> Additions { get; set; } = new();
        public ScanResult Result { get; set; } = new();
    }

    public readonly partial record struct SectionMark(Guid Song, int Marker);
}
