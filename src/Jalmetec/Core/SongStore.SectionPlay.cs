using System.Collections.Concurrent;
using System.Globalization;
using Licensing;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core;

public sealed partial class SongStore : Observable
{
    /// <summary>
    /// Chooses the section at marker. While playing, the section is queued, or
    /// the queue is cancelled when the queued or current section is chosen
    /// again; while stopped, the transport is cued to the section's locator.
    /// </summary>
    public void SelectSection(int marker)
    {
        // Nothing is chosen while a planned start is pending or no song is current; an unknown
        // marker is ignored as well.
        if (PlannedStart is not null || CurrentSong is not { } song) return;
        if (ArrangementSections(song).FirstOrDefault(s => s.Id == marker) is not { } section) return;
        if (IsPlaying)
        {
            if (!QueuingActive || _sectionLaunch is not null)
            { ShowLog.Line("·  Section not queued: " +
                           (QueuingActive ? "a section is launching" : "Queuing is off")); return; }
            // Choosing the queued section again, or the section already playing, cancels the queue
            // instead of queuing it.
            if (_queuedSection is { } held && held.Marker == marker || LiveSectionMarker(song) == marker)
            {
                // Local state changes only after Live has taken the action; a failed send leaves
                // the queue as it was.
                if (!Pairing.Shared.Send(new PairAction(PairActionKind.CancelSectionQueue))) return;
                QueuedSection = null; return;
            }
            if (!Pairing.Shared.Send(new PairAction(PairActionKind.QueueSection, marker))) return;
            QueuedSection = new SectionMark(song.Id, marker);
            ShowLog.Line("·  Section queued: " + (section.Name.Length == 0 ? song.Name : section.Name));
        }
        else
        {
            if (!Pairing.Shared.Send(new PairAction(PairActionKind.CueSection, marker))) return;
            // The song's first section is held as no cue at all, so a cue to the song's start
            // reads as null.
            CuedSection = section.First ? null : new SectionMark(song.Id, marker);
            ShowLog.Line("·  Section cued: " + (section.First ? "the song's start" :
                         section.Name.Length == 0 ? $"marker {marker}" : section.Name));
            LocateToSection(marker);
        }
    }

    public void StepSection(int direction)
    {
        if (PlannedStart is not null || CurrentSong is not { } song) return;
        var markers = ArrangementSections(song).Select(s => s.Id).ToList();
        if (markers.Count == 0) return;
        int? from;
        if (IsPlaying)
        {
            if (!QueuingActive) return;
            // While playing, a step moves on from the queued section if there is one, otherwise
            // from the section playing.
            from = _queuedSection is { } held ? held.Marker : LiveSectionMarker(song);
        }
        else from = CuedMarker(song) ?? markers[0];
        if (from is not { } marker) return;
        int index = markers.IndexOf(marker);
        if (index < 0) return;
        int next = index + direction;
        if (next < 0 || next >= markers.Count) return;
        // Stepping back onto the section that is playing cancels the queue rather than queuing it.
        if (IsPlaying && LiveSectionMarker(song) == markers[next])
        {
            if (!Pairing.Shared.Send(new PairAction(PairActionKind.CancelSectionQueue))) return;
            QueuedSection = null;
            return;
        }
        SelectSection(markers[next]);
    }

    private void LocateToSection(int marker)
    {
        // While a navigation is still pending, the locate is held until Live has moved.
        if (_pendingNavigations > 0)
        {
            _pendingSectionLocate = marker;
            return;
        }
        SuppressMirroring(0.4);
        SendDriving([LiveAction.GoToMarker(marker)]);
        _currentMarker = marker;
        _playheadPast = false;
        _lastFollowedClocks = Midi?.PositionClocks;
    }

    /// <summary>
    /// Plays from a section: while playing, jumps to it; while stopped, cues it
    /// and starts playback. A press while a navigation is still pending is held
    /// until Live has moved.
    /// </summary>
    public void PlaySection(int marker)
    {
        // Stamped before any early return, so even a press that is ignored counts as the latest
        // press.
        _lastPlayPressAt = DateTime.UtcNow;
        if (PlannedStart is not null || !LicenseManager.Instance.TryBeginOperation()) return;
        if (CurrentSong is not { } song || ArrangementSections(song).FirstOrDefault(s => s.Id == marker) is not { } section) return;
        if (!IsPlaying && _pendingNavigations != 0)
        {
            if (Pairing.Shared.IsListening) return;
            var taken = section.First ? null : (SectionMark?)new SectionMark(song.Id, marker);
            // The cue is only sent again when it differs, so repeated presses do not re-locate
            // Live.
            if (CuedSection != taken) SelectSection(marker);
            // Logged once per held press, however often play is pressed meanwhile.
            if (!_deferredPlayStop)
            { _deferredPlayStop = true; ShowLog.Line("·  Play pressed — held until Live has moved"); }
            return;
        }
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.PlaySection, marker))) return;
        QueuedSection = null;
        if (IsPlaying)
        {
            ShowLog.Line("·  Jump to a section of " + ShowLog.Name(CurrentIndex));
            EndCountIn("a section jumped to");
            if (LocatorBeats(marker) is { } at)
                SetSectionLaunch((marker, at, true));
            JumpWhilePlaying(marker, song);
        }
        else
        {
            CuedSection = section.First ? null : new SectionMark(song.Id, marker);
            StartPlayback(null);
        }
    }

    private void JumpWhilePlaying(int marker, Song song)
    {
        SuppressMirroring(0.4);
        var actions = ClearLiveLoopKeys();
        actions.Add(LiveAction.GoToMarker(marker));
        actions.AddRange(ArmLoopKeys(song, LocatorBeats(marker), 0));
        actions.AddRange(ArmSongEndKeys(song));
        SendDriving(actions);
    }

    private bool LaunchQueuedSection()
    {
        if (_queuedSection is not { } mark || CurrentSong is not { } song || mark.Song != song.Id) return false;
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.LaunchSection))) return false;
        if (LocatorBeats(mark.Marker) is not { } at) return false;
        QueuedSection = null;
        ShowLog.Line("·  Launch a section of " + ShowLog.Name(CurrentIndex));
        EndCountIn("a section launched");
        SetSectionLaunch((mark.Marker, at, false));
        var actions = ReleaseKeys();
        actions.AddRange(CancelArmedSongEndKeys());
        actions.Add(LiveAction.LaunchMarker(mark.Marker));
        SendLoop(actions);
        return true;
    }

    private void SectionLaunchTick()
    {
        if (_sectionLaunch is not var (_, at, jumped) || CurrentSong is not { } song || Midi is not { } sync
            || !sync.ReceivedRecently(2) || sync.PositionBeats is not { } beats)
            return;
        // The launch counts as landed from LoopEnter before the locator to one bar after it, e.g.
        // locator 32 in 4/4: up to beat 36.
        if (_pendingNavigations != 0 || beats < at - LoopEnter || beats >= at + sync.BeatsPerBar) return;
        _startingIn = null;
        if (sync.PositionClocks is { } clocks && MarkerPositions.TryGetValue(song.Marker, out var songStart)
            && clocks >= songStart && SongLengthFrames(song) is { } frames && frames > 0)
            NoteProgress(song.Id, (double)(clocks - songStart) / frames, (double)FramesPerSecond / frames);
        SetSectionLaunch(null);
        if (jumped) return;
        var actions = ReleaseKeys();
        actions.AddRange(ArmLoopKeys(song, beats, 0));
        actions.AddRange(ArmSongEndKeys(song));
        SendLoop(actions);
    }

    /// <summary>
    /// Follows a queued section against Live's own ruler. When the current
    /// section's end and the queued section's locator both sit on bar lines,
    /// the queued section is launched within the last half bar; otherwise
    /// playback stops at the section's end and restarts from the queued
    /// section.
    /// </summary>
    private void SectionQueueTick()
    {
        if (_queuedSection is not { } mark || CurrentSong is not { } song || mark.Song != song.Id
            || (_loopRun is { Engaged: true }) || _countingIn is not null || _sectionLaunch is not null
            || _pendingNavigations != 0 || Midi is not { } sync || !sync.ReceivedRecently(2)
            || sync.PositionBeats is not { } beats || LocatorBeats(mark.Marker) is not { } queuedAt)
            return;
        var sections = SectionSpans(song);
        // A playhead within LoopEnter of a section's start already counts as in that section.
        int current = sections.FindLastIndex(section => beats >= section.From - LoopEnter);
        if (current < 0) return;
        double end = sections[current].To;
        // When the queued section comes next anyway, Live plays into it, so the queue is only
        // cleared at the end.
        if (current + 1 < sections.Count && sections[current + 1].Id == mark.Marker)
        { if (beats >= end - LoopEnter) QueuedSection = null; return; }
        if (sections[current].Id == mark.Marker) { QueuedSection = null; return; }
        double bar = sync.BeatsPerBar;
        if (LocatorOnBarLine(end, song, bar) && LocatorOnBarLine(queuedAt, song, bar))
        {
            // Handover only in the last half bar, e.g. end 64 in 4/4: from beat 62 up to 64.
            if (beats < end - bar / 2 || beats >= end) return;
            QueuedSection = null;
            ShowLog.Line("·  Section handover on the bar");
            // Quantization is switched on so that Live's marker launch waits for the bar line.
            _hasDrivenQuantization = true; SetSectionLaunch((mark.Marker, queuedAt, false));
            var actions = CancelArmedSongEndKeys();
            actions.Add(LiveAction.Quantize(true));
            actions.Add(LiveAction.LaunchMarker(mark.Marker));
            SendLoop(actions);
        }
        else
        {
            // Off the bar line, nothing happens until the playhead is within BarTolerance of the
            // section's end.
            if (beats < end - BarTolerance) return;
            QueuedSection = null;
            ShowLog.Line("·  Section end off the bar line: stop, then the queued section");
            RestartFromStop(mark.Marker, song);
        }
    }

    private void RestartFromStop(int marker, Song song)
    {
        bool first = ArrangementSections(song).FirstOrDefault()?.Id == marker;
        var actions = ReleaseKeys();
        actions.Add(LiveAction.Stop());
        SendDriving(actions);
        // Marked stopped first, so StartPlayback runs as a start from stop.
        IsPlaying = false;
        var cued = _cuedSection;
        // The cue is set only for this start and then put back, so the cue the user chose survives
        // the restart.
        CuedSection = first ? null : new SectionMark(song.Id, marker);
        StartPlayback(null);
        CuedSection = cued;
    }

    private double? CountInStart()
        => CountInPoint() is { } from ? BeginCountIn(from) : null;

    /// <summary>
    /// The beat the count-in leaves from: the count-in's bars before the cued
    /// section's locator, measured with the bar lengths heard before it, or
    /// with the current signature while none have been heard yet.
    /// </summary>
    private double? CountInPoint()
    {
        if (CountInBars is not { } bars || CurrentSong is not { } song || CuedMarker(song) is not { } marker
            || LocatorBeats(marker) is not { } to)
            return null;
        var before = _meterBefore.TryGetValue(marker, out var heard) ? heard : [];
        double fallback = Midi?.BeatsPerBar ?? 4;
        double first = before.Count > 0 ? before[0] : fallback;
        // Any count-in other than one bar reaches back two bars. E.g. bars heard [3, 4] with a
        // locator at 32 give a reach of 7 and a start at beat 25.
        double reach = bars == 1 ? first : first + (before.Count > 1 ? before[1] : first);
        double from = Math.Max(0, to - reach);
        // A count-in shorter than LoopEnter is not run at all.
        if (from >= to - LoopEnter) return null;
        if (before.Count == 0) ShowLog.Line("·  Count-in: the bars before not yet heard — at the section's signature");
        return from;
    }

    private double? BeginCountIn(double from)
    {
        if (CurrentSong is not { } song || CuedMarker(song) is not { } marker || LocatorBeats(marker) is not { } to || from >= to - LoopEnter) return null;
        CountingIn = new SectionMark(song.Id, marker);
        _countInUntil = to;
        // The reading at the count-in's start is kept, so a reading that has not moved yet cannot
        // end it.
        _countInStaleReading = Midi?.PositionBeats;
        _countInFrom = SectionFraction(marker, song);
        ShowLog.Line(FormattableString.Invariant($"·  Count-in from beat {from:F2} to {to:F2}"));
        return from;
    }

    /// <summary>
    /// Takes Live's reading of the most recent main count-in, if it was taken
    /// within the last two seconds. Consumed once, so no later playback trusts
    /// a stale reading.
    /// </summary>
    private double? TakeMainCountIn()
    {
        // Cleared before its age is checked, so a reading is used at most once.
        var held = _mainCountIn; _mainCountIn = null;
        return held is { When: var when } && (DateTime.UtcNow - when).TotalSeconds < 2 ? held.Value.Beats : null;
    }

    /// <summary>
    /// Ends the count-in once Live's reading reaches the cued section's
    /// locator. A reading unchanged since the count-in began does not count.
    /// </summary>
    private void CountInTick()
    {
        if (_countingIn is null || _countInUntil is not { } to || _pendingNavigations != 0
            || Midi is not { } sync || !sync.ReceivedRecently(2) || sync.PositionBeats is not { } beats
            || beats < to - LoopEnter || beats == _countInStaleReading) return;
        CountingIn = null; _countInUntil = null;
        ShowLog.Line("·  Count-in over: the section plays");
    }

    /// <summary>
    /// A song launch takes over from any section launch and count-in.
    /// </summary>
    private void SongLaunchTakesOver()
    {
        SetSectionLaunch(null);
        EndCountIn("a song launched");
    }

    /// <summary>
    /// Ends a running count-in early, for a reason: a stop, a launch, a jump.
    /// </summary>
    private void EndCountIn(string why)
    {
        if (_countingIn is null) return;
        CountingIn = null; _countInUntil = null;
        ShowLog.Line("·  Count-in over: " + why);
    }

    /// <summary>
    /// The lists are copied so that the copy shown and the learned bars never share a list.
    /// </summary>
    private Dictionary<int, List<double>>? MeterBeforeForShow
        => _meterBefore.Count == 0 ? null
           : _meterBefore.ToDictionary(p => p.Key, p => new List<double>(p.Value));

    private void ReplaceMeterBefore(Dictionary<int, List<double>>? meters)
        => _meterBefore = meters?.ToDictionary(p => p.Key, p => new List<double>(p.Value)) ?? [];

    /// <summary>
    /// Carries the bars heard before each locator across to the locators' new
    /// numbers when the locators have moved.
    /// </summary>
    private void RekeyMeterBefore(IReadOnlyDictionary<int, int> moved)
    {
        if (moved.Count == 0 || _meterBefore.Count == 0) return;
        // Locators that did not move keep their bars; a moved one can overwrite an entry already
        // under its new number.
        var rekeyed = _meterBefore.Where(p => !moved.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        // Read from the old map in descending order, so when two locators move onto one number,
        // the lower old number wins.
        foreach (var (from, to) in moved.OrderByDescending(p => p.Key))
            if (_meterBefore.TryGetValue(from, out var heard)) rekeyed[to] = heard;
        _meterBefore = rekeyed;
    }

    /// <summary>
    /// Learns the bar lengths heard before each locator while playing: the bar
    /// just before it and the one before that, by the signature Live reports
    /// as the playhead nears them.
    /// </summary>
    private void LearnMeterTick()
    {
        if (!IsPlaying || Scanning || _pendingNavigations != 0 || Midi is not { } sync
            || !sync.ReceivedRecently(0.5) || sync.PositionBeats is not { } beats)
        { _meterLearnedAt = null; return; }
        var last = _meterLearnedAt;
        _meterLearnedAt = beats;
        // Only steady forward motion of less than a beat per tick teaches anything; a first
        // reading, a stop or a jump just resets.
        if (last is not { } seen || beats <= seen || beats - seen >= 1) return; // first reading / a jump
        double bar = sync.BeatsPerBar;
        if (bar <= 0) return;
        // The window is at most a beat, e.g. 1 beat in 4/4, 0.75 in a bar of 1.5 beats.
        double window = Math.Min(1, bar / 2);
        // Live's cue points are used when it reports any; otherwise the stored marker beats are
        // used.
        foreach (var (number, at) in sync.CuePoints.Count == 0
                     ? _markerBeats.Select(p => (p.Key, p.Value)).ToList()
                     : sync.CuePoints.Select(c => (c.Number, c.Beats)).ToList())
        {
            var before = _meterBefore.TryGetValue(number, out var heard) ? heard : [];
            List<double> next;
            if (beats > at - window && beats < at - 0.1)
                next = before.Count > 0 && before[0] == bar ? before : [bar]; // the bar just before
            else if (before.Count > 0 && beats > at - before[0] - window && beats < at - before[0] - 0.1)
                next = before.Count < 2 || before[1] != bar ? [before[0], bar] : before; // the bar before that
            else continue;
            // Only a changed list is written and logged; unchanged lengths keep the same list.
            if (!ReferenceEquals(next, before))
            { _meterBefore[number] = next; ShowLog.Line($"·  Live's bars before locator {number}: {string.Join(", ", next.Select(b => b.ToString("g", CultureInfo.InvariantCulture)))} beats"); }
        }
    }

    public IReadOnlySet<Guid> SelectedIds => _selectedIds;
    public bool IsSelected(Song song) => _selectedIds.Contains(song.Id);
}
