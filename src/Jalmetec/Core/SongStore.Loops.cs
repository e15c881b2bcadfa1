using System;
using System.Collections.Generic;
using System.Linq;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core;

public sealed partial class SongStore : Observable
{
    /// <summary>
    /// The beats of a song's end that something waits for — the handover's own, or the
    /// end locator when the song stops there or hands over — or null when nothing does.
    /// </summary>
    private double? BoundaryBeats(Song song)
    {
        // A handover already taken keeps the end beats it was armed with, even if the end locator
        // has moved since.
        if (_handover is { } run && run.SongId == song.Id) return run.EndBeats;
        var end = EndLocatorBeats(song);
        if (end == null) return null;
        // The end locator only counts as a boundary when something waits there: a stop at the end
        // or a song to hand over to.
        return song.StopAtEnd || HandoverPair(song) != null ? end.Value : null;
    }

    /// <summary>Whether the playhead is in the last bar before the current song's boundary.
    /// False while a loop runs or a jump is pending.</summary>
    private bool WithinBoundaryBar()
    {
        if (!IsPlaying || CurrentLoop != null || _pendingNavigations != 0) return false;
        if (CurrentSong is not { } song || Midi is not { } midi
            || midi.PositionBeats is not { } at || BoundaryBeats(song) is not { } end) return false;
        // The window is the bar just before the end. With the end at beat 64 and 4 beats per bar,
        // it runs from beat 60 up to, but not including, 64.
        return at >= end - midi.BeatsPerBar && at < end;
    }

    /// <summary>
    /// Arm the song's end: a handover to the next song where one can land, else
    /// `StopAtEnd` at the song's last beat.
    /// </summary>
    private List<LiveAction> ArmSongEndKeys(Song song)
    {
        // Every arm starts from a clean state, so a stop, handover or decline from an earlier arm
        // never outlives a re-arm.
        _stopAtEndArmed = false;
        _handover = null;
        _handoverDeclined = null;
        _queueHandoverFor = null;

        // While a loop runs, the song's end is armed when the loop is released.
        if (CurrentLoop != null || SongEndBeats(song) is not { } endBeats) return [];

        if (HandoverTarget(song, endBeats) is { } handover)
        {
            // No `StopAtEnd` is sent here. `UpdateHandover` sends the launch in the song's last
            // half bar.
            _handover = handover;
            return [];
        }

        // The handover can't land on a bar line: Live stops the song at its end instead,
        // worth a log line.
        if (HandoverBlockedByBarLine(song))
        {
            var perBar = Midi?.BeatsPerBar ?? 4;
            // This is how far the end sits past its bar line. An end at beat 66 with 4 beats per
            // bar is 2.00 into its bar. The perBar check avoids a modulo by zero.
            var into = perBar > 0 ? endBeats % perBar : 0.0;
            ShowLog.Line(FormattableString.Invariant($"·  {ShowLog.Name(IndexOf(song.Id))} ends off the bar line (beat {endBeats:0.00}, {into:0.00} into its bar) — no handover, Live stops it there"));
        }
        else if (HandoverBlockedByNextLocator(song) && HandoverPair(song) is { } queued)
            ShowLog.Line(FormattableString.Invariant($"·  {ShowLog.Name(queued)} starts off the bar line (beat {LocatorBeats(Songs[queued].Marker).GetValueOrDefault():0.00})") + " — no handover, Live stops " + ShowLog.Name(IndexOf(song.Id)) + " at its end");

        // No handover is coming from this run of the song: the `StopAtEnd` automation
        // stops Live at the end.
        _stopAtEndArmed = true;
        // `TakeEndForQueue` measures its half-bar window against this value.
        _armedEndBeats = endBeats;
        return [LiveAction.StopAtEnd(endBeats)];
    }

    /// <summary>Undo the `StopAtEnd` that <see cref="ArmSongEndKeys"/> armed.</summary>
    private List<LiveAction> CancelArmedSongEndKeys()
    {
        // Only a stop that this store armed is undone, so nothing is sent when nothing was armed.
        if (!_stopAtEndArmed) return [];
        _stopAtEndArmed = false;
        return [LiveAction.StopAtEnd(null)];
    }

    /// <summary>Drop the handover and undo the launch quantization it drove.</summary>
    private List<LiveAction> QuantizeOffKeys()
    {
        _handover = null;
        // Quantization is switched off only if this store switched it on.
        if (!_hasDrivenQuantization) return [];
        _hasDrivenQuantization = false;
        return [LiveAction.Quantize(false)];
    }

    /// <summary>The keys that undo a driven loop and a driven launch quantization.</summary>
    private List<LiveAction> ReleaseKeys()
    {
        var releaseKeys = LoopOffKeys();
        releaseKeys.AddRange(QuantizeOffKeys());
        return releaseKeys;
    }

    /// <summary>
    /// While playing, launch the song at <paramref name="next"/> at its marker when it
    /// plays on automatically. A launch already pending lapses instead.
    /// </summary>
    private bool LaunchedNextSong(int next)
    {
        // A pending launch lapses here.
        if (_pendingLaunch != null)
        {
            // A second call while a launch is pending cancels it and launches nothing.
            _pendingLaunch = null;
            return false;
        }
        if (!IsPlaying || next < 0 || next >= Songs.Count) return false;
        var target = Songs[next];
        if (!target.Autoplay || target.NoPlayback || LocatorBeats(target.Marker) == null) return false;

        // The launch is recorded before it is sent, so `UpdatePendingLaunch` can match the
        // playhead against its marker.
        _pendingLaunch = new PendingLaunch { Index = next, Marker = target.Marker };
        SongLaunchTakesOver();
        var keys = ReleaseKeys();
        // The old song's armed stop is cancelled so Live doesn't stop before the launched song
        // takes over.
        keys.AddRange(CancelArmedSongEndKeys());
        keys.Add(LiveAction.LaunchMarker(target.Marker));
        SendLoop(keys);
        return true;
    }

    /// <summary>
    /// A launched song is starting: once the playhead has arrived at its marker, the
    /// page takes it as the current song.
    /// </summary>
    private void UpdatePendingLaunch()
    {
        if (_pendingLaunch is not { } launch) return;
        if (!IsPlaying)
        {
            _pendingLaunch = null;
            return;
        }
        if (Scanning || Midi is not { } midi || !midi.ReceivedRecently(2)) return;
        if (midi.PositionBeats is not { } beats) return;
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil) return;
        if (LocatorBeats(launch.Marker) is not { } marker) return;

        // Only within the bar where Live set the marker.
        if (beats < marker || beats >= marker + midi.BeatsPerBar) return;

        // The launch is cleared before the checks below, so a launch whose song has moved is
        // dropped rather than retried.
        _pendingLaunch = null;
        if (launch.Index < 0 || launch.Index >= Songs.Count) return;
        // If the list changed after the launch, the index may now hold another song. The marker
        // must still match.
        if (Songs[launch.Index].Marker != launch.Marker) return;
        if (CurrentIndex == launch.Index) return;
        CurrentIndex = launch.Index;
        EnteredSongWhilePlaying(Songs[launch.Index]);
    }

    /// <summary>
    /// In the last half bar before the armed `StopAtEnd`, hand over to the queued song
    /// instead, where both the song's end and the queued song's marker sit on bar lines.
    /// </summary>
    private void TakeEndForQueue()
    {
        if (_handover != null || !_stopAtEndArmed || !IsPlaying || Scanning) return;
        if (CurrentLoop != null || _queueAfterLoop != null || _startQueuedOnStop != null) return;
        if (CurrentSong is not { } song || _handoverDeclined == song.Id) return;
        if (QueuedSongId is not { } queuedId || queuedId == song.Id || IndexOf(queuedId) is not { } target) return;
        if (Midi is not { } midi || !midi.ReceivedRecently(2)) return;
        if (midi.PositionBeats is not { } beat || _armedEndBeats is not { } endBeats) return;
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil) return;

        var barBeats = midi.BeatsPerBar;
        // The window is the last half bar. With the end at 64 and 4 beats per bar, the handover is
        // taken from beat 62 up to, but not including, 64.
        if (beat < endBeats - barBeats / 2 || beat >= endBeats) return;

        var targetSong = Songs[target];
        if (targetSong.IsNoteRow || targetSong.NoPlayback
            || LocatorBeats(targetSong.Marker) is not { } targetBeats) return;
        // Both the end and the target's marker must sit on bar lines, because the quantized launch
        // lands on a bar line.
        if (!LocatorOnBarLine(endBeats, song, barBeats)
            || !LocatorOnBarLine(targetBeats, targetSong, barBeats)) return;

        // The armed stop is cancelled first. Otherwise Live would stop at the end instead of
        // handing over.
        SendLoop(CancelArmedSongEndKeys());
        _queueHandoverFor = song.Id;
        _handover = new Handover { SongId = song.Id, TargetIndex = target, TargetMarker = targetSong.Marker, EndBeats = endBeats, BarBeats = barBeats };
    }

    /// <summary>
    /// Send the handover in the song's last half bar, and once the song's end is past,
    /// follow the playhead into the target song.
    /// </summary>
    private void UpdateHandover()
    {
        // This runs first because it may create the handover that the rest of this method sends.
        TakeEndForQueue();
        if (_handover is not { } run) return;
        if (!IsPlaying || Scanning || CurrentSong?.Id != run.SongId) return;
        if (Midi is not { } midi || !midi.ReceivedRecently(2)) return;
        if (midi.PositionBeats is not { } beat) return;
        if (_pendingNavigations != 0 || DateTime.UtcNow < _followSuppressedUntil) return;

        if (!run.Sent)
        {
            // Only in the song's last half bar, and not while a section launch is pending.
            if (beat < run.EndBeats - run.BarBeats / 2 || beat >= run.EndBeats) return;
            if (_queuedSection?.Song == run.SongId || _sectionLaunch != null) return;

            // A queued song takes the handover where its marker can land; where it can't,
            // the handover is declined.
            if (QueuedSongId is { } queuedId && IndexOf(queuedId) is { } queued)
            {
                // The queued song is already the target, so only the queue is cleared.
                if (queued == run.TargetIndex)
                    QueuedSongId = null;
                else
                {
                    var queuedSong = Songs[queued];
                    if (queuedSong.IsNoteRow || queuedSong.NoPlayback
                        || LocatorBeats(queuedSong.Marker) is not { } queuedBeats
                        || !LocatorOnBarLine(run.EndBeats, CurrentSong, run.BarBeats)
                        || !LocatorOnBarLine(queuedBeats, queuedSong, run.BarBeats))
                    {
                        DeclineHandover(run, queued);
                        return;
                    }
                    // The run is rebuilt for the queued song while keeping the end and bar length.
                    // It is stored below together with `Sent`.
                    run = new Handover { SongId = run.SongId, TargetIndex = queued, TargetMarker = queuedSong.Marker, EndBeats = run.EndBeats, BarBeats = run.BarBeats };
                    QueuedSongId = null;
                }
                ShowLog.Line("·  Handover goes to the queued " + ShowLog.Name(queued));
            }

            run.Sent = true;
            _handover = run;
            // A run-on handover sends no launch. Only the follow below applies once the end is
            // past.
            if (run.RunsOn) return;
            _hasDrivenQuantization = true;
            // Quantization goes on before the launch so the launch waits for the bar line.
            SendLoop([LiveAction.Quantize(true), LiveAction.LaunchMarker(run.TargetMarker)]);
            return;
        }

        // Once the song's end is past, undo the quantization and follow the playhead
        // into the target song.
        if (beat >= run.EndBeats || beat < run.EndBeats - run.BarBeats)
        {
            // `QuantizeOffKeys` also drops the handover. The follow is therefore tried on the
            // first tick past the end, or on a jump back before the song's last bar, and never
            // again.
            SendLoop(QuantizeOffKeys());
            // The playhead must be within the first bar after the target's marker, and that index
            // must still hold the same marker.
            if (LocatorBeats(run.TargetMarker) is { } landed && beat >= landed && beat < landed + run.BarBeats
                && run.TargetIndex >= 0 && run.TargetIndex < Songs.Count
                && Songs[run.TargetIndex].Marker == run.TargetMarker && CurrentIndex != run.TargetIndex)
            {
                if (run.RunsOn) ShowLog.Line($"·  Handover: ran on into {ShowLog.Name(run.TargetIndex)}");
                CurrentIndex = run.TargetIndex;
                EnteredSongWhilePlaying(Songs[run.TargetIndex]);
            }
        }
    }

    /// <summary>
    /// The queued song can't take the handover: the song is stopped at its end exactly as
    /// when nothing was queued, and the decline is remembered so the handover isn't retaken.
    /// </summary>
    private void DeclineHandover(Handover run, int queued)
    {
        _handover = null;
        // Remembering the decline keeps `TakeEndForQueue` from retaking the handover for this
        // song.
        _handoverDeclined = run.SongId;
        _stopAtEndArmed = true;
        _armedEndBeats = run.EndBeats;
        var target = Songs[queued];
        var targetName = $"the queued {ShowLog.Name(queued)}";
        string why;
        // When the target can be launched, the blame goes to whichever locator is off its bar
        // line: the song's end or the target's marker.
        if (!target.IsNoteRow && !target.NoPlayback && LocatorBeats(target.Marker) is { } targetMarker)
            why = LocatorOnBarLine(run.EndBeats, IndexOf(run.SongId) is { } i ? Songs[i] : null, run.BarBeats)
                ? $"{targetName} starts off the bar line (beat {targetMarker:0.00})"
                : $"{ShowLog.Name(CurrentIndex)} ends off the bar line (beat {run.EndBeats:0.00})";
        else
            why = $"{targetName} can't be launched";
        ShowLog.Line($"·  No handover to {targetName}: {why} — Live stops {ShowLog.Name(CurrentIndex)} at its end");
        SendLoop(new[] { LiveAction.StopAtEnd(run.EndBeats) });
    }

    /// <summary>The song has played to its end: with a song queued, stop; otherwise go on
    /// to the next playable song where it plays automatically, else stop.</summary>
    private void StopAtSongEnd()
    {
        // With a song queued, playback always stops here rather than going on to the next song.
        if (QueuedSongId is { } queuedId && IndexOf(queuedId) != null)
        {
            PairingGate.WithOwnStop(() => Pairing.Shared.Quietly(() => Stop(true)));
            return;
        }
        // Playback goes on to the next song only in `Mode.Show`, and only to a song marked
        // autoplay.
        if (CurrentMode == Mode.Show && CurrentIndex is { } current
            && NextPlayableIndex(current) is { } next && Songs[next].Autoplay)
        {
            SuppressMirroring(0.5);
            SyncMarkerIfLive();
            Go(next, true);
            StartPlayback();
            return;
        }
        PairingGate.WithOwnStop(() => Pairing.Shared.Quietly(() => Stop(true)));
    }

    /// <summary>The loop being driven, or null.</summary>
    public LoopRun? CurrentLoop
    {
        get => _loopRun;
        private set => Set(ref _loopRun, value, nameof(CurrentLoop));
    }

    /// <summary>Whether <paramref name="song"/>'s loop is engaged.</summary>
    public bool IsLooping(Song song) =>
        CurrentLoop is { Engaged: true } loop && loop.SongId == song.Id;

    public bool IsLoopEngaged => CurrentLoop is { Engaged: true };

    /// <summary>A locator's beats — Live's own cue point, else the stored marker beats.</summary>
    public double? LocatorBeats(int number)
    {
        // Live's own cue point wins over the stored marker beats.
        if (Midi is { } midi)
        {
            foreach (var cue in midi.CuePoints)
                if (cue.Number == number) return cue.Beats;
        }
        return MarkerBeats.TryGetValue(number, out var beats) ? beats : null;
    }

    /// <summary>The beats at which bar <paramref name="number"/> starts, counting from one.</summary>
    public double? BarBeats(int number) =>
        number >= 1 ? (number - 1) * (Midi?.BeatsPerBar ?? 4) : null;

    /// <summary>A loop's start and end in beats — by bars or by locators — or null when
    /// either is unknown or the end doesn't come after the start.</summary>
    public (double Start, double End)? LoopBeats(SongLoop loop)
    {
        // A loop with non-default bounds is given in bars. Otherwise it is given in locators. With
        // 4 beats per bar, bar 5 starts at beat 16.
        var (start, end) = loop.Bounds != default
            ? (BarBeats(loop.Start), BarBeats(loop.End))
            : (LocatorBeats(loop.Start), LocatorBeats(loop.End));
        // A loop of zero or negative length doesn't resolve.
        if (start is not { } from || end is not { } to || to <= from) return null;
        return (from, to);
    }

    /// <summary>A loop's length in bars.</summary>
    public double? LoopBars(SongLoop loop)
    {
        if (LoopBeats(loop) is not { } bounds) return null;
        var (start, end) = bounds;
        var perBar = Midi?.BeatsPerBar ?? 4;
        // The negated check also rejects NaN.
        if (!(perBar > 0)) return null;
        return (end - start) / perBar;
    }

    /// <summary>The song's loops that fit it and resolve, in order of their start.</summary>
    private List<(double Start, double End)> ResolvedLoops(Song song)
    {
        if (song.NoPlayback) return [];
        return [.. song.Loops
            .Where(loop => LoopFitsSong(loop, song))
            .Select(LoopBeats)
            .Where(bounds => bounds.HasValue)
            .Select(bounds => bounds.Value)
            .OrderBy(bounds => bounds.Start)];
    }

    /// <summary>Whether a loop lies within the song's start and end; true when either
    /// side can't be resolved.</summary>
    public bool LoopFitsSong(SongLoop loop, Song song)
    {
        // A loop that can't be checked is kept, not dropped. `BarTolerance` allows slack at either
        // side.
        if (LoopBeats(loop) is not { } bounds
            || LocatorBeats(song.Marker) is not { } start
            || EndLocatorBeats(song) is not { } end) return true;
        return bounds.Start >= start - BarTolerance && bounds.End <= end + BarTolerance;
    }

    /// <summary>Drive the song's first loop from <paramref name="startingAt"/> on that
    /// hasn't ended by <paramref name="fromBeats"/>; with none left, the loop is forgotten.</summary>
    private List<LiveAction> ArmLoopKeys(Song song, double? fromBeats, int startingAt = 0)
    {
        var loops = ResolvedLoops(song);
        // With no position, every loop counts as not yet ended.
        var from = fromBeats.GetValueOrDefault();
        for (var i = startingAt; i < loops.Count; i++)
        {
            // A loop ending exactly at the position is skipped.
            if (loops[i].End <= from) continue;
            var (start, end) = loops[i];
            // The index is the loop's position in the ordered resolved list. `ReleaseLoop`
            // continues from index + 1.
            CurrentLoop = new LoopRun(song.Id, i, start, end, false);
            _hasDrivenLoop = true;
            return [LiveAction.Loop(start, end)];
        }
        ForgetLoop();
        return [];
    }

    private void ForgetLoop()
    {
        if (CurrentLoop != null) CurrentLoop = null;
    }

    /// <summary>Forget the loop, and turn Live's loop off once one has been driven.</summary>
    private List<LiveAction> LoopOffKeys()
    {
        ForgetLoop();
        // `LoopOff` is sent only once a loop has been driven.
        if (!_hasDrivenLoop) return [];
        return [LiveAction.LoopOff()];
    }

    private void SendLoop(IReadOnlyList<LiveAction> keys)
    {
        // Nothing is sent and no ticket is opened for an empty list.
        if (keys.Count == 0) return;
        var ticket = BeginSend(keys);
        LiveController.Send(keys, ErrorReporter(ticket), () => FinishSend(ticket));
    }

    /// <summary>Release the current song's loop: drive its next loop, and arm its end.</summary>
    public void ReleaseLoop()
    {
        // A loop belonging to another song is left alone.
        if (CurrentLoop is not { } loop || CurrentSong is not { } song || song.Id != loop.SongId) return;
        // Releasing first clears `CurrentLoop`, which the two calls below depend on.
        var keys = ReleaseKeys();
        // The playhead position skips loops that have already passed.
        keys.AddRange(ArmLoopKeys(song, Midi?.PositionBeats, loop.Index + 1));
        // `ArmSongEndKeys` arms nothing while a loop runs, so the end is armed only when no
        // further loop was driven.
        keys.AddRange(ArmSongEndKeys(song));
        SendLoop(keys);
    }
}
