using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;

namespace VelteVo.Jalmetec.Live;

/// <summary>
/// The UDP conversation with the Jalmetec Control Script, built to survive an Jalmetec that
/// restarts over and over.
///
/// The script owns port 11010 and replies to the address it heard from. The app's end is an
/// ephemeral port and the script's end is the constant one. The app beats "hello" once a
/// second; <c>IsLinked</c> is true while any message has been heard recently. The script's
/// "hello" carries its own version and Jalmetec Live's.
///
/// The socket is opened lazily and thrown away whenever it errors, so whatever an Jalmetec
/// restart did to it is not carried into the next one. Messages are handed to
/// <see cref="OnMessage"/> on the UI thread.
///
/// One command per datagram:
///
///   → hello &lt;protocol&gt;
///   ← hello &lt;script_version&gt; &lt;protocol&gt; &lt;live_version&gt;
///   → bye
///   → play | stop | record 1 | prevcue | nextcue | jump &lt;index&gt; | launch &lt;index&gt;
///   → seek &lt;beats&gt; | nudge &lt;beats&gt; | loop &lt;start&gt; &lt;end&gt; | loop off
///   → metronome 0|1 | quant bar|restore | stopat &lt;beats&gt;|off
///
/// Marker "index" in jump / launch is the zero-based Live cue point index; 1-based "Cue #" UI = index+1.
/// </summary>
public sealed class LiveLink
{
    public const int ScriptPort = 11010;
    public const int ProtocolVersion = 1;
    /// <summary>The script version this app currently ships with.</summary>
    public const string ExpectedScriptVersion = "1.17";

    public static readonly LiveLink Shared = new();

    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);

    private Action<string>? _onMessage;
    /// <summary>
    /// _gate guards the reported versions, the last-received time and the callback; _socketGate
    /// guards the socket, the cancel source, the timer and the started flag.
    /// </summary>
    private readonly object _gate = new();
    private string? _scriptVersion;
    private string? _liveVersion;
    private DateTime _lastReceived = DateTime.MinValue;

    private UdpClient? _client;
    private CancellationTokenSource? _receiveCancel;
    private Timer? _heartbeat;
    private bool _started;
    private readonly object _socketGate = new();

    /// <summary>Windows reports ICMP Port Unreachable as a SocketException in the next receive ("connection reset").
    /// This is expected when nothing else is bound to the port.</summary>
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    private LiveLink()
    {
    }

    /// <summary>Invoked on the UI thread with every datagram from the script.</summary>
    public Action<string>? OnMessage
    {
        get
        {
            lock (_gate)
            {
                return _onMessage;
            }
        }
        set
        {
            lock (_gate)
            {
                _onMessage = value;
            }
        }
    }

    /// <summary>The Control Script version last reported in its "hello", or null until one arrives.</summary>
    public string? ScriptVersion
    {
        get
        {
            lock (_gate)
            {
                return _scriptVersion;
            }
        }
    }

    /// <summary>The Jalmetec Live version last reported in the script's "hello", or null.</summary>
    public string? LiveVersion
    {
        get
        {
            lock (_gate)
            {
                return _liveVersion;
            }
        }
    }

    /// <summary>When anything was last received from the script, or DateTime.MinValue.</summary>
    public DateTime LastReceived
    {
        get
        {
            lock (_gate)
            {
                return _lastReceived;
            }
        }
    }

    /// <summary>True once the running script reports the exact expected version; null while unanswered.</summary>
    public bool? RunningScriptIsCurrent => ScriptVersion is { } version
        ? version == ExpectedScriptVersion
        : null;

    /// <summary>
    /// Opens the socket and starts beating. Idempotent.
    /// </summary>
    public void Start()
    {
        lock (_socketGate)
        {
            if (_started)
            {
                return;
            }
            _started = true;
            OpenConnection();
            // A due time of zero sends the first hello at once, then one every second.
            _heartbeat = new Timer(_ => Beat(), null, TimeSpan.Zero, HeartbeatInterval);
        }
    }

    /// <summary>
    /// Announces departure and shuts down. Left running, the timer would beat into a
    /// socket that was just closed.
    /// </summary>
    public void Stop()
    {
        lock (_socketGate)
        {
            if (!_started)
            {
                return;
            }
            _started = false;
            // Disposing the timer does not wait for a tick already running; Beat checks _started
            // under the same lock, so a late tick sends nothing.
            _heartbeat?.Dispose();
            _heartbeat = null;
            if (_client is not null)
            {
                // Sent on the socket that is still open, before it is torn down.
                Write("bye");
            }
            ResetConnection();
        }
        lock (_gate)
        {
            _scriptVersion = null;
            _liveVersion = null;
            _lastReceived = DateTime.MinValue;
        }
    }

    /// <summary>
    /// True while a message has been received within the last <paramref name="seconds"/>.
    /// </summary>
    public bool IsLinked(double seconds = 6)
    {
        // With a one-second beat, the default six seconds lets several beats go unanswered before
        // the link reads as lost. DateTime.MinValue, whether never heard or reset, always reads as
        // not linked. Both sides use UTC.
        return (DateTime.UtcNow - LastReceived).TotalSeconds < seconds;
    }

    /// <summary>
    /// Marks the link as stale immediately and forgets the reported versions, so the last
    /// exchange is not carried over. The beat keeps running, so the connection returns the
    /// moment the script answers it.
    /// </summary>
    public void ResetLiveness()
    {
        lock (_gate)
        {
            _lastReceived = DateTime.MinValue;
            _scriptVersion = null;
            _liveVersion = null;
        }
    }

    /// <summary>
    /// Sends a single command (reopening the connection first if it was lost). Every send
    /// is written to the log.
    /// </summary>
    public void Send(string command)
    {
        // Logged before taking the lock, so a command is logged even when the socket cannot be
        // opened and nothing goes out.
        ShowLog.Line($"→ {command}");
        lock (_socketGate)
        {
            // If reopening fails, _client stays null and Write drops the command without error;
            // the next send or beat tries again.
            if (_client is null)
            {
                OpenConnection();
            }
            Write(command);
        }
    }

    /// <summary>Fire-and-forget; a socket error throws the connection away.</summary>
    private void Write(string command)
    {
        UdpClient? client = _client;
        if (client is null)
        {
            return;
        }
        try
        {
            byte[] payload = Encoding.UTF8.GetBytes(command);
            client.Send(payload, payload.Length);
        }
        catch (SocketException)
        {
            // Callers hold _socketGate, so this reset cannot race another send or beat.
            ResetConnection();
        }
        catch (ObjectDisposedException)
        {
            ResetConnection();
        }
    }

    /// <summary>
    /// Announces presence once a second while the link is started, reopening the socket
    /// first if it was lost.
    /// </summary>
    private void Beat()
    {
        lock (_socketGate)
        {
            // Skips a tick that fired while Stop held the lock.
            if (!_started)
            {
                return;
            }
            if (_client is null)
            {
                OpenConnection();
            }
            Write($"hello {ProtocolVersion}");
        }
    }

    /// <summary>
    /// The app's port is whatever the OS hands out, so several instances never compete for a fixed one.
    /// Replies always follow the peer address (the Control Script side).
    /// </summary>
    private void OpenConnection()
    {
        UdpClient? client = null;
        try
        {
            client = new UdpClient(AddressFamily.InterNetwork);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // Windows only. If the call fails the socket is kept; a reset then surfaces in
                    // ReceiveLoop, which discards the socket for the next send or beat to reopen.
                    client.Client.IOControl(SioUdpConnReset, [0, 0, 0, 0], null);
                }
                catch
                {
                    /* best effort; link still works without it */
                }
            }
            client.Connect(IPAddress.Loopback, ScriptPort);

            _client = client;
            _receiveCancel = new CancellationTokenSource();
            // The loop is handed this client rather than the field, so it can later tell whether
            // it has been replaced.
            _ = Task.Run(() => ReceiveLoop(client, _receiveCancel.Token));
        }
        catch
        {
            try
            {
                client?.Dispose();
            }
            catch
            {
            }
            // Left null so the next send or beat retries the open.
            _client = null;
        }
    }

    /// <summary>
    /// Tears the connection down so the next send starts from a clean slate. Called when a
    /// socket operation errors, which it does once Jalmetec has been restarted underneath.
    /// </summary>
    private void ResetConnection()
    {
        try
        {
            // Cancelled before the client is disposed, so the receive loop ends through
            // cancellation.
            _receiveCancel?.Cancel();
        }
        catch
        {
            /* ignore */
        }
        _receiveCancel?.Dispose();
        _receiveCancel = null;
        try
        {
            _client?.Dispose();
        }
        catch
        {
            /* ignore */
        }
        _client = null;
    }

    private async Task ReceiveLoop(UdpClient client, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult result = await client.ReceiveAsync(token).ConfigureAwait(false);
                if (result.Buffer.Length == 0)
                {
                    continue;
                }
                Handle(Encoding.UTF8.GetString(result.Buffer).Trim());
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                lock (_socketGate)
                {
                    // A reset has already replaced this socket; resetting again here would tear
                    // down the new one that later sends and beats are using.
                    if (_client != client)
                    {
                        break;
                    }
                    /* the next send or beat reopens the socket */
                    ResetConnection();
                    break;
                }
            }
            catch (Exception)
            {
                /* anything else: keep listening */
            }
        }
    }

    private void Handle(string text)
    {
        if (text.Length == 0)
        {
            return;
        }
        Action<string>? callback;
        lock (_gate)
        {
            // Any non-empty message counts as liveness, not only a hello.
            _lastReceived = DateTime.UtcNow;
            if (text.StartsWith("hello ", StringComparison.Ordinal))
            {
                // Split into at most four fields, so everything after the protocol becomes the
                // Live version, spaces included: "hello 1.17 1 a b" gives script "1.17" and Live
                // "a b". A shorter hello keeps the previous value for each missing field.
                string[] fields = text.Split(' ', 4);
                string? scriptWas = _scriptVersion;
                string? liveWas = _liveVersion;
                if (fields.Length >= 2)
                {
                    _scriptVersion = fields[1];
                }
                if (fields.Length >= 4)
                {
                    _liveVersion = fields[3];
                }
                // Logged only when a version changes, not on every reply.
                if (_scriptVersion != scriptWas || _liveVersion != liveWas)
                {
                    ShowLog.Line($"← Jalmetec Live {_liveVersion ?? "?"}, Control Script {_scriptVersion ?? "?"}");
                }
            }
            // Read under the lock but invoked outside it, so the UI callback never runs while
            // _gate is held.
            callback = _onMessage;
        }
        if (callback is null)
        {
            return;
        }
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            callback(text);
            return;
        }
        // Posted without waiting, so the receive loop goes straight back to listening.
        dispatcher.BeginInvoke(callback, text);
    }
}
