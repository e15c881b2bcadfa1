/*
 * Holds the value records used for pairing: a playback state snapshot, a peer's name, host, port
 * and last-seen time, and a set of callbacks that read, change and follow that state.
 */
namespace VelteVo;

/// <summary>
/// Only the first four values are required; the rest default to false, zero or null.
/// </summary>
public readonly record struct PairState(
    double Age,
    int? Index,
    bool Playing,
    double? Position,
    bool Show = false,
    bool Queuing = false,
    double StaleBy = 0,
    bool? Transport = null,
    int? Queued = null,
    bool? Metronome = null);

public sealed record PairPeer(string Name, string? Edition, string Host, int Port, DateTime LastSeen);

/// <summary>
/// ExportShow, ImportShow and UpdateShow may be null but must still be passed; only the last five
/// parameters can be omitted.
/// </summary>
public sealed record PairingHooks(
    Func<PairState> State,
    Action<PairAction> Perform,
    Action<PairState> Adopt,
    Func<(string Title, byte[] Bytes)?>? ExportShow,
    Action<string, byte[], bool>? ImportShow,
    Action<byte[]>? UpdateShow,
    Func<bool> Settled,
    Action<bool, bool> Follow,
    Action<bool, int?, double?, double> Reconcile,
    Action<bool> LinkChanged,
    Action<string>? NameShow = null,
    Action? RejoinedAsMain = null,
    Action? ResendPosition = null,
    Action? PairedAsMain = null,
    Action<bool>? FollowMetronome = null);
