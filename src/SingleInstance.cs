using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace VelteVo;

/// <summary>
/// One copy of VelteVo per user session. A second copy forwards its file
/// to the first one over a named pipe and exits.
/// </summary>
static class SingleInstance
{
    /// <summary>
    /// The "Local\" prefix puts the mutex in the session's own namespace. That makes the limit one
    /// copy per user session, not one per computer.
    /// </summary>
    const string MutexName = @"Local\VelteVo.SingleInstance";
    const string PipeName = "VelteVo.OpenShow";
    // Pipe names are machine-wide, so the session id keeps each session's pipe apart like its mutex.
    static readonly string SessionPipeName = PipeName + "." + Process.GetCurrentProcess().SessionId;

    /*
     * What a second opening sends, in place of a file path, to ask the
     * running copy to come to the front.
     */
    internal const string BringForward = "::bring-forward";

    internal static void OnShowHandedOver(Action<string> handler)
    {
        string? pending;
        // Subscribing and taking the pending hand-over happen under the same gate. A hand-over
        // that arrives between the two is then neither lost nor delivered twice.
        lock (PendingGate)
        {
            ShowHandedOver += handler;
            pending = _pendingHandOver;
            _pendingHandOver = null;
        }

        /*
         * A hand-over that arrived before anyone subscribed is delivered to
         * the first handler now.
         */
        if (pending is not null)
            handler(pending);
    }

    static void DeliverHandOver(string path)
    {
        Action<string>? deliver;
        lock (PendingGate)
        {
            // The handler list is taken under the gate but called outside it. Calls come from the
            // listener's thread-pool thread, not the UI thread.
            deliver = ShowHandedOver;
            if (deliver is null)
            {
                /*
                 * Kept for the first handler to subscribe rather than
                 * delivered to nobody.
                 */
                _pendingHandOver = path;
                return;
            }
        }

        deliver(path);
    }

    /*
     * Only the last hand-over that arrived with no handler is kept.
     */
    static event Action<string>? ShowHandedOver;
    static string? _pendingHandOver;
    static readonly object PendingGate = new();

    static Mutex? _mutex;
    static CancellationTokenSource? _stopping;

    /// <summary>
    /// Sends <paramref name="path"/> to the VelteVo already running;
    /// whether it was received.
    /// </summary>
    internal static bool HandOver(string path)
    {
        /*
         * Retried until the window closes rather than tried once: the first
         * copy may not be answering the pipe yet, or may be closing. The
         * connect timeout keeps any single try from hanging.
         */
        var deadline = DateTime.UtcNow + HandOverWindow;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".", SessionPipeName, PipeDirection.Out);
                // Each try waits at most 500 ms and then sleeps 150 ms. The 4 s window therefore
                // allows about six tries.
                client.Connect(500);

                using var writer = new StreamWriter(client) { AutoFlush = true };
                // The listener reads a single line, so only the text up to the first line break
                // arrives.
                writer.WriteLine(path);
                // True means the line was written to the pipe. It does not mean a handler has
                // dealt with it.
                return true;
            }
            catch
            {
                /*
                 * Nobody answered in time; wait briefly and try again.
                 */
                Thread.Sleep(150);
            }
        }
        return false;
    }

    /// <summary>
    /// Whether this process is the first copy. If it is, it starts listening
    /// for the hand-overs of the copies that come after it.
    /// </summary>
    internal static bool Claim()
    {
        // The first copy owns the mutex until Release or the end of the process. A later copy
        // closes its handle without owning it.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var first);
        if (!first)
        {
            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        _stopping = new CancellationTokenSource();
        _ = Task.Run(() => ListenAsync(_stopping.Token));
        return true;
    }

    /// <summary>
    /// Accepts hand-overs from copies that follow and passes each line they
    /// send on to the hand-over handler.
    /// </summary>
    static async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // One server instance serves one client and allows only one instance at a time. A
                // copy that comes while another is connected times out and tries again.
                using var server = new NamedPipeServerStream(
                    SessionPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(token).ConfigureAwait(false);

                using var reader = new StreamReader(server);
                var path = await reader.ReadLineAsync(token).ConfigureAwait(false);
                // Blank lines are dropped. Surrounding white space is trimmed before the line is
                // delivered.
                if (!string.IsNullOrWhiteSpace(path))
                    DeliverHandOver(path.Trim());
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                /*
                 * A pipe instance can fail to come up — a half-established
                 * hand-over, a client that vanished before it connected.
                 * Standing back briefly keeps one of those from spinning.
                 */
                await Task.Delay(200, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Gives the first instance back — when its own close asks for a
    /// restart, so the next open is not refused by the copy that asked.
    /// </summary>
    internal static void Release()
    {
        // Cancelling ends the listener's wait. Closing the mutex handle then lets the next copy's
        // Claim find itself first.
        _stopping?.Cancel();
        _stopping?.Dispose();
        _stopping = null;

        _mutex?.Dispose();
        _mutex = null;
    }

    /*
     * Long enough for the first copy to be seen leaving on a real computer,
     * short enough that opening a second copy unknowingly does not look
     * like the program ignoring it.
     */
    static readonly TimeSpan HandOverWindow = TimeSpan.FromSeconds(4);
}
