using System;
using System.Collections.Generic;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Core;

/// <summary>
/// The song library.
/// </summary>
public sealed partial class SongStore : Observable
{
    public enum Mode { Check, Show }

    /// <summary>
    /// How the player's controls are wired up inside REAPER.
    /// </summary>
    public enum LinkVerdict
    {
        /// <summary>Wired correctly.</summary>
        Ok,
        /// <summary>The song's cues are not installed.</summary>
        NoScript,
        /// <summary>Nothing is listening for OSC.</summary>
        NoOsc,
    }

    /// <summary>What the user chose to do with an unsaved library.</summary>
    public enum DiscardAnswer { Save, Discard, Cancel }

    private sealed class ScanResult
    {
        public List<string> Orphaned { get; set; } = new();
    }

    /// <summary>
    /// What one Scan import would land, settled first so it can be reverted whole.
    /// </summary>
    private sealed class PendingScanImport
    {
        public int Markers { get; set; }
        public List<(int index, Song New)> Additions { get; set; } = new();
        public ScanResult Result { get; set; } = new();
    }

    /// <summary>
    /// This is a class, so every holder of one ticket sees the same HadWork and Failed flags.
    /// </summary>
    private sealed class SendTicket
    {
        public bool HadWork;
        public bool Failed;
    }

    /// <summary>
    /// The song is passed by ref so the setter can write back through the caller's variable.
    /// </summary>
    private delegate void FlagSetter(ref Song song, bool value);

    /// <param name="Number">A setlist marker number, or NOT_FOUND when the setlist refers to a named marker itself.</param>
    /// <param name="Name">The named marker the setlist refers to, when the setlist locator is by name rather than number.</param>
    /// <param name="Beats">Where the locator sits, in beats.</param>
    /// <param name="End">Where a region on the setlist ends; null for a point.</param>
    public readonly record struct SetlistLocator(int Number, string Name, double Beats, double? End = null)
    {
        /// <summary>
        /// A zero or negative End still counts as a region; only a null End marks a point.
        /// </summary>
        public bool IsRegion => End is not null;
    }

    private struct PendingLaunch
    {
        public int Index;
        public int Marker;
    }

    /// <summary>
    /// This is a mutable struct, so setting Sent or RunsOn on a copy leaves the stored handover
    /// unchanged until the copy is written back.
    /// </summary>
    private struct Handover
    {
        public Guid SongId;
        public int TargetIndex;
        public int TargetMarker;
        public double TargetStart;
        public double EndSeconds;
        public double BarSeconds;
        public bool ViaRegion;
        public bool Sent;
        /// <summary>
        /// REAPER's copy of the outgoing song is running right now.
        /// </summary>
        public bool RunsOn;
        /// <summary>
        /// The outgoing song was still waiting for its own start cue when the next one was asked for.
        /// </summary>
        public bool QueueWaits;
    }

    /// <summary>
    /// A loop launch waiting its turn.
    /// </summary>
    private struct QueuedLoopLaunch
    {
        /// <summary>Song seconds the full playthrough runs to.</summary>
        public double EndSeconds;
        /// <summary>Length of a bar, in seconds.</summary>
        public double BarSeconds;
        /// <summary>Its first playthrough is under way.</summary>
        public bool Sent;
    }

    /// <summary>A section of a song, identified by its marker.</summary>
    public readonly record struct SectionMark(Guid Song, int Marker);

    /// <summary>How the end of the whole setlist is defined.</summary>
    public enum SetlistEndKind { Locator, None, NoBackingTrack }
}
