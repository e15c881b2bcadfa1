using System;
using VelteVo.Reaper.Reaper;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using VelteVo.Reaper.Model;
using System.Threading.Tasks;
using VelteVo.Reaper;

namespace VelteVo.Reaper.Core
{
	public sealed partial class SongStore : Observable
	{
		/// <summary>
		/// The section a fresh locate was ordered for, held until the playhead is where the order puts
		/// it. These are the same decision: going to a section is a jump, so there is no node to land
		/// on, so REAPER's own playhead is compared instead.
		/// </summary>
		int? _pendingSectionLocate;

		void FollowPlayhead()
		{
			if (Scanning || _pendingNavigations > 0 || DateTime.UtcNow < _followSuppressedUntil)
				return;
			if (Midi?.PositionClocks is not int clocks) return;
			// While stopped, the row follows REAPER only when the app is in the background.
			if (!IsPlaying && AppActivation.IsActive) return; // VelteVo only watches an external playhead

			if (CountingIn is not null)
			return; // a count-in puts the playhead on clock 0 before the region starts

			if (IsPlaying && _loopRun is not null)
				return; // a marker loop sits outside every region and would yank the row away

			if (clocks == _lastFollowedClocks) return;
			// Recorded before the guards below, so a position they turn away is not weighed again
			// until the playhead moves.
			_lastFollowedClocks = clocks;

			if (SongIndexAtClocks(clocks) is not int i || i == CurrentIndex) return;
			if (_pendingLaunch is not null) return; // the sweetener weighing up a fire it has not done yet
			if (WithinBoundaryBar()) return; // still inside the song already called
			if (StopAtEndDue()) return; // the listener's hold is up and REAPER has stopped where a song does
			if (ListenerHoldsAtArmedEnd()) return; // ... and the barrier holds it where that window began
			if (PlayheadInsidePlayingSong()) return; // only a song the app started this run may end itself
			var moved = IsPlaying && _loopRun is null;
			if (moved && QueuedSongId is { } queued && IndexOf(queued) == i)
			{
				ShowLog.Line("·  Queue spent: ran on into " + ShowLog.Name(i));
				QueuedSongId = null;
			}
			ShowLog.Line("·  The playhead is in " + ShowLog.Name(i) + " — the row follows");
			CurrentIndex = i;
			if (moved) EnteredSongWhilePlaying(Songs[i]);
		}

		bool ListenerHoldsAtArmedEnd()
		{
			if (!PairingGate.IsGating || !IsPlaying) return false;
			if (_handover is not null) return false; // the listener hands over its own end
			if (!_stopAtEndArmed || _armedEndSeconds is not double end) return false;
			if (Midi?.PositionSeconds is not double seconds) return false;
			// The window closes half a bar past the armed end, and never sooner than 0.25 s past
			// it. With 2 s bars and an end at 120 s it closes at 121 s.
			return seconds >= end - LoopEnter
				&& seconds < end + Math.Max(Midi.SecondsPerBar, 0.5) / 2;
		}

		/// <summary>
		/// The listener's moment: the row is sent and REAPER is on its way. Nothing that used to
		/// follow REAPER may now choose its way around — the queue is the telling, its row must
		/// not be erased, and no state machine is left to be driven. What was voiced is the
		/// broadcast and the voicing: what the operator is looking at and hearing now.
		/// </summary>
		void EnteredSongWhilePlaying(Song song)
		{
			// Steps run in this order: hand over, reset the run, then release, loop and end keys
			// go out together in one send.
			SongLaunchTakesOver();
			ResetPlaybackRun();
			var keys = ReleaseKeys();
			// With no live position, the loop is armed from the song's own start.
			keys.AddRange(ArmLoopKeys(song, Midi?.PositionSeconds ?? SongStartSeconds(song)));
			keys.AddRange(ArmSongEndKeys(song));
			SendLoop(keys);
			ArmEndForQueue();
		}

		/// <summary>
		/// A driving send's own ticket, weighted into the same stack as every other sender. The
		/// app sets the transport one way and the script's mirror echoes it back; for a while
		/// after a send that echo is the app's own words, not the performer's.
		/// </summary>
		public void SuppressMirroring(double seconds = 0.4)
		{
			var until = DateTime.UtcNow.AddSeconds(seconds);
			// This only extends the window, so overlapping sends keep the latest deadline.
			if (until > _followSuppressedUntil) _followSuppressedUntil = until;
		}

		/// <summary>
		/// The app sending a command that matters — delivered even with REAPER's main window
		/// covered, and fenced against a thousand hand-spun encoders by the bin's own window.
		/// </summary>
		void SendDriving(IReadOnlyList<ReaperAction> keys, Action? onLanded = null)
		{
			if (keys.Count == 0) return;
			_drivingSends++;
			var ticket = BeginSend(keys);
			_pendingNavigations++;
			ReaperController.Send(keys, ErrorReporter(ticket), () =>
			{
				FinishSend(ticket);
				onLanded?.Invoke();
				// Clamped so an extra completion cannot drive the count below zero.
				_pendingNavigations = Math.Max(0, _pendingNavigations - 1);
				// Hold the window open past REAPER's last position packets from this change, so
				// the follower can't yank CurrentIndex back and flip a gated REAPER into a song.
				if (_pendingNavigations == 0)
				{
					_followSuppressedUntil = DateTime.UtcNow.AddSeconds(0.35);
					// A pending row jump takes precedence; a section locate runs only when no row
					// jump is waiting.
					if (_pendingNavTarget is null && _pendingSectionLocate is int target)
					{
						_pendingSectionLocate = null;
						LocateToSection(target);
					}
					else if (_pendingNavTarget is int nav)
					{
						_pendingNavTarget = null;
						// The row target is cleared even if the transport is playing by now, so
						// that jump is dropped rather than kept for later.
						if (!IsPlaying)
						{
							SyncMarkerIfLive();
							Go(nav);
						}
					}
				}
			});
		}

		void SyncCurrentFromPosition()
		{
			if (Midi?.PositionClocks is int clocks && SongIndexAtClocks(clocks) is int i)
				CurrentIndex = i;
			SyncMarkerFromPosition();
		}

		/// <summary>Index of the song a playhead at <paramref name="clocks"/> falls into, when exactly one does; a boundary instant reads as the previous song.</summary>
		int? SongIndexAtClocks(int clocks)
		{
			int? found = null;
			var foundAt = int.MinValue;
			for (var i = 0; i < Songs.Count; i++)
			{
				var song = Songs[i];
				if (CurrentMode == Mode.Show && !song.Enabled) continue; // The Show doesn't step into skipped rows
				// A song counts once its start is no more than 2 clocks past the playhead, and the
				// latest such start wins. With starts at 0, 960 and 1920, a playhead at 958
				// already reads as the song at 960. Songs without a start frame are never matched.
				if (SongStartFrames(song) is not int frame || frame > clocks + 2) continue;
				// On equal starts the current row wins if it is among them; otherwise the first in
				// list order keeps the slot.
				if (found is not null && frame <= foundAt)
				{
					if (frame != foundAt) continue; // a later song begins here too: let it win
					if (i != CurrentIndex) continue; // tie: prefer where we already think we are
				}
				found = i;
				foundAt = frame;
			}
			return found;
		}

		/// <summary>
		/// True when REAPER has sent a position packet lately and the playhead has moved since the
		/// marker was last synced from it.
		/// </summary>
		bool HasLivePosition => Midi is { } r && r.ReceivedRecently(2) && r.PositionClocks is int c && c != _lastSyncedPosition;

		void SyncMarkerIfLive()
		{
			if (HasLivePosition) SyncMarkerFromPosition();
		}

		/// <summary>Marker whose region a playhead at <paramref name="clocks"/> falls into, when one does.</summary>
		int? MarkerNumberAtClocks(int clocks)
		{
			int? found = null;
			var foundAt = int.MinValue;
			foreach (var (number, position) in MarkerPositions)
			{
				if (position <= clocks + 2 && (found is null || position > foundAt))
				{
					found = number;
					foundAt = position;
				}
			}
			return found;
		}

		/// <summary>
		/// Reads from REAPER's play cursor which marker the playhead is in, and whether it has
		/// already moved past that marker's start.
		/// </summary>
		void SyncMarkerFromPosition()
		{
			if (Midi?.PositionClocks is not int clocks || MarkerPositions.Count == 0
				|| MarkerNumberAtClocks(clocks) is not int number)
			{
				_currentMarker = null;
				_playheadPast = false;
				return;
			}
			// Updated only when a marker is found, so with no match HasLivePosition stays true for
			// the same position.
			_lastSyncedPosition = clocks;
			_currentMarker = number;
			// Past means more than 2 clocks beyond the marker's start. A marker missing from the
			// map compares with the playhead itself, which reads as not past.
			_playheadPast = clocks > (MarkerPositions.TryGetValue(number, out var position) ? position : clocks) + 2;
		}

		/// <summary>Next Studio row after <paramref name="index"/>, in running order; null at the end.</summary>
		int? NextPlayableIndex(int index)
		{
			for (var i = index + 1; i < Songs.Count; i++)
				if (Songs[i].Enabled && !Songs[i].IsNoteRow) return i;

			return null;
		}

		/// <summary>Previous Studio row before <paramref name="index"/>, in running order; null at the start.</summary>
		int? PrevPlayableIndex(int index)
		{
			for (var i = index - 1; i >= 0; i--)
				if (Songs[i].Enabled && !Songs[i].IsNoteRow) return i;

			return null;
		}

		int? FirstPlayableIndex()
		{
			for (var i = 0; i < Songs.Count; i++)
				if (Songs[i].Enabled && !Songs[i].IsNoteRow) return i;

			return null;
		}

		/// <summary>
		/// A null index is never last.
		/// </summary>
		bool IsLastPlayable(int? index) => index is int i && NextPlayableIndex(i) is null;

		/// <summary>Queue stepping and the transport: disabled song rows belong to the Show only.</summary>
		int? NextNavIndex(int index)
		{
			// Studio mode includes disabled rows; note rows are skipped in every mode.
			if (CurrentMode == Mode.Show) return NextPlayableIndex(index);
			for (var i = index + 1; i < Songs.Count; i++)
				if (!Songs[i].IsNoteRow) return i;
			return null;
		}

		int? PrevNavIndex(int index)
		{
			if (CurrentMode == Mode.Show) return PrevPlayableIndex(index);
			for (var i = index - 1; i >= 0; i--)
				if (!Songs[i].IsNoteRow) return i;
			return null;
		}

		int? FirstNavIndex()
		{
			if (CurrentMode == Mode.Show) return FirstPlayableIndex();
			for (var i = 0; i < Songs.Count; i++)
				if (!Songs[i].IsNoteRow) return i;
			return null;
		}

		int? LastNavIndex()
		{
			for (var i = Songs.Count - 1; i >= 0; i--)
				if (!Songs[i].IsNoteRow && (CurrentMode != Mode.Show || Songs[i].Enabled)) return i;
			return null;
		}

		public void MoveToFirstSong()
		{
			if (FirstNavIndex() is int i && !IsPlaying)
				MoveSelection(i);
		}

		public void MoveToLastSong()
		{
			if (LastNavIndex() is int i && !IsPlaying)
				MoveSelection(i);
		}

		/// <summary>Steps to the next song, or — while playing — queues it to start when the current one ends.</summary>
		public void Next()
		{
			if (PlannedStart is not null) return; // boundary already called: the line holds until then
			if (IsPlaying)
			{
				// While paired and listening, stepping is refused during playback.
				if (Pairing.Shared.IsListening) return;
				QueueStep(+1);
				SendQueueState();
				return;
			}
			var i = CurrentIndex is { } c ? NextNavIndex(c) : FirstNavIndex();
			if (i is int next) MoveSelection(next);
		}

		public void Previous()
		{
			if (PlannedStart is not null) return; // boundary already called: the line holds until then
			if (IsPlaying)
			{
				if (Pairing.Shared.IsListening) return;
				QueueStep(-1);
				SendQueueState();
				return;
			}
			// With no current row, Previous also goes to the first row.
			var i = CurrentIndex is { } c ? PrevNavIndex(c) : FirstNavIndex();
			if (i is int prev) MoveSelection(prev);
		}

		void MoveSelection(int index)
		{
			if (PlannedStart is not null) return;// the boundary is called and the program must hold
			// Only a false answer from the pairing send stops the move; the selection is not
			// touched in that case.
			if (Pairing.Shared.Send(new PairAction(PairActionKind.Select, index)) == false) return;
			// The unsigned cast rejects negative indexes in the same comparison.
			if ((uint) index >= (uint) Songs.Count) return;
			CurrentIndex = index;
			if (_pendingNavigations == 0)
			{
				SyncMarkerIfLive(); // anything listening between clicks resumes from where it was left
				Go(index);
			}
			else
			{
				_pendingNavTarget = index; // jump when the wire is clear, instead of cueing its neighbour
			}
			// REAPER restarts the song's count-in or playlist run from its top when only its loop changes under
			// a cursor already at a start, so revision the songs ahead behind it.
			SendPositionAfterRowChange();
		}

		/// <summary>
		/// Halts the transport without repositioning — current stays, the playhead stops where it
		/// was. Used when a queued song is being cancelled: the queued row must vanish, but the
		/// playhead wasn't armed for anything until the operator picks the next row. Songs only;
		/// the Show keeps its single entry point.
		/// </summary>
		void StopForQueue()
		{
			StopInPlace();
		}

		void StopInPlace()
		{
			var keys = ReleaseKeys();
			// Stop is added only while playing and when REAPER has not already stopped by itself.
			if (IsPlaying && !_dawStoppedItself) keys.Add(ReaperAction.Stop());
			SendDriving(keys);
			IsPlaying = false;
			_playheadPast = true;
		}

		/// <summary>
		/// Stops, hands the playhead back to where the song's marker is, and selects that song —
		/// so clicking Stop always lands the operator on the selected song, not wherever REAPER's
		/// transport happened to drift to while playing. Only REAPER's wall clock hears what
		/// Stop forgot.
		/// </summary>
		void StopAndRecue()
		{
			if (CurrentSong is not { } song)
			{
				if (IsPlaying) { SendDriving(new[] { ReaperAction.Stop() }); IsPlaying = false; }
				return;
			}
			var actions = ReleaseKeys();
			if (IsPlaying) actions.Add(ReaperAction.Stop());
			// A cued marker takes precedence over the song's own marker or region.
			if (CuedMarker(song) is int cue) actions.Add(ReaperAction.GoToMarker(cue)); else actions.AddRange(NavigationKeys(song));
			SendDriving(actions);
			IsPlaying = false;
			_currentMarker = song.Marker;
			_playheadPast = false;
		}

		/// <summary>
		/// Diagnostic: asks REAPER to write the link's handshake and activity state to VelteVo's
		/// log (a History entry). Harmless anywhere.
		/// </summary>
		public void DumpLinkState()
		{
			ReaperController.DumpLinkState(message => LastError = message);
		}

		public async Task<LinkVerdict> VerifyLinkAsync()
		{
			if (Midi is not { } midi) return LinkVerdict.NoScript;
			midi.Start();

			var deadline = DateTime.UtcNow.AddSeconds(4);
			while (DateTime.UtcNow < deadline)
			{
				// The first packet inside the 4 s window decides the result: the probe's reply
				// gives Working or BrokenReply. If no packet arrives, the result is NoScript.
				if (midi.ReceivedRecently())
					return await midi.ProbeOscAsync() ? LinkVerdict.Ok : LinkVerdict.NoOsc;
				// Polls every 100 ms. Resuming on the captured context keeps the loop on the WPF
				// dispatcher thread.
				await Task.Delay(100).ConfigureAwait(true);
			}
			return LinkVerdict.NoScript;
		}

		void Go(int index, bool sending = true)
		{
			if ((uint) index >= (uint) Songs.Count) return;
			if (HasLivePosition) SyncMarkerFromPosition();
			else if (index == 0) _currentMarker = null; // never driven: the first song's home is its own marker

			var song = Songs[index];
			var marker = song.Marker;
			var startedPlaying = IsPlaying;
			// With no cued section this is also true, so any pending section locate is dropped on
			// every Go.
			var cueingElsewhere = _cuedSection?.Song != song.Id;
			if (cueingElsewhere)
			{
				// A cued section belongs to the song it was carved from; reselect and that
				// cue is nothing, so it lets go — and what was queued to take its place lets go
				// with it, in the same breath, so nothing is made to follow a section that is gone.
				CuedSection = null;
				_pendingSectionLocate = null;
			}

			var actions = ReleaseKeys();
			if (startedPlaying && !_dawStoppedItself)
				actions.Add(ReaperAction.Stop());

			actions.AddRange(NavigationKeys(Songs[index]));
			// With sending false, only the local state is moved and nothing goes to REAPER.
			if (sending) SendDriving(actions);

			CurrentIndex = index;
			_currentMarker = marker;
			_playheadPast = false;
			IsPlaying = false;
			// Both are taken from the pre-jump position, so neither the follower nor
			// HasLivePosition acts on it until a fresh position arrives.
			_lastSyncedPosition = Midi?.PositionClocks;
			_lastFollowedClocks = Midi?.PositionClocks;
		}

		static List<ReaperAction> NavigationKeys(Song song) => song.Kind == SongKind.Region
			? new() { ReaperAction.GoToRegion(song.Marker) }
			: new() { ReaperAction.GoToMarker(song.Marker) };

		/// <summary>The whole of the show's look in one hand.</summary>
		public sealed record AppState(List<Song> Songs, AppearanceSnapshot Appearance,
			Dictionary<int, string>? SectionNames = null, Dictionary<int, string>? SectionColors = null,
			Dictionary<string, SectionLyrics>? Lyrics = null);

		/// <summary>The span REAPER is playing as a loop, with its own seconds — the overhang is measured on the boundary, never derived from the clock.</summary>
		public readonly partial record struct LoopRun(Guid SongId, int Index, double StartSeconds, double EndSeconds, bool Engaged);

		static readonly TimeSpan RecoveryInterval = TimeSpan.FromSeconds(20);
		static readonly TimeSpan EditorUndoGrouping = TimeSpan.FromSeconds(1.5);
		static readonly TimeSpan PlaybackTickInterval = TimeSpan.FromMilliseconds(50);
		/// <summary>
		/// Thirty ticks a second, about 33.3 ms apart.
		/// </summary>
		static readonly TimeSpan ProgressTickInterval = TimeSpan.FromSeconds(1.0 / 30);
	}
}
