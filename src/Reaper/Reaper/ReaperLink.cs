/*
 * Links the app to a REAPER-side script over two channels: text command files in an app-data
 * folder, and OSC datagrams over loopback UDP. Commands get increasing sequence numbers, seeded at
 * Start from the old state file and leftover command files, and the seq in state.json is exposed
 * as the acknowledged number. A 100 ms timer polls state.json and catalogue.json, and a 1 s timer
 * writes a hello command while no fresh state arrives. Incoming OSC and file updates reach the
 * registered callbacks on the WPF dispatcher when one exists. _gate guards liveness and callbacks,
 * _socketGate the socket, timers and command writes, and _seqGate the counter.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelteVo.Reaper.Reaper;

public sealed class ReaperLink
{
    public const string ExpectedScriptVersion = "1.17";
    public const int ProtocolVersion = 1;
    public const int DefaultReaperPort = 8000;
    public const int DefaultAppPort = 9000;
    public const string SurfaceName = "veltevo";

    private const int SioUdpConnReset = -1744830452;

    /// <summary>
    /// Single process-wide instance; the constructor is private, so all callers share one socket,
    /// one sequence counter and one set of callbacks.
    /// </summary>
    public static readonly ReaperLink Shared = new ReaperLink();

    private readonly object _gate = new object();
    private readonly object _socketGate = new object();
    private readonly object _seqGate = new object();

    private string? _scriptVersion;
    private string? _reaperVersion;
    private Action<string, IReadOnlyList<OscArgument>>? _onOsc;
    private Action<ScriptState>? _onState;
    private Action<Catalogue>? _onCatalogue;
    private UdpClient? _client;
    private IPEndPoint? _reaper;
    private CancellationTokenSource? _receiveCancel;
    private Timer? _poller;
    private Timer? _heartbeat;
    private bool _started;
    private int? _pendingHello;
    private DateTime _lastHeartbeat = DateTime.MinValue;
    private DateTime _lastOsc = DateTime.MinValue;
    private DateTime _stateModified = DateTime.MinValue;
    private DateTime _catalogueModified = DateTime.MinValue;
    /// <summary>
    /// Next command number to hand out; read and incremented only under _seqGate, and reseeded by
    /// SeedSequence on each Start.
    /// </summary>
    private int _nextSeq = 1;

    public string? ScriptVersion { get { lock (_gate) return _scriptVersion; } }
    public string? ReaperVersion { get { lock (_gate) return _reaperVersion; } }
    /// <summary>
    /// Null until a state file has been read, or after Stop or ResetLiveness; otherwise whether the
    /// reported script version equals ExpectedScriptVersion.
    /// </summary>
    public bool? RunningScriptIsCurrent { get { var v = ScriptVersion; return v is null ? null : v == ExpectedScriptVersion; } }
    public DateTime LastHeartbeat { get { lock (_gate) return _lastHeartbeat; } }
    public DateTime LastOsc { get { lock (_gate) return _lastOsc; } }
    /// <summary>
    /// True while the last accepted state file was seen less than the given seconds ago; after a
    /// MinValue reset the difference is huge, so it stays false until a state arrives.
    /// </summary>
    public bool IsLinked(double seconds = 3.0) => (DateTime.UtcNow - LastHeartbeat).TotalSeconds < seconds;

    public Action<string, IReadOnlyList<OscArgument>>? OnOsc
    {
        get { lock (_gate) return _onOsc; }
        set { lock (_gate) _onOsc = value; }
    }

    public Action<ScriptState>? OnState
    {
        get { lock (_gate) return _onState; }
        set { lock (_gate) _onState = value; }
    }

    public Action<Catalogue>? OnCatalogue
    {
        get { lock (_gate) return _onCatalogue; }
        set { lock (_gate) _onCatalogue = value; }
    }

    /// <summary>
    /// Seq field of the most recently parsed state.json, set by the polling timer.
    /// </summary>
    public int AcknowledgedSeq { get; private set; }

    public static string Folder => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "VelteVo", "reaper");
    public static string StateFile => Path.Combine(Folder, "state.json");
    public static string CatalogueFile => Path.Combine(Folder, "catalogue.json");

    private ReaperLink() { }

    public sealed class ScriptState
    {
        [JsonPropertyName("protocol")] public int ProtocolVersion { get; set; }
        [JsonPropertyName("seq")] public int Seq { get; set; }
        [JsonPropertyName("heartbeat")] public double Heartbeat { get; set; }
        [JsonPropertyName("script")] public string Script { get; set; } = "";
        [JsonPropertyName("reaper")] public string Reaper { get; set; } = "";
        [JsonPropertyName("playstate")] public int PlayState { get; set; }
        [JsonPropertyName("playpos")] public double PlayPosition { get; set; }
        [JsonPropertyName("cursor")] public double Cursor { get; set; }
        [JsonPropertyName("tempo")] public double Tempo { get; set; }
        [JsonPropertyName("beatsPerBar")] public double BeatsPerBar { get; set; }
        [JsonPropertyName("error")] public string Error { get; set; } = "";
        [JsonPropertyName("sync")] public int? Sync { get; set; }
        [JsonPropertyName("smoothseek")] public string SmoothSeek { get; set; } = "";
        [JsonPropertyName("metronome")] public int? Metronome { get; set; }

        /// <summary>
        /// Bit 0 of PlayState decides it: 5 gives 5 &amp; 1 = 1, so playing; 2 gives 0, so not.
        /// </summary>
        [JsonIgnore] public bool IsPlaying => (PlayState & 1) == 1;
    }

    public sealed class Catalogue
    {
        [JsonPropertyName("markers")] public List<Entry> Markers { get; set; } = new();
        [JsonPropertyName("regions")] public List<Entry> Regions { get; set; } = new();
        [JsonPropertyName("tempo")] public double Tempo { get; set; }
        [JsonPropertyName("beatsPerBar")] public double BeatsPerBar { get; set; }
        [JsonPropertyName("timeSignature")] public string TimeSignature { get; set; } = "";
        [JsonPropertyName("project")] public string Project { get; set; } = "";
        [JsonPropertyName("projectPath")] public string ProjectPath { get; set; } = "";

        public sealed class Entry
        {
            [JsonPropertyName("number")] public int Number { get; set; }
            [JsonPropertyName("position")] public double Position { get; set; }
            [JsonPropertyName("end")] public double? End { get; set; }
            [JsonPropertyName("beats")] public double? Beats { get; set; }
            [JsonPropertyName("endBeats")] public double? EndBeats { get; set; }
            [JsonPropertyName("bar")] public double? Bar { get; set; }
            [JsonPropertyName("endBar")] public double? EndBar { get; set; }
            [JsonPropertyName("name")] public string Name { get; set; } = "";
        }
    }

    /// <summary>
    /// ReaperPort is where datagrams are sent and AppPort is the local port bound for receiving,
    /// both on loopback.
    /// </summary>
    public readonly record struct Surface(int ReaperPort, int AppPort);

    /// <summary>
    /// Does nothing while already started. The folder must exist and the sequence be seeded before
    /// either timer fires, because both start with zero delay and BeatOnce writes a hello command
    /// at once.
    /// </summary>
    public void Start()
    {
        lock (_socketGate)
        {
            if (_started) return;
            _started = true;
            try { Directory.CreateDirectory(Folder); } catch { }
            SeedSequence();
            OpenSockets();
            _poller = new Timer(_ => PollFiles(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(100));
            _heartbeat = new Timer(_ => BeatOnce(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>
    /// Timers are disposed before the bye command so no later hello follows it; clearing versions
    /// and times afterwards makes IsLinked false and lets the next state log its versions again.
    /// </summary>
    public void Stop()
    {
        lock (_socketGate)
        {
            if (!_started) return;
            _started = false;
            _poller?.Dispose(); _poller = null;
            _heartbeat?.Dispose(); _heartbeat = null;
            WriteCommand("bye");
            CloseSockets();
        }
        lock (_gate)
        {
            _scriptVersion = null;
            _reaperVersion = null;
            _lastHeartbeat = DateTime.MinValue;
            _lastOsc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Same liveness reset as Stop but leaves sockets, timers and the sequence running, so the next
    /// state file counts as a fresh link and its versions are logged again.
    /// </summary>
    public void ResetLiveness()
    {
        lock (_gate)
        {
            _lastHeartbeat = DateTime.MinValue;
            _lastOsc = DateTime.MinValue;
            _scriptVersion = null;
            _reaperVersion = null;
        }
    }

    /// <summary>
    /// Starts numbering above anything the script may already know: the seq in the old state file
    /// and each cmd file still in the folder. For cmd-00000042.txt the eight digits after the
    /// prefix parse to 42, so with nothing higher the next command is 43. An I/O failure keeps the
    /// highest value found before it.
    /// </summary>
    private void SeedSequence()
    {
        int highest = 0;
        try
        {
            var old = ReadJson<ScriptState>(StateFile);
            if (old is not null) highest = Math.Max(highest, old.Seq);
            foreach (var path in Directory.EnumerateFiles(Folder, "cmd-*"))
            {
                var name = Path.GetFileName(path);
                // The length check keeps AsSpan(4, 8) in range; NumberStyles.None accepts only
                // digits, so names without eight leading digits are skipped.
                if (name.Length >= 12 && int.TryParse(name.AsSpan(4, 8), NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                {
                    highest = Math.Max(highest, n);
                }
            }
        }
        catch { }
        lock (_seqGate) _nextSeq = highest + 1;
    }

    /// <summary>
    /// Runs each second under _socketGate. While no state arrived in the last 3 s, it deletes the
    /// previous hello file if still present, so unanswered hellos do not pile up, then writes a new
    /// one and remembers its number.
    /// </summary>
    private void BeatOnce()
    {
        lock (_socketGate)
        {
            if (!_started || IsLinked()) return;
            if (_pendingHello is int previous)
            {
                try { File.Delete(CommandPath(previous)); } catch { }
            }
            _pendingHello = WriteCommand("hello");
        }
    }

    /// <summary>
    /// Writes a command file and returns its sequence number, which callers can compare with
    /// AcknowledgedSeq; newlines are shown as " | " only in the log line.
    /// </summary>
    public int Send(string command)
    {
        ShowLog.Line("→ " + command.Replace("\n", " | "));
        lock (_socketGate) return WriteCommand(command);
    }

    /// <summary>
    /// Zero-pads to eight digits: seq 42 becomes cmd-00000042.txt, the form SeedSequence parses
    /// back.
    /// </summary>
    private static string CommandPath(int seq) => Path.Combine(Folder, string.Format(CultureInfo.InvariantCulture, "cmd-{0:D8}.txt", seq));

    /// <summary>
    /// A number is consumed from the counter even when the write then fails.
    /// </summary>
    private int WriteCommand(string command)
    {
        int seq;
        lock (_seqGate) seq = _nextSeq++;
        var path = CommandPath(seq);
        var temp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Folder);
            // The text goes to a .tmp file first and is then renamed onto the final name, so the
            // cmd file appears only once complete; UTF-8 without a byte-order mark, with a
            // trailing newline.
            File.WriteAllText(temp, command + "\n", new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // On failure only the temporary file is removed; the sequence number is still
            // returned.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
        return seq;
    }

    /// <summary>
    /// Sends one OSC message by UDP, reopening the socket first if an earlier error closed it. Send
    /// errors drop the socket so the next call retries the open; if opening fails the message is
    /// silently dropped.
    /// </summary>
    public void SendOsc(string address, params OscArgument[] args)
    {
        ShowLog.Line("→ osc " + address + " " + string.Join(" ", args.Select(a => a.ToString())));
        lock (_socketGate)
        {
            if (_client is null) OpenSockets();
            if (_client is null || _reaper is null) return;
            try
            {
                var data = Osc.Encode(address, args);
                _client.Send(data, data.Length, _reaper);
            }
            catch (SocketException) { ResetConnection(); }
            catch (ObjectDisposedException) { ResetConnection(); }
        }
    }

    /// <summary>
    /// Reads the REAPER ini and returns the ports of the first OSC surface named veltevo, in any
    /// case, whose slot index is below csurf_cnt. With csurf_cnt=1 and csurf_0=OSC "VelteVo" 3 8000
    /// "h" 9000, slot 0 &lt; 1 and the name matches, giving Surface(8000, 9000). Null when the file
    /// can't be read or nothing matches.
    /// </summary>
    public static Surface? ConfiguredSurface()
    {
        string text;
        try { text = File.ReadAllText(ReaperInstaller.ReaperIni, System.Text.Encoding.UTF8); }
        catch { return null; }
        // With no csurf_cnt line the count is 0, so every slot fails the slot < count test.
        int count = SurfaceCount(text);
        foreach (Match match in SurfaceLinePattern.Matches(text))
        {
            if (int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int slot)
                && slot < count
                && string.Equals(match.Groups[2].Value, SurfaceName, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int receive)
                && int.TryParse(match.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int send))
            {
                return new Surface(receive, send);
            }
        }
        return null;
    }

    /// <summary>
    /// Value of the first csurf_cnt line, or 0 when there is none or its digits don't fit an int.
    /// </summary>
    public static int SurfaceCount(string text)
    {
        var match = SurfaceCountPattern.Match(text);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int count) ? count : 0;
    }

    /// <summary>
    /// Falls back to the default ports 8000 and 9000 when no configured surface is found.
    /// </summary>
    private static Surface CurrentSurface() => ConfiguredSurface() ?? new Surface(DefaultReaperPort, DefaultAppPort);

    /// <summary>
    /// Closes the previous socket first. Binds to loopback AppPort with address reuse and targets
    /// loopback ReaperPort; each new client gets its own cancellation source and receive loop. If
    /// anything throws, _client and _reaper stay null, which SendOsc treats as closed and retries.
    /// </summary>
    private void OpenSockets()
    {
        CloseSockets();
        var surface = CurrentSurface();
        UdpClient? client = null;
        try
        {
            client = new UdpClient(AddressFamily.InterNetwork);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Turn off SIO_UDP_CONNRESET so a port-unreachable does not surface as a receive error.
                try { client.Client.IOControl(SioUdpConnReset, new byte[4], null); } catch { }
            }
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Loopback, surface.AppPort));
            _reaper = new IPEndPoint(IPAddress.Loopback, surface.ReaperPort);
            _client = client;
            _receiveCancel = new CancellationTokenSource();
            _ = Task.Run(() => ReceiveLoop(client, _receiveCancel.Token));
        }
        catch
        {
            try { client?.Dispose(); } catch { }
            _client = null;
            _reaper = null;
        }
    }

    private void CloseSockets() => ResetConnection();

    /// <summary>
    /// Cancels the receive loop, disposes the client and clears the target; every caller holds
    /// _socketGate.
    /// </summary>
    private void ResetConnection()
    {
        try { _receiveCancel?.Cancel(); } catch { }
        _receiveCancel?.Dispose();
        _receiveCancel = null;
        try { _client?.Dispose(); } catch { }
        _client = null;
        _reaper = null;
    }

    /// <summary>
    /// Receives until cancelled or disposed. A socket error rebuilds the connection only when this
    /// loop's client is still the current one, so a stale loop can't close a newer socket; after
    /// reopening it exits, since OpenSockets has started a loop for the new client. Other
    /// exceptions are ignored and receiving continues.
    /// </summary>
    private async Task ReceiveLoop(UdpClient client, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var result = await client.ReceiveAsync(token).ConfigureAwait(false);
                if (result.Buffer.Length > 0) HandleOsc(result.Buffer);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                lock (_socketGate)
                {
                    if (!ReferenceEquals(_client, client)) break;
                    ResetConnection();
                    if (_started)
                    {
                        OpenSockets();
                    }
                    break;
                }
            }
            catch (Exception) { /* one bad datagram should not end the receiver */ }
        }
    }

    /// <summary>
    /// Datagrams that decode to no messages don't refresh LastOsc. The callback is read under
    /// _gate, and all messages from one datagram go to it in one UI dispatch, in decoded order.
    /// </summary>
    private void HandleOsc(byte[] data)
    {
        var messages = Osc.Decode(data);
        if (messages.Count == 0) return;
        Action<string, IReadOnlyList<OscArgument>>? handler;
        lock (_gate)
        {
            _lastOsc = DateTime.UtcNow;
            handler = _onOsc;
        }
        if (handler is null) return;
        OnUi(() =>
        {
            foreach (var (address, args) in messages) handler(address, args);
        });
    }

    /// <summary>
    /// Called every 100 ms. A file is handled only when its write time is newer than the last
    /// accepted one, and that time advances only after a successful parse, so a failed read of a
    /// half-written file is retried on the next tick. LastHeartbeat takes the local receive time,
    /// not the file's heartbeat field.
    /// </summary>
    private void PollFiles()
    {
        var modified = Modified(StateFile);
        if (modified is DateTime stateWhen && stateWhen > _stateModified)
        {
            var state = ReadJson<ScriptState>(StateFile);
            if (state is not null)
            {
                _stateModified = modified!.Value;
                AcknowledgedSeq = state.Seq;
                Action<ScriptState>? handler;
                bool firstOrChanged;
                lock (_gate)
                {
                    _lastHeartbeat = DateTime.UtcNow;
                    // True on the first state after a reset or when either version changes, so the
                    // versions are logged once per change rather than on every poll.
                    firstOrChanged = _scriptVersion != state.Script || _reaperVersion != state.Reaper;
                    _scriptVersion = state.Script;
                    _reaperVersion = state.Reaper;
                    handler = _onState;
                }
                if (firstOrChanged) ShowLog.Line("← REAPER " + state.Reaper + ", Publisher Script " + state.Script);
                if (handler is not null) OnUi(() => handler(state));
            }
        }
        modified = Modified(CatalogueFile);
        if (modified is DateTime cWhen && cWhen > _catalogueModified)
        {
            var catalogue = ReadJson<Catalogue>(CatalogueFile);
            if (catalogue is not null)
            {
                _catalogueModified = modified!.Value;
                Action<Catalogue>? handler;
                lock (_gate) handler = _onCatalogue;
                if (handler is not null) OnUi(() => handler(catalogue));
            }
        }
    }

    /// <summary>
    /// Last write time in UTC, or null when the file is missing or can't be inspected.
    /// </summary>
    private static DateTime? Modified(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.LastWriteTimeUtc : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Opens with ReadWrite and Delete sharing so the writer can keep replacing the file during the
    /// read; a missing file or invalid JSON yields null.
    /// </summary>
    private static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(stream, JsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Numbers quoted as strings are accepted; property names must match the JsonPropertyName
    /// spellings exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        PropertyNameCaseInsensitive = false
    };
    /// <summary>
    /// Groups: slot index, quoted surface name, the second number after the name (used as
    /// ReaperPort), and the number after the next quoted string (used as AppPort).
    /// </summary>
    private static readonly Regex SurfaceLinePattern = new(
        @"^csurf_(\d+)=OSC\s+""([^""]*)""\s+\d+\s+(\d+)\s+""[^""]*""\s+(\d+)",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);
    private static readonly Regex SurfaceCountPattern = new(
        @"^csurf_cnt=(\d+)",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Without a WPF Application the work runs at once on the calling timer or receive thread;
    /// otherwise it is queued to the dispatcher without waiting.
    /// </summary>
    private static void OnUi(Action work)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) { work(); return; }
        dispatcher.BeginInvoke(work);
    }
}
