using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Win32;
using VelteVo.Reaper;
using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Core;

public sealed partial class SongStore : Observable {
    /// <summary>
    /// Runs on each position update. A hand-off already under way is followed here, and a new one
    /// is only started from a fresh MIDI reading of the run's own Song, while playing and not
    /// scanning.
    /// </summary>
    void UpdateHandover() {
        TakeEndForQueue();
        if (_handover is not { } run || !IsPlaying || Scanning) return;
        if (CurrentSong?.Id != run.SongId) return;
        if (Midi is not { } midi || !midi.ReceivedRecently(2)) return;
        if (midi.PositionSeconds is not { } position) return;
        // A reading taken before the jump can still be in flight — none of them is the new position
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil) return;
        // The target's first bar, for example TargetStart 120 and BarSeconds 2 give 120 <=
        // position < 122.
        var startReached = position >= run.TargetStart
                           && position < run.TargetStart + run.BarSeconds;
        if (!run.Sent) {
            if (_queuedSection?.Song == run.SongId || _sectionLaunch is not null)
                return;  // The section's launch waits at its first bar line
            if (run.ViaRegion) {
                // Unlike the seek below, the region jump goes out at the first reading before the
                // end, not only in the last half bar.
                if (!midi.TransportRunning || position >= run.EndSeconds) return;
                // Sent is stored before sending, so the next reading does not send the jump again.
                _handover = run with { Sent = true };
                SendLoop([ReaperAction.GoToRegion(run.TargetMarker)]);
                return;
            }
            // The seek window is the last half bar: EndSeconds 200 and BarSeconds 2 give 199 <=
            // position < 200.
            if (position < run.EndSeconds - run.BarSeconds / 2
                || position >= run.EndSeconds) return;
            if (QueuedSongId is { } handoverQueued && IndexOf(handoverQueued) is { } atHandover) {
                // The queued Song is already the target, so only the queue is cleared and the run
                // goes on unchanged.
                if (atHandover == run.TargetIndex) {
                    QueuedSongId = null;
                    ShowLog.Line($"·  Handover goes to the queued {ShowLog.Name(atHandover)}");
                }
                else {
                    var queued = Songs[atHandover];
                    // A note row or a 'NO PLAYBACK' marker has no start they could be given here
                    if (queued.IsNoteRow || queued.NoPlayback || SongStartSeconds(queued) is not { } queuedStart) {
                        DeclineHandover(run, atHandover);
                        return;
                    }
                    // Region to region needs no bar-line end: the run is retargeted and jumped at
                    // once, already marked Sent.
                    if (CurrentSong?.Kind == SongKind.Region && queued.Kind == SongKind.Region) {
                        run = new Handover {
                            SongId = run.SongId, TargetIndex = atHandover, TargetMarker = queued.Marker, TargetStart = queuedStart,
                            EndSeconds = run.EndSeconds, BarSeconds = run.BarSeconds, ViaRegion = true, Sent = true
                        };
                        _handover = run;
                        QueuedSongId = null;
                        ShowLog.Line($"·  Handover goes to the queued {ShowLog.Name(atHandover)}");
                        SendLoop([ReaperAction.GoToRegion(queued.Marker)]);
                        return;
                    }
                    // A seek only lands cleanly when the current Song ends on a bar line.
                    // Otherwise REAPER is left to stop at the end.
                    if (!EndsOnBarLine(CurrentSong)) {
                        DeclineHandover(run, atHandover);
                        return;
                    }
                    run = new Handover {
                        SongId = run.SongId, TargetIndex = atHandover, TargetMarker = queued.Marker, TargetStart = queuedStart,
                        EndSeconds = run.EndSeconds, BarSeconds = run.BarSeconds, ViaRegion = false
                    };
                    QueuedSongId = null;
                    ShowLog.Line($"·  Handover goes to the queued {ShowLog.Name(atHandover)}");
                }
            }
            run = run with { Sent = true };
            _handover = run;
            // A run-on target begins where this Song ends, so REAPER plays into it without a seek.
            // Sent still hands the run to the completion check below.
            if (run.RunsOn) return;
            _hasDrivenQuantization = true;
            SendLoop(new ReaperAction[] { ReaperAction.SmoothSeek(true), ReaperAction.Seek(run.TargetStart) });
            return;
        }
        // Once a region jump is out, a Song queued in the last half bar can still take its place,
        // but only if it is another region.
        if (run.ViaRegion && QueuedSongId is { } lateQueuedId && IndexOf(lateQueuedId) is { } atSlot
            && position >= run.EndSeconds - run.BarSeconds / 2 && position < run.EndSeconds) {
            if (atSlot == run.TargetIndex) {
                QueuedSongId = null;
                ShowLog.Line($"·  Handover goes to the queued {ShowLog.Name(atSlot)}");
                return;
            }
            var extra = Songs[atSlot];
            if (!extra.IsNoteRow && !extra.NoPlayback && extra.Kind == SongKind.Region
                && SongStartSeconds(extra) is { } extraStart) {
                run = new Handover {
                    SongId = run.SongId, TargetIndex = atSlot, TargetMarker = extra.Marker, TargetStart = extraStart,
                    EndSeconds = run.EndSeconds, BarSeconds = run.BarSeconds, ViaRegion = true, Sent = true
                };
                _handover = run;
                QueuedSongId = null;
                ShowLog.Line($"·  Handover goes to the queued {ShowLog.Name(atSlot)}");
                SendLoop([ReaperAction.GoToRegion(extra.Marker)]);
                return;
            }
            // The waiting note is logged once per run.
            if (!run.QueueWaits) {
                run = run with { QueueWaits = true };
                _handover = run;
                ShowLog.Line($"·  Handover to {ShowLog.Name(run.TargetIndex)} already on its way in REAPER — " +
                             $"the queued {ShowLog.Name(atSlot)} waits for the next Song end");
            }
            return;
        }
        // The jump to the next Song has been taken - the hand-off is done
        var atTarget = position >= run.EndSeconds || startReached
                       || (!run.ViaRegion && position < run.EndSeconds - run.BarSeconds);
        // For a seek, a position more than a bar before the end means the seek has landed. A
        // region jump counts as done only at the end or in the target's first bar.
        if (!atTarget) return;
        // Past the end, or already inside the next Song: one move takes the quantization off
        SendLoop(QuantizeOffKeys());
        // The slot must still hold the target's marker and must not already be current before the
        // timeline follows.
        if (startReached && run.TargetIndex >= 0 && run.TargetIndex < Songs.Count
            && Songs[run.TargetIndex].Marker == run.TargetMarker
            && CurrentIndex != run.TargetIndex) {
            // REAPER reached the next Song itself (a run-on) — the timeline follows along
            if (run.RunsOn) ShowLog.Line($"·  Handover: ran on into {ShowLog.Name(run.TargetIndex)}");
            CurrentIndex = run.TargetIndex;
            EnteredSongWhilePlaying(Songs[run.TargetIndex]);
        }
    }

    // ===== STOP AT SONG END =====

    // With STOP AT END armed and another Song queued, the last half bar before the end hands the
    // run over to the queued Song.
    void TakeEndForQueue() {
        // Only one hand-off runs at a time.
        if (_handover is not null) return;
        if (!_stopAtEndArmed || !IsPlaying || PairingGate.IsGating || Scanning) return;
        // One of our loops is still counting out its lead-in bars
        if (CurrentLoop is not null || _queueAfterLoop is not null) return;
        // A Song whose hand-off was declined is not offered again.
        if (CurrentSong is not { } current || current.Id == _handoverDeclined) return;
        Guid queuedId;
        int queued;
        if (QueuedSongId is { } qid && qid != current.Id && IndexOf(qid) is { } qi)
        { queuedId = qid; queued = qi; }
        else
            return;
        var midi = Midi;
        if (midi is null || !midi.ReceivedRecently(2)) return;
        if (midi.PositionSeconds is not { } position
            || _armedEndSeconds is not { } endSeconds) return;
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil) return;
        if (position < endSeconds - midi.SecondsPerBar / 2 || position >= endSeconds) return;
        var next = Songs[queued];
        if (next.IsNoteRow || next.NoPlayback) return;
        if (SongStartSeconds(next) is not { } nextStart) return;
        // REAPER's own hand-off needs the Songs' ends to line up; one in between gets the queue's start seek
        var beginsHere = Math.Abs(nextStart - endSeconds) <= PositionTolerance;
        var viaRegion = !beginsHere && current.Kind == SongKind.Region && next.Kind == SongKind.Region;
        // A seek from a Song that neither runs on nor jumps between regions needs a bar-line end.
        if (!beginsHere && !viaRegion && !EndsOnBarLine(current)) return;
        ShowLog.Line($"·  {ShowLog.Name(CurrentIndex)} hands over to the queued {ShowLog.Name(queued)} at its end");
        // The armed stop is withdrawn first, so REAPER does not halt at the end the run now
        // crosses.
        SendLoop(CancelArmedSongEndKeys());
        _queueHandoverFor = current.Id;
        _handover = new Handover {
            SongId = current.Id, TargetIndex = queued, TargetMarker = next.Marker, TargetStart = nextStart,
            EndSeconds = endSeconds, BarSeconds = midi.SecondsPerBar, ViaRegion = viaRegion, RunsOn = beginsHere
        };
    }

    /// <summary>
    /// A missing Song, or an unknown bar line (null), counts as off the bar line.
    /// </summary>
    bool EndsOnBarLine(Song? song) => song is { } s && EndOnBarLine(s) == true;

    // A run that can't be handed over from here (an off-bar Song end, or a queued Song that can't
    // be launched) ends plainly — REAPER stops the Song at its end.
    void DeclineHandover(Handover run, int queued) {
        _handover = null;
        // This keeps TakeEndForQueue from retrying the same Song.
        _handoverDeclined = run.SongId;
        // Without the Song's start no StopAtEnd can be built. The run is still dropped, but
        // nothing is armed.
        if (CurrentSong is not { } current
            || SongStartSeconds(current) is not { } currentStart) return;  // Can't see where the Song starts
        _stopAtEndArmed = true;
        _armedEndSeconds = run.EndSeconds;
        var next = Songs[queued];
        var queuedName = $"the queued {ShowLog.Name(queued)}";
        // If the queued Song could have launched, the only other cause of a decline is the off-bar
        // end.
        var why = !next.IsNoteRow && !next.NoPlayback && SongStartSeconds(next) is not null
            ? $"{ShowLog.Name(CurrentIndex)} ends off the bar line"
            : $"{queuedName} can't be launched";
        ShowLog.Line($"·  No handover to {queuedName}: {why} — REAPER stops {ShowLog.Name(CurrentIndex)} at its end");
        SendLoop([ReaperAction.StopAtEnd(currentStart, run.EndSeconds)]);
    }

    // A Song's end: playback stops, or in random order moves on to the next autoplay Song — the
    // pairing partner is told where playback landed
    void StopAtSongEnd() {
        // The queue and pairing state are read before the stop, which may change them.
        var distributed = Pairing.Shared.IsListening;
        var queuedIndex = QueuedSongId is { } queuedId ? IndexOf(queuedId) : null;
        var queuedCanPlay = queuedIndex is { } qi && !Songs[qi].IsNoteRow && !Songs[qi].NoPlayback;
        try { StopAtSongEndCore(); }
        finally {
            // This runs even when the stop throws, so the partner is always told. A listener only
            // logs. A running Song is reported first, then a playable queued one, and only a full
            // stop cancels the queue before stopping in place.
            if (distributed)
                ShowLog.Line("·  Pairing: this Song's end taken here (listener)");
            else if (IsPlaying && CurrentIndex is { } onAir)
                Pairing.Shared.Send(new PairAction(PairActionKind.RestartAt, onAir));
            else if (queuedCanPlay && queuedIndex is { } landing)
                Pairing.Shared.Send(new PairAction(PairActionKind.RestartAt, landing));
            else if (!IsPlaying) {
                if (queuedIndex is not null)
                    Pairing.Shared.Send(new PairAction(PairActionKind.CancelQueue, -1));
                Pairing.Shared.Send(new PairAction(PairActionKind.StopInPlace, -1));
            }
        }
    }

    void StopAtSongEndCore() {
        // A queued Song always means a plain stop, ahead of any random autoplay.
        if (QueuedSongId is { } queuedId && IndexOf(queuedId) is { } queued) {
            PairingGate.WithOwnStop(() => Pairing.Shared.Quietly(() => Stop(true)));
            return;
        }
        if (CurrentMode == Mode.Show
            && CurrentIndex is { } random
            && NextPlayableIndex(random) is { } randomNext && Songs[randomNext].Autoplay) {
            SuppressMirroring(0.5);
            SyncMarkerIfLive();
            Go(randomNext, true);
            StartPlayback();
            return;
        }
        PairingGate.WithOwnStop(() => Pairing.Shared.Quietly(() => Stop(true)));
    }

    // ===== LOOPS =====

    public LoopRun? CurrentLoop { get => _loopRun; private set => Set(ref _loopRun, value); }

    public bool IsLooping(Song song) => CurrentLoop?.Engaged == true && CurrentLoop?.SongId == song.Id;

    public bool IsLoopEngaged => CurrentLoop?.Engaged == true;

    public double? MarkerSeconds(int number) {
        if (Midi is { } midi)
            foreach (var marker in midi.Markers)
                if (marker.Number == number) return marker.Seconds;
        // Stored positions are in 30-frame units: 900 frames give 30 s.
        return MarkerPositions.TryGetValue(number, out var p) ? p / (double)FramesPerSecond : null;
    }

    public (double Start, double End)? RegionSpanSeconds(int number) {
        if (Midi is { } midi)
            foreach (var region in midi.Regions)
                if (region.Number == number && region.End is { } e) return (region.Seconds, e);
        // The same 30-frame units apply here. A live region without an end falls back to the
        // stored span.
        return RegionPositions.TryGetValue(number, out var s) ? (s.Start / (double)FramesPerSecond, s.End / (double)FramesPerSecond) : null;
    }

    // Where the Song starts: a region's beginning, a marker-only Song's own marker
    public double? SongStartSeconds(Song song) =>
        song.Kind == SongKind.Region ? RegionSpanSeconds(song.Marker)?.Start : MarkerSeconds(song.Marker);

    // In the playback timeline's own frames (30 frames/s)
    int? SongStartFrames(Song song) => song.Kind == SongKind.Region
        ? (RegionPositions.TryGetValue(song.Marker, out var s) ? s.Start : null)
        : (MarkerPositions.TryGetValue(song.Marker, out var p) ? p : null);

    /// <summary>
    /// Without MIDI the result is null. A marker-only Song needs a LengthEndMarker to have an end.
    /// </summary>
    double? EndBeats(Song song) {
        if (Midi is not { } midi) return null;
        if (song.Kind == SongKind.Region) {
            foreach (var r in midi.Regions)
                if (r.Number == song.Marker) return r.EndBeats;
            return null;
        }
        if (song.LengthEndMarker is not { } endMarker)
            return null;
        foreach (var m in midi.Markers)
            if (m.Number == endMarker) return m.Beats;
        return null;
    }

    // Numbers key positions in BOTH timelines — MIDI seconds wins where present (markers moved in REAPER carry it)
    public (double Start, double End)? LoopSpan(SongLoop loop) {
        if (!loop.IsSet) return null;
        if (loop.Bounds == LoopBounds.Marker) {
            // Zero-length or reversed spans resolve to nothing.
            if (MarkerSeconds(loop.StartMarker) is not { } s || MarkerSeconds(loop.EndMarker) is not { } e || e <= s)
                return null;
            return (s, e);
        }
        return RegionSpanSeconds(loop.Region) is { Start: var a, End: var b } && b > a ? (a, b) : null;
    }

    // A Loop's length in bars — from REAPER's bar numbers where given, else from seconds
    public double? LoopBars(SongLoop loop) {
        if (!loop.IsSet || Midi is not { } midi) return null;
        if (loop.Bounds == LoopBounds.Marker) {
            ReaperCue? start = null, end = null;
            foreach (var marker in midi.Markers) {
                // With duplicate numbers, the last marker listed wins.
                if (marker.Number == loop.StartMarker) start = marker;
                if (marker.Number == loop.EndMarker) end = marker;
            }
            if (start is not { } s || end is not { } e) return null;
            // Bar numbers are preferred: bars 17 to 25 give 8.
            if (s.Bar is { } sb && e.Bar is { } eb) return eb - sb;
            if (midi.SecondsPerBar <= 0) return null;
            // From seconds, 16 s at 2 s per bar give 8 bars. The guard above keeps this from
            // dividing by zero.
            return (e.Seconds - s.Seconds) / midi.SecondsPerBar;
        }
        foreach (var r in midi.Regions) {
            // Regions without an end are passed over, and the first matching region with an end
            // decides.
            if (r.Number != loop.Region || r.End is not { } end) continue;
            double bars;
            if (r.Bar is { } start && r.EndBar is { } stop) bars = stop - start;
            else {
                if (midi.SecondsPerBar <= 0) return null;
                bars = (end - r.Seconds) / midi.SecondsPerBar;
            }
            return bars;
        }
        return null;
    }

    // The Song's resolved Loop spans in start order, Loops outside the Song skipped.
    // 'NO PLAYBACK' Songs resolve to none: their Loops must never drive playback.
    List<(double Start, double End)> ResolvedLoops(Song song)
    {
        if (song.NoPlayback) return new();
        var spans = new List<(double Start, double End)>();
        spans.AddRange(song.Loops.Where(loop => LoopFitsSong(loop, song))
            .Select(LoopSpan).Where(s => s.HasValue).Select(s => s!.Value)
            .OrderBy(s => s.Start));
        return spans;
    }

    // A Loop is measured against one Song — its span must lie inside the Song's start and end
    public bool LoopFitsSong(SongLoop loop, Song song)
    {
        // An unresolved span is dropped later by ResolvedLoops anyway.
        if (LoopSpan(loop) is not (var loopStart, var loopEnd)) return true;  // Not set — nothing to check
        // Unknown Song bounds cannot rule a Loop out.
        if (SongStartSeconds(song) is not { } start || EndLocatorSeconds(song) is not { } end) return true;
        return loopStart >= start - PositionTolerance && loopEnd <= end + PositionTolerance;
    }

    // Arms the first Loop from startingAt not yet played through — with none left, the Loop run is forgotten
    List<ReaperAction> ArmLoopKeys(Song song, double? fromSeconds, int startingAt = 0) {
        var spans = ResolvedLoops(song);
        var from = fromSeconds ?? 0;
        for (var i = startingAt; i < spans.Count; i++) {
            // A null position reads as 0, so every Loop from startingAt is still ahead. The stored
            // index i lets a caller continue from the next Loop.
            if (spans[i].End <= from) continue;  // Already played through
            var span = spans[i];
            CurrentLoop = new LoopRun(song.Id, i, span.Start, span.End, Engaged: false);
            _hasDrivenLoop = true;
            return new List<ReaperAction> { ReaperAction.Loop(span.Start, span.End) };
        }
        ForgetLoop();
        return new();
    }

    void ForgetLoop() {
        if (CurrentLoop is not null) CurrentLoop = null;
    }

    List<ReaperAction> LoopOffKeys() {
        ForgetLoop();
        // Nothing of ours is engaged — leave REAPER's memory (repeat, play through) alone
        if (!_hasDrivenLoop) return new();
        return new() { ReaperAction.LoopOff() };
    }

    void SendLoop(IReadOnlyList<ReaperAction> keys) {
        // Empty key lists send nothing, so callers may pass results like LoopOffKeys unchecked.
        if (keys.Count == 0) return;
        var ticket = BeginSend(keys);
        ReaperController.Send(keys, ErrorReporter(ticket)!, () => FinishSend(ticket), false);
    }
}
