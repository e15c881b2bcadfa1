/*
 * Gives the models a shared change-notification base and defines the named actions with their
 * optional index. Observable raises PropertyChanged under the calling member's name, and its Set
 * assigns and notifies only when the value really differs. PairAction pairs a kind with an index
 * and maps each kind to its wire name. Parse maps that name back, returning null for unknown names
 * and for kinds that need an index when none is given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace VelteVo;

/// <summary>Shared by the models, so every panel's bindings are notified the same way.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter can call Raise() without
    /// naming itself; with no subscribers the null-conditional invoke does nothing.
    /// </summary>
    protected void Raise([CallerMemberName] string property = null) => PropertyChanged?.Invoke(this, new(property));

    /// <summary>The set-and-notify the models inline: true when it changed, so a caller can
    /// re-derive what shares the flag.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string property = null)
    {
        // The default comparer decides equality, so for a reference type without its own Equals
        // only the same instance counts as unchanged; then nothing is raised and the caller gets
        // false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        // The field is written before Raise, so a handler that reads the property back already
        // sees the new value.
        field = value;
        Raise(property);
        return true;
    }
}

/// <summary>An action by its kind and, where it takes one, its index, with the name it is
/// sent under.</summary>
public readonly record struct PairAction(PairActionKind Kind, int Index = -1)
{
    /// <summary>
    /// The three section kinds report an index even at the default -1, so new
    /// PairAction(PairActionKind.CueSection) has HasIndex true while Index is still -1.
    /// </summary>
    public bool HasIndex
        => Index >= 0 || Kind is PairActionKind.CueSection or PairActionKind.QueueSection
            or PairActionKind.PlaySection;

    /// <summary>
    /// A kind missing from this switch throws ArgumentOutOfRangeException instead of yielding a
    /// name.
    /// </summary>
    public string Name => Kind switch
    {
        PairActionKind.Play => "play",
        PairActionKind.PlaySong => "playSong",
        PairActionKind.Stop => "stop",
        PairActionKind.StopInPlace => "stopInPlace",
        PairActionKind.Select => "select",
        PairActionKind.Queue => "queue",
        PairActionKind.CancelQueue => "cancelQueue",
        PairActionKind.LaunchQueued => "launchQueued",
        PairActionKind.ReleaseLoop => "releaseLoop",
        PairActionKind.Mode => "mode",
        PairActionKind.ResetTimer => "resetTimer",
        PairActionKind.Queuing => "queuing",
        PairActionKind.RestartAt => "restartAt",
        PairActionKind.CueSection => "cueSection",
        PairActionKind.QueueSection => "queueSection",
        PairActionKind.CancelSectionQueue => "cancelSectionQueue",
        PairActionKind.LaunchSection => "launchSection",
        PairActionKind.PlaySection => "playSection",
        PairActionKind.CountIn => "countIn",
        PairActionKind.Metronome => "metronome",
        _ => throw new ArgumentOutOfRangeException(),
    };

    /// <summary>
    /// An index is ignored for kinds that take none, so Parse("play", 3) gives Play with Index -1.
    /// A kind that needs one gets null without it, so Parse("queue", null) is null.
    /// </summary>
    public static PairAction? Parse(string name, int? index) => name switch
    {
        "play" => new(PairActionKind.Play),
        "playSong" when index is { } i => new(PairActionKind.PlaySong, i),
        "stop" => new(PairActionKind.Stop),
        "stopInPlace" => new(PairActionKind.StopInPlace),
        "select" when index is { } i => new(PairActionKind.Select, i),
        "queue" when index is { } i => new(PairActionKind.Queue, i),
        "cancelQueue" => new(PairActionKind.CancelQueue),
        "launchQueued" => new(PairActionKind.LaunchQueued),
        "releaseLoop" => new(PairActionKind.ReleaseLoop),
        "mode" when index is { } i => new(PairActionKind.Mode, i),
        "resetTimer" => new(PairActionKind.ResetTimer),
        "queuing" when index is { } i => new(PairActionKind.Queuing, i),
        "restartAt" when index is { } i => new(PairActionKind.RestartAt, i),
        "cueSection" when index is { } i => new(PairActionKind.CueSection, i),
        "queueSection" when index is { } i => new(PairActionKind.QueueSection, i),
        "cancelSectionQueue" => new(PairActionKind.CancelSectionQueue),
        "launchSection" => new(PairActionKind.LaunchSection),
        "playSection" when index is { } i => new(PairActionKind.PlaySection, i),
        "countIn" when index is { } i => new(PairActionKind.CountIn, i),
        "metronome" when index is { } i => new(PairActionKind.Metronome, i),
        _ => null,
    };
}
