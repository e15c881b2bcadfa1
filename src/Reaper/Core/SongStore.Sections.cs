using VelteVo.Reaper.Model;
using VelteVo.Reaper.Reaper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Animation;

namespace VelteVo.Reaper.Core
{
  public sealed partial class SongStore : Observable
  {
    #region Loops

    /// <summary>
    /// Forgets the released loop once playback stops, loops again, changes song or passes its range.
    /// </summary>
    private void ExpireReleasedLoop()
    {
      if (_releasedLoop is not { } released)
        return;

      var (songId, loop) = released;
      if (!IsPlaying || IsLoopEngaged || CurrentSong?.Id != songId)
      {
        _releasedLoop = null;
        return;
      }

      // Without a MIDI reading from the last 2 s the position is stale, so the released loop is
      // kept.
      if (Midi is { } midi && midi.ReceivedRecently(2d)
        && midi.PositionSeconds is { } at && at >= loop.EndSeconds)
        _releasedLoop = null;
    }
    #endregion

    #region Sections

    public int? CountInBars { get; set; }

    public SectionMark? CountingIn
    {
      get => _countingIn;
      private set => Set(ref _countingIn, value);
    }

    /// <summary>
    /// The section Reaper is jumping to, listed from 1.
    /// </summary>
    public int? JumpingSectionMarker => _sectionLaunch?.Marker;

    /// <summary>
    /// A section made of a jump and a loop switch.
    /// </summary>
    public bool IsSectionLaunching => _sectionLaunch?.JumpQuantized == true;

    private void SetSectionLaunch((int Marker, double Seconds, bool JumpQuantized)? launch)
    {
      // A section launch wins over a song launch on its way: both the pending launch and the
      // queue-after-loop are dropped.
      if (launch != null && (_pendingLaunch != null || _queueAfterLoop != null))
      {
        ShowLog.Line("·  The song launch on its way gives way to the section launch");
        _pendingLaunch = null;
        _queueAfterLoop = null;
      }

      var leaving = _sectionLaunch?.Marker;
      var was = IsSectionLaunching;
      // The leaving section is captured only when a launch starts from none. A second launch
      // replacing the first keeps the section that was actually playing, which LoopLineLimit then
      // plays to its end.
      if (launch == null)
        _sectionLaunchLeaving = null;
      else if (_sectionLaunch == null && CurrentSong is { } outgoing)
        _sectionLaunchLeaving = LiveSectionMarker(outgoing);

      _sectionLaunch = launch;

      // Notifications go out only for values that actually changed.
      if (leaving != launch?.Marker)
        Raise(nameof(JumpingSectionMarker));
      if (was != IsSectionLaunching)
        Raise(nameof(IsSectionLaunching));
    }

    /// <summary>
    /// The marker to put the cursor on in song: the song's start stays at the start.
    /// </summary>
    public int? CuedMarker(Song song)
    {
      // Returns null when there is no cue, the cue is for another song, or the marker is not
      // positive. It is also null for the song's own marker on a non-region song, because that is
      // simply the song's start.
      if (_cuedSection is not { } mark || mark.Song != song.Id || mark.Marker <= 0
        || (mark.Marker == song.Marker && song.Kind != SongKind.Region))
        return null;

      return mark.Marker;
    }

    /// <summary>
    /// The section asked for on the playing song, listed from 1.
    /// </summary>
    public int? QueuedMarker(Song song) => _queuedSection is { Song: var id } q && id == song.Id
      ? q.Marker : null;

    /// <summary>
    /// The marker a song will start on.
    /// </summary>
    public int? CountingInMarker(Song song) => _countingIn is { Song: var id } c && id == song.Id
      ? c.Marker : null;

    /// <summary>
    /// When a section starts, for any section of <paramref name="song"/>.
    /// </summary>
    private double? SectionSeconds(int marker, Song song)
    {
      // Negative markers and a marker song's own marker resolve to the song's start rather than a
      // marker position.
      if (marker >= 0 && (marker != song.Marker || song.Kind != SongKind.Marker))
        return MarkerSeconds(marker);

      return SongStartSeconds(song);
    }

    /// <summary>
    /// Where a section starts in its song, from 0 at the start to 1 at the end.
    /// </summary>
    private double SectionFraction(int marker, Song song)
    {
      var sections = ArrangementSections(song);
      // An unknown marker reads as 0, the song's start.
      return (sections.FirstOrDefault(s => s.Id == marker))?.From ?? 0;
    }

    /// <summary>
    /// If a section's start is on a bar line, where its section starts with one.
    /// </summary>
    private bool SectionOnBarLine(int marker, Song song)
    {
      var sections = ArrangementSections(song);
      var section = sections.FirstOrDefault(s => s.Id == marker);
      return section != null && !section.OffGrid;
    }

    /// <summary>
    /// Where each section of a song starts and ends, in seconds.
    /// </summary>
    private List<(int Marker, double Start, double End)> SectionSpans(Song song)
    {
      var sections = ArrangementSections(song);
      var end = EndSeconds(song);
      var spans = new List<(int Marker, double Start, double End)>(sections.Count);
      for (var i = 0; i < sections.Count; i++)
      {
        // A section whose start cannot be resolved is left out. The last span ends at the song's
        // end.
        if (SectionSeconds(sections[i].Id, song) is not { } start)
          continue;

        if ((i + 1 < sections.Count ? SectionSeconds(sections[i + 1].Id, song) : end) is not { } next)
          continue;

        spans.Add((sections[i].Id, start, next));
      }

      return spans;
    }

    /// <summary>
    /// The section the song is playing, as Reaper reports it.
    /// </summary>
    private int? LiveSectionMarker(Song song) =>
    _countingIn is { Song: var id, Marker: var marker } && id == song.Id
      ? marker : PlayingSectionMarker(song);

    /// <summary>
    /// The section Reaper is painting, from where its own playhead is.
    /// </summary>
    private int? PlayingSectionMarker(Song song)
    {
      if (_startingIn is { Song: var id, Marker: var marker } && id == song.Id)
        return marker;

      var spans = SectionSpans(song);
      if (spans.Count == 0)
        return null;

      // With no position yet, the first section counts as playing.
      if (Midi?.PositionSeconds is not { } position)
        return spans[0].Marker;

      /// <summary>
      /// Reaper keeps the last section while it wraps its loop back to the start.
      /// </summary>
      if (_loopRun is { Engaged: true, SongId: var loopSong } run && loopSong == song.Id)
        position = Math.Min(position, run.EndSeconds - LoopEnter);

      // A 5 ms tolerance lets a playhead reported just before a section's start count as inside
      // that section. Starting at 32.000 s, 31.996 s already belongs to it.
      var at = spans.FindLastIndex(s => position >= s.Start - 0.005d);
      return at < 0 ? spans[0].Marker : spans[at].Marker;
    }

    /// <summary>
    /// The seconds the loop ranges must stop at so a section plays to its end and no further.
    /// Null where the loop may run free.
    /// </summary>
    public double? LoopLineLimit(Song song)
    {
      double end;

      /// <summary>
      /// A section switch is waiting for the bar the loop is on, so the song plays to the end of
      /// the section it is leaving.
      /// </summary>
      if (_sectionLaunch is not null
        && _sectionLaunchLeaving is { } leaving
        && CurrentSong is { Id: var id } && id == song.Id
        && ArrangementSections(song).FirstOrDefault(s => s.Id == leaving) is { } outgoing)
        return outgoing.To - 1e-06d;

      /// <summary>
      /// A loop is running: the song ends on the last line of the section the loop range ends in.
      /// </summary>
      if (_loopRun is { Engaged: true, SongId: var loopSong } run && loopSong == song.Id)
        end = run.EndSeconds;
      /// <summary>
      /// A launch queued after the loop of the current song: the line falls inside its range.
      /// </summary>
      else if (_queueAfterLoop is { } queued && CurrentSong is { Id: var currentId } && currentId == song.Id)
        end = queued.EndSeconds;
      else
        return null;

      var sections = SectionSpans(song);
      // LoopEnter is taken off the end first, so a loop ending exactly on a section start counts
      // toward the section before it.
      var at = sections.FindLastIndex(s => end - LoopEnter >= s.Start);
      if (at < 0)
        return null;

      /// <summary>
      /// On the last line of its section.
      /// </summary>
      var marker = sections[at].Marker;
      // 1e-06 is taken off the section's end so the limit stays just inside the section.
      return ArrangementSections(song).FirstOrDefault(s => s.Id == marker) is { } section
        ? section.To - 1e-06d : null;
    }

    /// <summary>
    /// The cursor moves, and plays from there whenever a song is.
    /// </summary>
    public void SelectSection(int marker)
    {
      // Nothing is selected while a planned start is pending or no song is current.
      if (PlannedStart != null || CurrentSong is not { } song)
        return;

      if (ArrangementSections(song).FirstOrDefault(s => s.Id == marker) is not { } section)
        return;

      /// <summary>
      /// Queued during play; asking again for the queued or the playing section cancels the queue.
      /// </summary>
      if (IsPlaying)
      {
        // Queuing is refused while queuing is off or a section launch is in flight.
        if (!QueuingActive || _sectionLaunch is not null)
        {
          ShowLog.Line("·  Section not queued: " + (QueuingActive ? "a section is launching" : "Queuing is off"));
          return;
        }

        if (_queuedSection?.Marker == marker || LiveSectionMarker(song) == marker)
        {
          // The paired device is told first, and a failed send leaves local state untouched, which
          // keeps the two devices in step.
          if (!Pairing.Shared.Send(new PairAction(PairActionKind.CancelSectionQueue)))
            return;

          QueuedSection = null;
          return;
        }

        // The queue stands only if the paired device accepted it.
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.QueueSection, marker)))
          return;

        QueuedSection = new SectionMark(song.Id, marker);
        ShowLog.Line("·  Section queued: " + (section.Name.Length == 0 ? song.Name : section.Name));
        return;
      }

      /// <summary>
      /// Stopped: cued to play from.
      /// </summary>
      if (!Pairing.Shared.Send(new PairAction(PairActionKind.CueSection, marker)))
        return;

      // The first section is the song's start, so it clears the cue instead of setting one.
      CuedSection = section.First ? null : new SectionMark(song.Id, marker);
      ShowLog.Line("·  Section cued: " + (section.First
        ? "the song's start" : section.Name.Length == 0 ? $"marker {marker}" : section.Name));

      LocateToSection(marker);
    }

    /// <summary>
    /// The previous or next section of the song.
    /// </summary>
    public void StepSection(int direction)
    {
      if (PlannedStart != null || CurrentSong is not { } song)
        return;

      var markers = ArrangementSections(song).Select(s => s.Id).ToList();
      if (markers.Count == 0)
        return;

      /// <summary>
      /// Playing, the step counts from the section queued last, else the one playing; stopped,
      /// from the section cued, else the first.
      /// </summary>
      int? current;
      if (IsPlaying)
      {
        if (!QueuingActive)
          return;

        // While playing, steps chain from the last queued section, so repeated steps walk further
        // ahead.
        current = _queuedSection is { } queued ? queued.Marker : LiveSectionMarker(song);
      }
      else
        current = _cuedSection is { Song: var id } cued && id == song.Id
          ? cued.Marker : markers[0];

      if (current is not { } at)
        return;

      var index = markers.IndexOf(at);
      if (index < 0)
        return;

      var step = index + direction;
      // Steps stop at either end and never wrap.
      if (step < 0 || step >= markers.Count)
        return;

      /// <summary>
      /// Back onto the section the song is playing cancels what stood queued for it.
      /// </summary>
      if (IsPlaying && LiveSectionMarker(song) == markers[step])
      {
        if (!Pairing.Shared.Send(new PairAction(PairActionKind.CancelSectionQueue)))
          return;

        QueuedSection = null;
        return;
      }

      SelectSection(markers[step]);
    }

    /// <summary>
    /// Move the cursor so a later play starts from this section of the current song.
    /// </summary>
    private void LocateToSection(int marker)
    {
      /// <summary>
      /// Navigation in flight: land after it, where a jump's own move would override us.
      /// </summary>
      if (_pendingNavigations > 0)
      {
        _pendingSectionLocate = marker;
        return;
      }

      if (CurrentSong is not { } song)
        return;

      SuppressMirroring(0.4);

      /// <summary>
      /// The song's own start goes by the song's navigation keys, any other section by its marker.
      /// </summary>
      if (marker > 0 && (marker != song.Marker || song.Kind == SongKind.Region))
        SendDriving(new SingleItemList<ReaperAction>(ReaperAction.GoToMarker(marker)));
      else
        SendDriving(NavigationKeys(song));

      // Following restarts from the clock reading at the move.
      _playheadPast = false;
      _lastFollowedClocks = Midi?.PositionClocks;
    }

    /// <summary>
    /// Play the song from a section: Reaper's own jump, both clocks ticked along with it.
    /// </summary>
    public void PlaySection(int marker)
    {
      // The press time is recorded before any guard, so even a refused press counts.
      _lastPlayPressAt = DateTime.UtcNow;
      if (PlannedStart != null || !Licensing.LicenseManager.Instance.TryBeginOperation())
        return;

      /// <summary>
      /// The section starts on the paired device's clock, too.
      /// </summary>
      if (!Pairing.Shared.Send(new PairAction(PairActionKind.PlaySection, marker)))
        return;

      if (CurrentSong is not { } song || ArrangementSections(song).FirstOrDefault(s => s.Id == marker) is not { } section)
        return;

      /// <summary>
      /// A section queued before stands down.
      /// </summary>
      QueuedSection = null;

      /// <summary>
      /// Playing: jump straight to the section.
      /// </summary>
      if (IsPlaying)
      {
        if (SectionSeconds(marker, song) is not { } jumpSeconds)
          return;

        ShowLog.Line("·  Jump to a section of " + ShowLog.Name(CurrentIndex));

        EndCountIn("a section jumped to");
        // A direct jump is not quantized, so it sets JumpingSectionMarker but leaves
        // IsSectionLaunching false.
        SetSectionLaunch((section.Id, jumpSeconds, false));

        var actions = ReleaseKeys();
        actions.Add(ReaperAction.Seek(jumpSeconds));
        SendLoop(actions);
        return;
      }

      /// <summary>
      /// Stopped: the section is cued and playback starts from it. A song's own first section
      /// plays as the song's start.
      /// </summary>
      CuedSection = section.First ? null : new SectionMark(song.Id, marker);

      StartPlayback();
    }

    /// <summary>
    /// Jump the transport to the queued section on its bar.
    /// </summary>
    private bool LaunchQueuedSection()
    {
      if (_queuedSection is not { } queued || CurrentSong is not { } song || queued.Song != song.Id)
        return false;

      if (!Pairing.Shared.Send(new PairAction(PairActionKind.LaunchSection)))
        return false;

      if (SectionSeconds(queued.Marker, song) is not { } jumpSeconds)
        return false;

      QueuedSection = null;

      ShowLog.Line("·  Launch a section of " + ShowLog.Name(CurrentIndex));

      EndCountIn("a section launched");
      // Quantized: IsSectionLaunching stays true until SectionLaunchTick sees Reaper arrive.
      SetSectionLaunch((queued.Marker, jumpSeconds, true));

      /// <summary>
      /// Keys released, the armed song end cancelled, then the seek to the section.
      /// </summary>
      var actions = ReleaseKeys();
      // The armed song end is cancelled so it cannot fire at the position being left.
      actions.AddRange(CancelArmedSongEndKeys());
      actions.Add(ReaperAction.Seek(jumpSeconds));
      SendLoop(actions);
      return true;
    }

    /// <summary>
    /// Lands the section launch once Reaper is playing where it jumped, and arms the loop and
    /// the song end from there.
    /// </summary>
    private void SectionLaunchTick()
    {
      if (_sectionLaunch is not { } launch || CurrentSong is not { } song)
        return;

      var midi = Midi;
      if (midi == null || !midi.ReceivedRecently(2d))
        return;

      // Reaper's position must fall in a window around the jump: from LoopEnter short of it up to
      // one bar past it, with the bar taken as at least 0.5 s. With a jump to 60 s and 2 s bars,
      // the launch lands for 60 - LoopEnter <= at < 62. Outside that window it waits.
      if (_pendingNavigations != 0
        || midi.PositionSeconds is not { } at
        /// <summary>
        /// Short of the jump is the seek not arrived on Reaper's tick yet; far past it is a
        /// launch that failed.
        /// </summary>
        || at < launch.Seconds - LoopEnter || at >= launch.Seconds + Math.Max(midi.SecondsPerBar, 0.5d))
        return;

      // Progress is the fraction of the song's frames played. 24000 frames in on a 48000-frame
      // song gives 0.5.
      _startingIn = null;
      if (midi.PositionClocks is { } position && SongStartFrames(song) is { } from)
        if (position >= from && SongLengthFrames(song) is { } length && length > 0)
          NoteProgress(song.Id, (double)(position - from) / length, FramesPerSecond / (double)length);

      // The launch is cleared before the loop and song end are armed from where Reaper actually
      // plays.
      SetSectionLaunch(null);

      /// <summary>
      /// Keys released, then the loop and the song end armed from where Reaper plays.
      /// </summary>
      var actions = ReleaseKeys();
      actions.AddRange(ArmLoopKeys(song, at, 0));
      actions.AddRange(ArmSongEndKeys(song));
      SendLoop(actions);
    }

    /// <summary>
    /// Launches the section queued last on the bar end of the one playing now.
    /// </summary>
    private void SectionQueueTick()
    {
      if (_queuedSection is not { Song: var id, Marker: var queuedMarker } queued
        || CurrentSong is not { } song || id != song.Id)
        return;

      /// <summary>
      /// A loop or a launch walks the transport away on its own.
      /// </summary>
      if (_loopRun is { Engaged: true } || _countingIn != null || _sectionLaunch != null || _pendingNavigations > 0)
        return;

      /// <summary>
      /// The launch counts on Reaper's play clock.
      /// </summary>
      if (Midi is not { } midi || !midi.ReceivedRecently(2d))
        return;

      if (midi.PositionSeconds is not { } at)
        return;

      if (SectionSeconds(queuedMarker, song) is not { } jumpSeconds)
        return;

      var spans = SectionSpans(song);
      var index = spans.FindLastIndex(s => at >= s.Start - 0.005d);
      if (index < 0)
        return;

      var end = spans[index].End;
      // When the queued section is next in line anyway, no jump is sent. The queue just clears
      // once the song reaches its start.
      if (index + 1 < spans.Count && spans[index + 1].Marker == queuedMarker)
      {
        /// <summary>
        /// The queued section comes next anyway: the queue clears once the song reaches it.
        /// </summary>
        if (at >= end - 0.005d)
          QueuedSection = null;
        return;
      }

      /// <summary>
      /// Already in the queued section: nothing to launch.
      /// </summary>
      if (spans[index].Marker == queuedMarker)
      {
        QueuedSection = null;
        return;
      }

      // The boundary being left is the next section's start, or the song's end after the last
      // section.
      var boundaryOnBarLine = index + 1 < spans.Count
        ? SectionOnBarLine(spans[index + 1].Marker, song) : EndsOnBarLine(song);
      // When the current section ends on a bar line and the queued section starts on one, the seek
      // goes out in the last half bar. With 2 s bars and an end at 64 s, it fires for 63 <= at <
      // 64.
      if (boundaryOnBarLine && SectionOnBarLine(queued.Marker, song))
      {
        /// <summary>
        /// Both ends on a bar line: the jump goes out in the last half bar before the end.
        /// </summary>
        if (at < end - midi.SecondsPerBar / 2 || at >= end)
          return;

        QueuedSection = null;

        ShowLog.Line("·  Section handover on the bar");
        _hasDrivenQuantization = true;

        SetSectionLaunch((queuedMarker, jumpSeconds, true));
        var actions = CancelArmedSongEndKeys();
        actions.Add(ReaperAction.SmoothSeek(true));
        actions.Add(ReaperAction.Seek(jumpSeconds));
        SendLoop(actions);
        return;
      }

      // Off the grid, nothing happens until the playhead is within BarTolerance of the section
      // end.
      if (at < end - BarTolerance)
        return;

      QueuedSection = null;

      ShowLog.Line("·  Section end off the bar line: stop, then the queued section");

      /// <summary>
      /// Off the grid: stop, then start again from the queued section, which the song's first
      /// section does as the song's start.
      /// </summary>
      var back = ArrangementSections(song).FirstOrDefault()?.Id == queuedMarker;
      var stopKeys = ReleaseKeys();
      stopKeys.Add(ReaperAction.Stop());
      SendDriving(stopKeys);

      // IsPlaying is cleared before StartPlayback so playback starts fresh from the cue.
      IsPlaying = false;

      // The stopped cue is set only for StartPlayback and then restored, so an off-grid handover
      // does not overwrite the cue the user set.
      var cued = _cuedSection;
      CuedSection = back ? null : new SectionMark(song.Id, queuedMarker);

      StartPlayback();

      /// <summary>
      /// The cue held before the launch comes back.
      /// </summary>
      CuedSection = cued;
    }
    #endregion
  }
}
