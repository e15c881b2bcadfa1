/*
 * Lets two running copies on one network find each other and work as a pair, with one driving its
 * DAW (the main) and the other following it. Once a second each copy broadcasts a UDP beacon with
 * its edition, TCP port and name. Heard copies go into the peer list, and the remembered partner
 * is dialled again. One TCP link then carries newline-terminated JSON messages. On opening, both
 * sides exchange a "hello" that settles the roles. After that the main forwards actions, Show data
 * and pinged playback state, and the listener applies them through the hooks inside Quietly, so
 * nothing is echoed back. Socket loops hand every client, packet and message to the dispatcher,
 * and the partner and remembered role persist through Defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace VelteVo;

/// <summary>VelteVo discovering its other running copy on the same network,
/// and lining the two up: one VelteVo is the main DAW, the other is the
/// listener, whose DAW follows the main's.<br/>
/// Each copy remembers its role and its partner (<c>Defaults</c>), so the
/// next pairing takes the remembered roles back; only without a remembered
/// role do the action ages and the names break the tie.<br/>
/// Copies announce themselves by UDP broadcast and talk over TCP in
/// compact JSON lines.
/// </summary>
public sealed class Pairing : Observable
{
    /// <summary>
    /// The single instance; the constructor is private, so every caller shares this one pairing
    /// state.
    /// </summary>
    public static readonly Pairing Shared = new();

    public const int BeaconPort = 47431;
    const string EnabledKey = "veltevo.pairing.enabled.v1";
    const string PartnerKey = "veltevo.pairing.partner.v1";
    /// <summary>
    /// Stored as a bool; a missing key means no role is remembered, which is why the constructor
    /// checks Has before reading it.
    /// </summary>
    const string RoleKey = "veltevo.pairing.wasMain.v1";

    /// <summary>
    /// Field initializers run before this body, so LocalName and _ui are already set when
    /// StartNetwork runs here for a copy that was left enabled.
    /// </summary>
    Pairing()
    {
        _lastPairedName = Defaults.String(PartnerKey);
        _rememberedMain = Defaults.Has(RoleKey) ? Defaults.Bool(RoleKey) : null;
        _enabled = Defaults.Bool(EnabledKey);
        if (_enabled) StartNetwork();
    }
    /// <summary>
    /// The environment variable overrides the machine name. Two copies on one machine need
    /// different names: Heard drops beacons carrying this copy's own name, and ordinal name
    /// comparison breaks role and dialling ties.
    /// </summary>
    public readonly string LocalName = Environment.GetEnvironmentVariable("VelteVo_PAIR_NAME")
        ?? Environment.MachineName;

    /// <summary>
    /// Captured once at construction; falls back to the constructing thread's dispatcher when there
    /// is no application object.
    /// </summary>
    readonly Dispatcher _ui = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
    PairingHooks? _hooks;
    string _edition = string.Empty;
    /// <summary>
    /// MinValue makes the action age enormous until the first action, and every reader caps that
    /// age at 1e9 seconds.
    /// </summary>
    DateTime _lastActionAt = DateTime.MinValue;
    /// <summary>
    /// A depth counter rather than a flag, so nested Quietly calls stay quiet until the outermost
    /// one returns.
    /// </summary>
    int _quietDepth;
    /// <summary>
    /// Set by Pair and sent as "sync" in the hello; it makes this copy take the main role and is
    /// cleared once that hello is handled.
    /// </summary>
    bool _leadOnPair;
    /// <summary>
    /// Set by Pair when syncing was asked for; after the hello it triggers one full Show send,
    /// picture included.
    /// </summary>
    bool _syncOnPair;
    /// <summary>
    /// Decides the "fresh" flag in the hello and whether the remembered role is still offered; once
    /// set it stays set for the life of the process.
    /// </summary>
    bool _pairedSinceLaunch;
    /// <summary>
    /// Set only when a link that was up is dropped, so the next hello fires RejoinedAsMain instead
    /// of PairedAsMain.
    /// </summary>
    bool _linkWasLost;
    /// <summary>
    /// When the copy with the greater name started waiting for the partner to dial; null when not
    /// waiting.
    /// </summary>
    DateTime? _redialWaitSince;
    /// <summary>
    /// The one current conversation; Received and Closed ignore any other Link, so a replaced link
    /// cannot disturb the state.
    /// </summary>
    Link? _link;

    /// <summary>Whether pairing is on at all — the network, off by default.
    /// With it off neither ears nor mouth open. Chosen in the UI and
    /// remembered.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Set returns false for an unchanged value, so re-assigning the same value neither
            // rewrites Defaults nor restarts the network.
            if (!Set(ref _enabled, value)) return;
            Defaults.Set(EnabledKey, value);
            if (!value)
            {
                _standIn = false;
                BecomeMain(announce: false);
            }
            if (value) StartNetwork(); else StopNetwork();
        }
    }
    bool _enabled;

    /// <summary>The other copies seen on the network.</summary>
    public IReadOnlyList<PairPeer> Peers => _peers;

    public event System.Action? PeersChanged;

    /// <summary>The other copy pairing with, while one is linked.</summary>
    public string? PairedName
    {
        get => _pairedName;
        // IsPaired derives from this field, so its change is raised here as well.
        private set { if (Set(ref _pairedName, value)) Raise(nameof(IsPaired)); }
    }
    string? _pairedName;

    public bool IsPaired => _pairedName != null;

    /// <summary>
    /// Ready alone only means the TCP stream is open; PairedName is set once the peer's hello
    /// arrives, so both together mean a settled pairing.
    /// </summary>
    public bool LinkUp => _link is { Ready: true } && PairedName != null;

    /// <summary>Which of the two this one is: the main drives its DAW, the
    /// listener follows.</summary>
    public bool IsMain
    {
        get => _isMain;
        // IsListening is the negation, so its change is raised alongside.
        private set { if (Set(ref _isMain, value)) Raise(nameof(IsListening)); }
    }
    /// <summary>
    /// Starts as main, so an unpaired copy drives its own DAW.
    /// </summary>
    bool _isMain = true;

    public bool IsListening => !IsMain;

    string? _lastPairedName;
    string? LastPaired
    {
        get => _lastPairedName;
        set
        {
            // A different partner restarts the redial wait in Heard from scratch.
            if (value != _lastPairedName) _redialWaitSince = null;
            _lastPairedName = value;
            // Clearing the partner also clears the remembered role, because that role belongs to
            // the pairing with this partner.
            if (value == null)
            {
                Defaults.Remove(PartnerKey);
                RememberedMain = null;
                return;
            }
            Defaults.Set(PartnerKey, value);
        }
    }

    bool? _rememberedMain;
    bool? RememberedMain
    {
        get => _rememberedMain;
        set
        {
            _rememberedMain = value;
            // Null removes the key, so the constructor reads it back as no remembered role.
            if (value is bool wasMain) Defaults.Set(RoleKey, wasMain);
            else Defaults.Remove(RoleKey);
        }
    }

    /// <summary>Switch the two DAWs' roles: the listener takes the main
    /// role. With the link down this VelteVo becomes the main on the spot
    /// and stands in until the other copy returns (<see cref="_standIn"/>).</summary>
    public void TakeOver()
    {
        // The action time feeds the age compared in the hello and in the both-main check, so
        // pressing SWITCH makes this copy the more recent actor.
        _lastActionAt = DateTime.UtcNow;
        if (_link == null && IsListening)
        {
            _standIn = true;
            ShowLog.Line("·  Pairing: SWITCH with the link down — standing in until the main returns");
        }
        else if (IsListening)
            ShowLog.Line("·  Pairing: SWITCH pressed here");
        // Announcing sends "role" only when the role actually changed and the link is ready; the
        // peer answers that by listening.
        BecomeMain(announce: true);
    }

    /// <summary>A main that took over while the link was down.</summary>
    bool _standIn;

    /// <summary>
    /// Consecutive pings in which both copies claimed the main role; any other ping resets it to
    /// zero.
    /// </summary>
    int _bothMainStrikes;

    /// <summary>
    /// Pings within three seconds of a hello are not counted as both-main, which gives the roles
    /// just settled time to reach the peer.
    /// </summary>
    DateTime _rolesSettledAt = DateTime.MinValue;

    /// <summary>
    /// Releases the gate and stops following before logging. The role is remembered only while
    /// paired to a remembered partner, so after Unpair (partner cleared) nothing is stored.
    /// </summary>
    void BecomeMain(bool announce)
    {
        bool changed = !IsMain;
        IsMain = true;
        PairingGate.Set(false);
        _hooks?.Follow(false, false);
        if (changed) ShowLog.Line("·  Pairing: this VelteVo is the main");
        if (PairedName != null && LastPaired != null) RememberedMain = true;
        if (announce && changed && _link is { Ready: true } link)
            link.Send(new() { ["a"] = "role", ["main"] = true, ["playing"] = _hooks?.State().Playing ?? false });
    }

    void BecomeListener(bool mainPlaying)
    {
        bool changed = IsMain;
        IsMain = false;
        _standIn = false;
        _hooks?.Follow(true, mainPlaying);
        PairingGate.Set(true);
        if (changed) ShowLog.Line("·  Pairing: this VelteVo is listening; its DAW follows the other one's");
        if (PairedName != null && LastPaired != null) RememberedMain = false;
    }

    /// <summary>
    /// Runs on the dispatcher thread, since ReadLoop marshals every parsed line here.
    /// </summary>
    void Received(Link link, JsonElement message)
    {
        if (link != _link) return; // an old link, closing as the new has arrived
        if (!message.TryGetProperty("a", out var a) || a.GetString() is not { } action) return;
        switch (action)
        {
            case "hello":
            {
                var name = message.TryGetProperty("name", out var n) ? n.GetString() : null;
                if (name is null) break;
                // A second hello on the same link, such as the one Attach sends after an edition
                // change, only refreshes the peer's name and edition and leaves the roles alone.
                bool already = link.PeerName != null;
                link.PeerName = name;
                link.PeerEdition = message.TryGetProperty("edition", out var ed) ? ed.GetString() ?? "" : "";
                if (already) break;
                bool firstPairing = PairedName == null;
                PairedName = name;
                SetLastPaired(name);
                // A hello without "main" counts as the peer claiming the main role.
                bool leads = !message.TryGetProperty("main", out var m) || m.ValueKind != JsonValueKind.False;
                bool peerPlaying = message.TryGetProperty("playing", out var pp) && pp.GetBoolean();
                // A missing age is treated as 1e9 seconds, as if the peer had never acted.
                double age = message.TryGetProperty("age", out var ag) ? ag.GetDouble() : 1e9;
                double selfAge = Math.Min((DateTime.UtcNow - _lastActionAt).TotalSeconds, 1e9);
                bool syncing = message.TryGetProperty("sync", out var sy) && sy.ValueKind == JsonValueKind.True;
                bool peerStandIn = message.TryGetProperty("standIn", out var sv) && sv.ValueKind == JsonValueKind.True;
                bool wasStandIn = _standIn;
                _standIn = false;
                if (_leadOnPair)
                    // Pair-and-sync chosen here: this copy leads.
                    BecomeMain(announce: false);
                else if (syncing)
                    // Pair-and-sync chosen on the other copy: it leads.
                    BecomeListener(peerPlaying);
                else if (wasStandIn && !peerStandIn)
                    BecomeMain(announce: false);
                else if (peerStandIn && !wasStandIn)
                    BecomeListener(peerPlaying);
                else if (leads != IsMain) {
                    // The two disagree about the roles: each keeps its own.
                    if (IsMain) BecomeMain(announce: false);
                    else BecomeListener(peerPlaying);
                }
                else {
                    // A copy already paired since its launch leads a fresh one.
                    if (message.TryGetProperty("fresh", out var fr)
                        && fr.ValueKind is JsonValueKind.True or JsonValueKind.False
                        && (fr.ValueKind == JsonValueKind.True) != !_pairedSinceLaunch) {
                        // Reached only when exactly one side is fresh; the condition compares the
                        // peer's freshness with this copy's. Example: this copy paired earlier, so
                        // its own fresh is false, and the peer sends fresh:true; true != false
                        // holds, so this copy becomes main.
                        if (_pairedSinceLaunch) BecomeMain(announce: false);
                        else BecomeListener(peerPlaying);
                    }
                    // Then the roles both remember from the last pairing.
                    else if (!_pairedSinceLaunch && _rememberedMain is bool wasMain
                        && message.TryGetProperty("wasMain", out var wm)
                        && wm.ValueKind is JsonValueKind.True or JsonValueKind.False
                        && wasMain != (wm.ValueKind == JsonValueKind.True)) {
                        // Used only when neither side has paired since launch and the two remember
                        // opposite roles; each then takes back its own.
                        if (wasMain) BecomeMain(announce: false);
                        else BecomeListener(peerPlaying);
                    }
                    else if (Math.Abs(age - selfAge) > 0.5 ? selfAge < age
                        : string.CompareOrdinal(LocalName, name) < 0)
                        BecomeMain(announce: false);
                    else BecomeListener(peerPlaying);
                }
                // The role just settled is stored for the next launch, whichever rule chose it.
                _pairedSinceLaunch = true;
                RememberedMain = IsMain;
                if (IsListening) {
                    // Age is null until a pong has measured the peer's clock offset, and then this
                    // is 0. A negative age is also clamped to 0.
                    double messageAge = link.Age(message) is { } carried and > 0 ? carried : 0;
                    var state = new PairState(
                        age,
                        message.TryGetProperty("index", out var ix) ? ix.GetInt32() : null,
                        message.TryGetProperty("playing", out var pl) && pl.GetBoolean(),
                        message.TryGetProperty("pos", out var pos) ? pos.GetDouble() : null,
                        message.TryGetProperty("mode", out var mo) && mo.GetInt32() == 1,
                        message.TryGetProperty("queuing", out var qg) && qg.ValueKind == JsonValueKind.True,
                        messageAge,
                        null,
                        null,
                        null);
                    ShowLog.Line("·  Pairing: taking the main’s state");
                    // Adopting inside Quietly keeps the hooks' resulting actions from being sent
                    // straight back to the main.
                    Quietly(() => _hooks?.Adopt(state));
                }
                if (firstPairing) ShowLog.Line($"·  Paired with {name}");
                _rolesSettledAt = DateTime.UtcNow;
                _bothMainStrikes = 0;
                // The gate and the hooks learn the link is up. A main gets PairedAsMain on a first
                // link and RejoinedAsMain after a lost one, never both.
                PairingGate.SetLinkUp(true);
                if (IsListening) _hooks?.LinkChanged(true);
                if (!_linkWasLost && IsMain) _hooks?.PairedAsMain?.Invoke();
                if (_linkWasLost) {
                    _linkWasLost = false;
                    if (IsMain) _hooks?.RejoinedAsMain?.Invoke();
                }
                // The main's queue is taken only within the same edition.
                if (IsListening && link.PeerEdition == _edition
                    && message.TryGetProperty("queued", out var qe) && qe.TryGetInt32(out int queued))
                    Quietly(() => _hooks?.Perform(queued >= 0 ? new(PairActionKind.Queue, queued) : new(PairActionKind.CancelQueue, -1)));
                // After the hello, a pair-and-sync sends the full Show. A main that did not press
                // Pair sends an update. The copy that pressed Pair without sync sends nothing.
                bool leadBefore = _leadOnPair;
                _leadOnPair = false;
                if (_syncOnPair) { _syncOnPair = false; SendShow(update: false); }
                else if (IsMain && !leadBefore) SendShow(update: true);
                break;
            }
            case "show":
            {
                string? showName = message.TryGetProperty("name", out var n) ? n.GetString() : null;
                string? data = message.TryGetProperty("data", out var d) ? d.GetString() : null;
                if (showName == null || data == null) break;
                byte[] bytes;
                // Data that is not valid base64 drops the whole message.
                try { bytes = Convert.FromBase64String(data); }
                catch { break; }
                bool update = message.TryGetProperty("update", out var u) && u.ValueKind == JsonValueKind.True;
                if (!update) ShowLog.Line($"·  Pairing: the Show “{showName}” arrived from {PairedName ?? "peer"}");
                else {
                    // The same Show again: only its name may have changed.
                    if (_lastReceivedShow != null && bytes.AsSpan().SequenceEqual(_lastReceivedShow)) {
                        Quietly(() => _hooks?.NameShow?.Invoke(showName));
                        break;
                    }
                    ShowLog.Line($"·  Pairing ← Show update ({bytes.Length} bytes)");
                }
                // Stored before the edition check; if the switch is refused it is forgotten again,
                // so the next arrival is not mistaken for a mere rename.
                _lastReceivedShow = bytes;
                bool switched = false;
                string? their = message.TryGetProperty("edition", out var e) ? e.GetString() : null;
                if (their != null) link.PeerEdition = their;
                // A refused or missing switcher leaves this copy on its own edition and ignores
                // the Show.
                if (their != null && their != _edition) {
                    // The edition's own switcher decides whether it can switch.
                    if (!Quietly(() => EditionSwitcher?.Invoke(their) ?? false)) { ForgetReceivedShow(); break; }
                    switched = true;
                }
                // A full Show makes this copy the listener, keeping its current playing state. An
                // update does not change the role.
                if (!update) BecomeListener(_hooks?.State().Playing ?? false);
                Quietly(() => {
                    if (update) _hooks?.NameShow?.Invoke(showName);
                    // An update keeps this copy's own background picture.
                    if (update) _hooks?.UpdateShow(KeepingOwnPicture(bytes, _hooks?.ExportShow()?.Item2));
                    else _hooks?.ImportShow(showName, bytes, !switched);
                    if (message.TryGetProperty("mode", out var mo)) _hooks?.Perform(new(PairActionKind.Mode, mo.GetInt32()));
                    if (message.TryGetProperty("queuing", out var qg)) _hooks?.Perform(new(PairActionKind.Queuing, qg.ValueKind == JsonValueKind.True ? 1 : 0));
                });
                break;
            }
            case "role":
                // Only a peer that announces itself as main makes this copy listen; other role
                // messages are ignored.
                if (!message.TryGetProperty("main", out var main) || main.ValueKind != JsonValueKind.True) break;
                BecomeListener(message.TryGetProperty("playing", out var rp) && rp.ValueKind == JsonValueKind.True);
                break;
            case "bye":
                ShowLog.Line($"·  Pairing: {PairedName ?? "peer"} unpaired");
                // Forgetting the partner also forgets the remembered role, and stops Heard from
                // dialling that copy again.
                SetLastPaired(null);
                DropLink();
                BecomeMain(announce: false);
                break;
            case "resend":
                if (IsMain) _hooks?.ResendPosition?.Invoke();
                break;
            case "ping":
                if (message.TryGetProperty("t", out var p))
                    link.Send(new() { ["a"] = "pong", ["t"] = p.GetDouble(), ["r"] = Link.Now() });
                // Both copies believe they are the main: after two such pings
                // the one that acted less recently listens.
                if (IsMain && message.TryGetProperty("main", out var b) && b.ValueKind == JsonValueKind.True
                    && message.TryGetProperty("age", out var pAge) && (DateTime.UtcNow - _rolesSettledAt).TotalSeconds >= 3) {
                    if (++_bothMainStrikes >= 2) {
                        _bothMainStrikes = 0;
                        double own = Math.Min((DateTime.UtcNow - _lastActionAt).TotalSeconds, 1e9);
                        double other = pAge.GetDouble();
                        // Same tie-break as the hello. This copy listens unless it acted more than
                        // half a second more recently, or the ages are that close and its name
                        // sorts first. Example: own 1 s against the other's 20 s keeps this copy
                        // main.
                        if (!(Math.Abs(other - own) > 0.5 ? own < other : string.CompareOrdinal(LocalName, PairedName ?? "") < 0)) {
                            ShowLog.Line("·  Pairing: both were the main — this one listens now");
                            BecomeListener(message.TryGetProperty("playing", out var bp) && bp.ValueKind == JsonValueKind.True);
                            _hooks?.LinkChanged(true);
                        }
                    }
                } else _bothMainStrikes = 0;
                // A ping whose age cannot be measured yet counts as fresh, because a null age
                // reads as 0 here.
                if (IsListening && link.PeerEdition == _edition && message.TryGetProperty("playing", out var pg)
                    && link.Age(message).GetValueOrDefault() <= StaleAfterSeconds) {
                    int? mainIndex = message.TryGetProperty("index", out var mi) ? mi.GetInt32() : null;
                    double? mainPos = message.TryGetProperty("pos", out var mp) ? mp.GetDouble() : null;
                    bool mainPlaying = pg.ValueKind == JsonValueKind.True;
                    // Clamped at zero, so clock skew cannot report a negative lag.
                    double staleBy = Math.Max(0, link.Age(message).GetValueOrDefault());
                    Quietly(() => _hooks?.Reconcile(mainPlaying, mainIndex, mainPos, staleBy));
                }
                if (IsListening && link.PeerEdition == _edition && message.TryGetProperty("metronome", out var mt)
                    && mt.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    _hooks?.FollowMetronome?.Invoke(mt.ValueKind == JsonValueKind.True);
                break;
            case "pong":
                if (message.TryGetProperty("t", out var q) && message.TryGetProperty("r", out var r))
                    link.NoteRoundTrip(q.GetDouble(), r.GetDouble());
                break;
            // Messages from a peer on another edition are dropped. Words PairAction.Parse does not
            // recognise are ignored.
            default:
                // Playback and the controls, one word per action — only
                // within the same edition.
                if (link.PeerEdition != _edition) return;
                int? i = message.TryGetProperty("i", out var iv) ? iv.GetInt32() : null;
                if (PairAction.Parse(action, i) is { } act) {
                    // Dropped only when its age is known and over 1.5 s; an action whose age
                    // cannot be measured yet is performed.
                    if (link.Age(message) is { } atOrigin && atOrigin > StaleAfterSeconds) {
                        ShowLog.Line(FormattableString.Invariant($"·  Pairing ← {act.Name} — {atOrigin:F1} s late, dropped"));
                        break;
                    }
                    ShowLog.Line($"·  Pairing ← {act.Name}{(act.HasIndex ? " " + act.Index : "")}");
                    Quietly(() => _hooks?.Perform(act));
                }
                break;
        }
    }

    void Closed(Link link)
    {
        if (link != _link) return;
        DropLink();
    }

    /// <summary>
    /// Used both for dropping late actions and for skipping the ping's position reconciliation.
    /// </summary>
    const double StaleAfterSeconds = 1.5;

    /// <summary>Switch to the peer's edition and say whether it really
    /// switched.</summary>
    public Func<string, bool>? EditionSwitcher { get; set; }

    /// <summary>
    /// Tick checks this once a second, and the peer pings every second, so about three silent ticks
    /// drop the link.
    /// </summary>
    const double SilenceBeforeDrop = 3;

    public bool StartedForSyncedShow { get; set; }

    /// <summary>
    /// A cache shared by every instance, refreshed by BroadcastAddresses.
    /// </summary>
    static IPAddress[]? _broadcasts;
    static DateTime _broadcastsRead;
    static int _broadcastsAt = -1;
    static bool _watchingNetwork;
    static int _networkChanges;
    /// <summary>
    /// Subscribes once to address changes, counted atomically because the event fires off the
    /// dispatcher thread. The cached list is reread when that count has moved or the list is 30
    /// seconds old.
    /// </summary>
    static IEnumerable<IPAddress> BroadcastAddresses()
    {
        if (!_watchingNetwork)
        {
            _watchingNetwork = true;
            NetworkChange.NetworkAddressChanged += (_, _) => Interlocked.Increment(ref _networkChanges);
        }
        int changed = Volatile.Read(in _networkChanges);
        if (_broadcasts != null && changed == _broadcastsAt
            && (DateTime.UtcNow - _broadcastsRead).TotalSeconds < 30)
            return _broadcasts;
        _broadcasts = ReadBroadcastAddresses().ToArray();
        _broadcastsAt = changed;
        _broadcastsRead = DateTime.UtcNow;
        return _broadcasts;
    }

    /// <summary>The limited broadcast address and each up IPv4 interface's
    /// subnet broadcast.</summary>
    static IEnumerable<IPAddress> ReadBroadcastAddresses()
    {
        // The limited broadcast address is always included; the set removes duplicates when
        // several interfaces share a subnet.
        var addresses = new HashSet<IPAddress> { IPAddress.Broadcast };
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up
                || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                byte[] address = unicast.Address.GetAddressBytes();
                byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                var broadcast = new byte[4];
                for (int i = 0; i < 4; i++)
                    broadcast[i] = (byte)(address[i] | ~mask[i]);
                addresses.Add(new IPAddress(broadcast));
            }
        }
        return addresses;
    }

    /// <summary>The edition this copy runs, and where its Show and queue
    /// can be read and installed: the owning window supplies them.</summary>
    public void Attach(string edition, PairingHooks hooks)
    {
        // The first Attach, with no edition yet, is not a switch. Announce stays silent until an
        // edition is set.
        bool switched = _edition.Length > 0 && _edition != edition;
        _edition = edition;
        _hooks = hooks;
        // A changed edition is announced on a link already open.
        if (switched && _link is { Ready: true } link)
            link.Send(HelloMessage());
    }

    DispatcherTimer? _editTimer;

    /// <summary>The other copy's last Show, by bytes — an update with the
    /// same bytes only renames.</summary>
    byte[]? _lastReceivedShow;

    /// <summary>This copy changed its Show with the other copy listening:
    /// bring it over once the edit settles (a burst of edits is one send).</summary>
    public void NoteShowEdited()
    {
        // Skipped during Quietly, so a Show just imported from the peer is not sent back. Each
        // call replaces the timer, so the send comes 0.5 s after the last edit of a burst.
        if (_quietDepth > 0 || !IsPaired || !IsMain) return;
        _editTimer?.Stop();
        _editTimer = new(DispatcherPriority.Normal, _ui) {
            Interval = TimeSpan.FromSeconds(0.5),
        };
        _editTimer.Tick += (_, _) => {
            _editTimer?.Stop();
            // While the hooks report not settled, the wait restarts for another half second
            // instead of sending.
            if (_hooks?.Settled() == false) { NoteShowEdited(); return; }
            SendShow(update: true);
        };
        _editTimer.Start();
    }

    public void ForgetReceivedShow() => _lastReceivedShow = null;

    void SendShow(bool update)
    {
        // Only the main sends Shows, and only over a ready link.
        if (!IsMain || _link is not { Ready: true } link) return;
        var export = _hooks?.ExportShow();
        if (export is not { Item1: { } name, Item2: { } show }) return;
        // Updates leave out the background picture; the receiver keeps its own through
        // KeepingOwnPicture. A full Show carries it.
        byte[] data = update ? WithoutPicture(show) : show;
        if (!update) ShowLog.Line($"·  Pairing: sending the Show “{name}” to {PairedName ?? "peer"}");
        else ShowLog.Line($"·  Pairing → Show update ({data.Length} bytes)");
        link.Send(new() {
            ["a"] = "show",
            ["name"] = name,
            ["edition"] = _edition,
            ["mode"] = (_hooks?.State().Show ?? false) ? 1 : 0,
            ["queuing"] = _hooks?.State().Queuing ?? false,
            ["data"] = Convert.ToBase64String(data),
            ["update"] = update,
        });
    }

    /// <summary>The Show without its background picture.</summary>
    internal static byte[] WithoutPicture(byte[] data)
    {
        try
        {
            // Bytes that are not a JSON object, or that have no background picture under
            // appearance, come back untouched; invalid JSON throws JsonException and is returned
            // as is.
            if (JsonNode.Parse(data) is not JsonObject root
                || root["appearance"] is not JsonObject appearance
                || !appearance.ContainsKey("backgroundImage"))
                return data;
            appearance.Remove("backgroundImage");
            return JsonSerializer.SerializeToUtf8Bytes(root);
        }
        catch (JsonException)
        {
            return data;
        }
    }

    /// <summary>The received Show, carrying this copy's own background
    /// picture where it has one.</summary>
    internal static byte[] KeepingOwnPicture(byte[] data, byte[]? own)
    {
        // With no Show of its own, or no picture in it, the received bytes are used as they are.
        // Received data without an appearance object is also returned unchanged.
        if (own == null) return data;
        try
        {
            if (JsonNode.Parse(own) is not JsonObject ownRoot
                || ownRoot["appearance"] is not JsonObject ownAppearance
                || ownAppearance["backgroundImage"] is not { } picture
                || JsonNode.Parse(data) is not JsonObject root
                || root["appearance"] is not JsonObject appearance)
                return data;
            // A JsonNode can belong to one parent only, so the picture is detached from this
            // copy's tree before it is attached to the received one.
            ownAppearance.Remove("backgroundImage");
            appearance["backgroundImage"] = picture;
            return JsonSerializer.SerializeToUtf8Bytes(root);
        }
        catch (JsonException)
        {
            return data;
        }
    }

    /// <summary>An action taken on this copy: the main sends it on; the
    /// listener refuses what only the main may do.</summary>
    public bool Send(PairAction action)
    {
        // Inside Quietly the action came from the peer: it is allowed locally and not sent back.
        if (_quietDepth > 0) return true;
        if (IsListening)
        {
            // A listener may still change these four locally, unsent; every other action is
            // refused with false, so its caller does not perform it.
            if (action.Kind is PairActionKind.CancelQueue or PairActionKind.Mode
                or PairActionKind.Queuing or PairActionKind.Metronome)
                return true;
            ShowLog.Line($"·  Pairing: {action.Name} refused — listening (SWITCH to drive this DAW)");
            return false;
        }
        // A main always performs its action (true) and records the time, whether or not a link is
        // up to forward it.
        _lastActionAt = DateTime.UtcNow;
        if (_link is not { Ready: true } link) return true;
        var message = new Dictionary<string, object> { ["a"] = action.Name, ["t"] = Link.Now() };
        if (action.HasIndex) message["i"] = action.Index;
        ShowLog.Line($"·  Pairing → {action.Name}{(action.HasIndex ? " " + action.Index : "")}");
        link.Send(message);
        return true;
    }

    public void AskMainToResend()
    {
        // Only a listener asks, and the main answers through ResendPosition.
        if (IsListening && _link is { Ready: true } link)
            link.Send(new() { ["a"] = "resend" });
    }

    /// <summary>Runs what came from the other copy without sending it back.</summary>
    public void Quietly(Action body)
    {
        // The decrement sits in finally, so an exception from the body cannot leave the pairing
        // stuck quiet.
        _quietDepth++;
        try { body(); }
        finally { _quietDepth--; }
    }

    public T Quietly<T>(Func<T> body)
    {
        _quietDepth++;
        try { return body(); }
        finally { _quietDepth--; }
    }

    public bool IsQuiet => _quietDepth > 0;

    /// <summary>
    /// Remembering the partner first means Heard will redial it later; _leadOnPair makes this copy
    /// take the main role in the coming hello.
    /// </summary>
    public void Pair(PairPeer peer, bool sync)
    {
        SetLastPaired(peer.Name);
        _leadOnPair = true;
        _syncOnPair = sync;
        Connect(peer);
    }

    /// <summary>
    /// Takes the main role before saying goodbye. Once "bye" has been written, or at once when the
    /// link cannot send, the link is dropped on the dispatcher, unless a newer link has replaced it
    /// by then.
    /// </summary>
    public void Unpair()
    {
        SetLastPaired(null);
        _standIn = false;
        BecomeMain(announce: false);
        var link = _link;
        if (link is not { Ready: true })
        {
            DropLink();
            return;
        }
        link.Send(new() { ["a"] = "bye" }, () => _ui.BeginInvoke(new Action(() => {
            if (link == _link) DropLink();
        })));
    }

    void SetLastPaired(string? name) => LastPaired = name;

    void StartNetwork()
    {
        // An open listener means the network is already running.
        if (_listener != null) return;
        try
        {
            // Port 0 lets the system choose a free TCP port, which is then advertised in the
            // beacon.
            _listener = new TcpListener(IPAddress.Any, 0);
            _listener.Start();
            _tcpPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            AcceptLoop(_listener);
            _beacon = new UdpClient();
            _beacon.EnableBroadcast = true;
            _beacon.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            _beacon.Client.Bind(new IPEndPoint(IPAddress.Any, BeaconPort));
            ListenLoop(_beacon);
        }
        catch (Exception ex)
        {
            ShowLog.Line($"·  Pairing: network failed ({ex.Message})");
            // On failure everything opened so far is closed, but the partner is kept. The ticker
            // is started only after a successful setup.
            StopNetwork(forget: false);
            return;
        }
        _ticker = new(DispatcherPriority.Normal, _ui) { Interval = TimeSpan.FromSeconds(1) };
        _ticker.Tick += (_, _) => Tick();
        _ticker.Start();
    }

    void StopNetwork(bool forget = true)
    {
        // Turning pairing off forgets the partner; the failure path in StartNetwork passes false
        // to keep it.
        if (forget) SetLastPaired(null);
        DropLink();
        _ticker?.Stop();
        _ticker = null;
        try { _listener?.Stop(); } catch { }
        _listener = null;
        try { _beacon?.Close(); } catch { }
        _beacon = null;
        _peers.Clear();
        PeersChanged?.Invoke();
    }

    TcpListener? _listener;
    UdpClient? _beacon;
    int _tcpPort;
    DispatcherTimer? _ticker;
    readonly List<PairPeer> _peers = new();

    /// <summary>
    /// Started without awaiting; Stop on the listener makes the accept throw, which ends the loop.
    /// </summary>
    async Task AcceptLoop(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                // Accept runs on the dispatcher at the highest priority, ahead of other queued
                // work.
                _ = _ui.BeginInvoke(DispatcherPriority.Send,
                    new Action(() => Accept(client)));
            }
        }
        catch { } // the listener stopped
    }

    async Task ListenLoop(UdpClient beacon)
    {
        try
        {
            while (true)
            {
                var packet = await beacon.ReceiveAsync();
                // At most four parts, "VelteVo1", edition, port and name, so a name containing
                // spaces survives whole.
                var parts = Encoding.UTF8.GetString(packet.Buffer).Split(' ', 4);
                if (parts.Length != 4 || parts[0] != "VelteVo1" || !int.TryParse(parts[2], out int port))
                    continue;
                string host = packet.RemoteEndPoint.Address.ToString();
                // Everything else in the app runs on the dispatcher thread.
                _ = _ui.BeginInvoke(() => Heard(parts[3], parts[1], host, port));
            }
        }
        catch { } // the listener stopped
    }

    /// <summary>Once a second: announce, forget peers not heard for eight
    /// seconds, drop a silent link, and ping the other copy — the main's
    /// ping carrying its playback state.</summary>
    void Tick()
    {
        Announce();
        var cutoff = DateTime.UtcNow.AddSeconds(-8);
        if (_peers.RemoveAll(p => p.LastSeen < cutoff) > 0) PeersChanged?.Invoke();
        if (_link is not { Ready: true } link) return;
        if ((DateTime.UtcNow - link.LastHeard).TotalSeconds > SilenceBeforeDrop)
        {
            ShowLog.Line($"·  Pairing: {PairedName ?? "peer"} stopped answering");
            DropLink();
            return;
        }
        var ping = new Dictionary<string, object> { ["a"] = "ping", ["t"] = Link.Now() };
        if (IsMain && _hooks != null)
        {
            var state = _hooks.State();
            // Reported as playing when either the transport or the playing flag is set. Fields
            // missing from the state are left out of the ping.
            if (state.Transport is bool transport) ping["playing"] = transport || state.Playing;
            if (state.Index is int index) ping["index"] = index;
            if (state.Position is double position) ping["pos"] = position;
            if (state.Metronome is bool metronome) ping["metronome"] = metronome;
            ping["main"] = true;
            // Only the main's pings carry "main" and "age", which the both-main check on the other
            // side needs.
            ping["age"] = Math.Min((DateTime.UtcNow - _lastActionAt).TotalSeconds, 1e9);
        }
        link.Send(ping);
    }

    void Announce()
    {
        // Silent until the socket is bound, the TCP port is known and an edition is attached.
        if (_beacon == null || _tcpPort == 0 || _edition.Length == 0) return;
        byte[] packet = Encoding.UTF8.GetBytes($"VelteVo1 {_edition} {_tcpPort} {LocalName}");
        foreach (var address in BroadcastAddresses())
        {
            try { _beacon.Send(packet, packet.Length, new IPEndPoint(address, BeaconPort)); }
            catch { }
        }
    }

    void Heard(string name, string edition, string host, int port)
    {
        // Compared by name, so another copy using this copy's name is also ignored.
        if (name == LocalName) return; // our own broadcast, echoed back
        var peer = new PairPeer(name, edition, host, port, DateTime.UtcNow);
        // Peers are keyed by name; a new beacon replaces the entry and refreshes its LastSeen,
        // which Tick's eight-second expiry relies on.
        int i = _peers.FindIndex(p => p.Name == name);
        if (i >= 0) _peers[i] = peer;
        else { ShowLog.Line($"·  Pairing: found {name} at {host}"); _peers.Add(peer); }
        PeersChanged?.Invoke();
        if (name != LastPaired) return;
        // The remembered partner is back.
        if (_link != null) {
            _redialWaitSince = null;
            return;
        }
        // Only the remembered partner is dialled automatically. The ordinally smaller name dials
        // at once; the other waits three seconds after first hearing it, and since beacons arrive
        // every second it dials on a later beacon.
        if (string.CompareOrdinal(LocalName, name) < 0) Connect(peer);
        else {
            // The greater name waits for the other to dial, but not forever.
            _redialWaitSince ??= DateTime.UtcNow;
            if ((DateTime.UtcNow - _redialWaitSince.Value).TotalSeconds >= 3) {
                _redialWaitSince = null;
                Connect(peer);
            }
        }
    }

    void Connect(PairPeer peer)
    {
        // The current link is dropped first, so a second dial replaces the first.
        DropLink();
        var link = new Link(new(), this);
        _link = link;
        link.Dial(peer.Host, peer.Port);
    }

    void Accept(TcpClient client)
    {
        // Only one link is kept at a time.
        if (_link is { } existing)
        {
            // Keep one conversation: an unready one yields when the
            // names favour the caller.
            if (existing.Ready || string.CompareOrdinal(LocalName, existing.PeerName ?? "") < 0)
            {
                client.Close();
                return;
            }
            DropLink();
        }
        var link = new Link(client, this);
        _link = link;
        link.Open();
    }

    void DropLink()
    {
        // Read before PairedName is cleared, since LinkUp depends on it.
        bool wasPaired = LinkUp;
        if (!IsMain) ShowLog.Line("·  Pairing: link lost — still listening; SWITCH to drive this DAW");
        // A pending Show send would have no link, so its timer is stopped.
        _editTimer?.Stop();
        _editTimer = null;
        _link?.Close();
        _link = null;
        PairedName = null;
        if (wasPaired) _linkWasLost = true;
        PairingGate.SetLinkUp(false);
        // Only a listener whose link was actually up is told, so it can react to losing the main.
        if (wasPaired && !IsMain) _hooks?.LinkChanged(false);
    }

    Dictionary<string, object> HelloMessage()
    {
        // Without hooks, a neutral state is sent: not playing, nothing queued, an age of 1e9.
        var state = _hooks != null
            ? _hooks.State()
            : new PairState(1e9, null, false, null, false, false, 0, null, null, null);
        var message = new Dictionary<string, object>
        {
            ["a"] = "hello",
            ["t"] = Link.Now(),
            ["name"] = LocalName,
            ["edition"] = _edition,
            ["age"] = Math.Min((DateTime.UtcNow - _lastActionAt).TotalSeconds, 1e9),
            ["playing"] = state.Playing,
            ["mode"] = state.Show ? 1 : 0,
            ["queuing"] = state.Queuing,
            ["main"] = IsMain,
            ["sync"] = _leadOnPair,
            ["standIn"] = _standIn,
            ["queued"] = state.Queued ?? -1,
            ["fresh"] = !_pairedSinceLaunch,
        };
        // The remembered role is offered only before the first pairing since launch, matching the
        // rule in Received that reads it.
        if (!_pairedSinceLaunch && _rememberedMain is bool wasMain) message["wasMain"] = wasMain;
        if (state.Index is int index) message["index"] = index;
        if (state.Position is double position) message["pos"] = position;
        return message;
    }

    /// <summary>One TCP conversation with the other copy: JSON lines, with
    /// the peer's clock offset estimated from ping round trips.</summary>
    sealed class Link
    {
        readonly TcpClient _client;
        readonly Pairing _owner;
        NetworkStream? _stream;
        bool _closed;
        bool _writerStarted;
        /// <summary>
        /// Holds at most the five latest offsets, oldest removed first.
        /// </summary>
        readonly List<double> _clockOffsets = new();
        /// <summary>
        /// Queues outgoing lines for the single WriteLoop, so messages go out whole and in the
        /// order Send was called.
        /// </summary>
        readonly Channel<(byte[] Bytes, Action? Sent)> _outgoing =
            Channel.CreateUnbounded<(byte[] Bytes, Action? Sent)>(new UnboundedChannelOptions { SingleReader = true });

        public Link(TcpClient client, Pairing owner)
        {
            _client = client;
            _owner = owner;
        }

        public bool Ready { get; private set; }
        public string? PeerName { get; set; }
        public string PeerEdition { get; set; } = string.Empty;
        public DateTime LastHeard { get; private set; } = DateTime.UtcNow;

        /// <summary>The median of the recent offsets of the peer's clock.</summary>
        public double? ClockOffset => _clockOffsets.Count != 0
            ? _clockOffsets.Order().ElementAt(_clockOffsets.Count / 2)
            : null;

        public void NoteRoundTrip(double sentAt, double theirs)
        {
            // Round trips that are negative or two seconds or longer are discarded. The peer's
            // clock is assumed to be read halfway. Example: sent at 100.0, back at 100.2, peer
            // read 105.1: offset 105.1 − 100.1 = 5.0.
            double roundTrip = Now() - sentAt;
            if (roundTrip < 0 || roundTrip >= 2) return;
            _clockOffsets.Add(theirs - (sentAt + roundTrip / 2));
            if (_clockOffsets.Count > 5) _clockOffsets.RemoveAt(0);
        }

        /// <summary>How long ago the message was sent, in this machine's time.</summary>
        public double? Age(JsonElement message) =>
            message.TryGetProperty("t", out var t) && ClockOffset is { } offset
                ? Now() - (t.GetDouble() - offset)
                : null;

        /// <summary>
        /// Unix time in seconds with millisecond resolution, used for every "t" and "r" field.
        /// </summary>
        public static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        /// <summary>
        /// Both outcomes are marshalled to the dispatcher: success opens the link, failure reports
        /// it closed.
        /// </summary>
        public async Task Dial(string host, int port)
        {
            try
            {
                await _client.ConnectAsync(host, port);
                _owner._ui.BeginInvoke(new Action(Open));
            }
            catch
            {
                _owner._ui.BeginInvoke(new Action(() => _owner.Closed(this)));
            }
        }

        public void Open()
        {
            // A link closed while its connect was in flight is not opened.
            if (_closed) return;
            _client.NoDelay = true;
            _stream = _client.GetStream();
            Ready = true;
            LastHeard = DateTime.UtcNow;
            // The hello goes out first, before any message read from the peer is handled.
            Send(_owner.HelloMessage());
            ReadLoop(_stream);
        }

        public void Close()
        {
            _closed = true;
            Ready = false;
            // Completing the channel lets WriteLoop drain and end. Queued messages are then
            // skipped, but their callbacks still run.
            _outgoing.Writer.TryComplete();
            try { _client.Close(); } catch { }
        }

        public void Send(Dictionary<string, object> message, Action? sent = null)
        {
            // Before Open or after Close nothing is written, but the callback runs at once, so
            // Unpair's drop still happens.
            if (_stream == null || _closed)
            {
                sent?.Invoke();
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n");
            // The writer starts lazily, on the first message.
            if (!_writerStarted)
            {
                _writerStarted = true;
                WriteLoop();
            }
            _outgoing.Writer.TryWrite((bytes, sent));
        }

        async Task WriteLoop()
        {
            await foreach (var (bytes, sent) in _outgoing.Reader.ReadAllAsync())
            {
                if (!_closed)
                {
                    try
                    {
                        // A failed write is logged and the loop goes on; the sent callback runs
                        // either way.
                        await _stream!.WriteAsync(bytes, 0, bytes.Length);
                        await _stream.FlushAsync();
                    }
                    catch (Exception ex)
                    {
                        ShowLog.Line($"·  Pairing: a message was not sent ({ex.Message})");
                    }
                }
                sent?.Invoke();
            }
        }

        async Task ReadLoop(NetworkStream stream)
        {
            try
            {
                using var reader = new StreamReader(stream, Encoding.UTF8);
                while (await reader.ReadLineAsync() is { } line)
                {
                    // Any line, even a blank or unparsable one, counts as hearing from the peer
                    // for Tick's silence check.
                    LastHeard = DateTime.UtcNow;
                    if (line.Length == 0) continue;
                    JsonElement message;
                    try
                    {
                        using var document = JsonDocument.Parse(line);
                        // Cloned because the document is disposed before the dispatcher gets to
                        // the message.
                        message = document.RootElement.Clone();
                    }
                    catch { continue; }
                    _owner._ui.BeginInvoke(DispatcherPriority.Send,
                        new Action(() => _owner.Received(this, message)));
                }
            }
            catch { }
            // An end of stream or read error not caused by this copy's own Close is reported,
            // which drops the link.
            if (!_closed)
                _owner._ui.BeginInvoke(new Action(() => _owner.Closed(this)));
        }
    }
}
