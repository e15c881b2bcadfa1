using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using Licensing;

namespace VelteVo.Jalmetec.Live;

/// <summary>
/// Sends transport actions to the Jalmetec Control Script, ordered, off the UI thread.
///
/// Sends are serialised on a single worker thread so that a burst of actions can never land
/// out of order: for commands that take effect asynchronously on the engine, ordering is
/// correctness.
///
/// Every batch first checks that Jalmetec Live is running and that the Control Script has
/// been heard from recently; otherwise the matching hint is reported and nothing is sent.
/// </summary>
public static class LiveController
{
    /// <summary>
    /// One pause per batch, after its last send. The worker takes no other job meanwhile, so the
    /// next batch waits as well. A batch that stopped the transport waits 150 ms instead of 60.
    /// </summary>
    private const int SettleMs = 60;
    private const int PostStopSettleMs = 150;

    /// <summary>
    /// Unbounded FIFO: every batch and link dump runs in the order it was added, one at a time on
    /// the worker.
    /// </summary>
    private static readonly BlockingCollection<Action> Queue = new();

    /// <summary>
    /// A static initialiser, so the worker starts on first use of the class and runs for the life
    /// of the process.
    /// </summary>
    private static readonly Thread Worker = StartWorker();

    private static Thread StartWorker()
    {
        var thread = new Thread(() =>
        {
            // This class never completes the queue, so the loop blocks between jobs and never
            // ends.
            foreach (Action job in Queue.GetConsumingEnumerable())
            {
                try
                {
                    job();
                }
                catch
                {
                    /* keep the send queue alive whatever a job throws */
                }
            }
        })
        {
            // Background, so a pending job does not keep the app alive at exit; jobs still queued
            // then are dropped.
            IsBackground = true,
            Name = "veltevo.jalmetec.actions",
        };
        thread.Start();
        return thread;
    }

    /// <summary>The Jalmetec Control Script is not listening.</summary>
    public const string NotLinkedHint = "Couldn’t reach Jalmetec Live.";

    /// <summary>Jalmetec Live is not running on this machine.</summary>
    public const string NotRunningHint = "Jalmetec Live isn’t running.";

    /// <summary>
    /// Sends <paramref name="actions"/> to Jalmetec Live in order, on the worker thread.
    /// Errors (Live not running, link lost) are reported via <paramref name="onError"/> on the
    /// UI thread. <paramref name="onComplete"/> fires on the UI thread once the batch has been
    /// handled, whether or not anything was sent.
    /// </summary>
    public static void Send(IReadOnlyList<LiveAction> actions, Action<string> onError, Action? onComplete = null)
    {
        // An empty batch skips the queue but still reports completion.
        if (actions.Count == 0)
        {
            if (onComplete is not null)
            {
                OnUi(onComplete);
            }
            return;
        }
        if (!RuntimeFlags.StopRequested)
        {
            if (onComplete is not null)
            {
                OnUi(onComplete);
            }
            return;
        }

        // While pairing is gating, transport actions are dropped rather than queued.
        if (PairingGate.IsGating)
        {
            // Play survives only while arming is held and Stop only while the main stop is held.
            // Record is always dropped. StopAtEnd survives only without EndBeats, so clearing a
            // stop point ("stopat off") still gets through.
            actions = actions
                .Where(a => a.Kind != LiveActionKind.Play || PairingGate.IsHoldingArming)
                .Where(a => a.Kind != LiveActionKind.Record)
                .Where(a => a.Kind != LiveActionKind.StopAtEnd || a.EndBeats is null)
                .Where(a => a.Kind != LiveActionKind.Stop || PairingGate.IsHoldingMainStop)
                .ToList();
            // Filtering can empty the batch; complete without touching the queue.
            if (actions.Count == 0)
            {
                if (onComplete is not null)
                {
                    OnUi(onComplete);
                }
                return;
            }
        }

        // A snapshot taken now, so later changes to the caller's list cannot reach the worker.
        LiveAction[] work = actions.ToArray();
        Queue.Add(() =>
        {
            try
            {
                // Checked on the worker when the batch's turn comes, not when it was queued.
                // Either failure drops the whole batch, and the finally still reports completion.
                if (!LivePresence.IsLiveRunning)
                {
                    Report(onError, NotRunningHint);
                    return;
                }
                if (!LiveLink.Shared.IsLinked())
                {
                    Report(onError, NotLinkedHint);
                    return;
                }
                bool stopped = false;
                foreach (LiveAction action in work)
                {
                    switch (action.Kind)
                    {
                        case LiveActionKind.PreviousMarker:
                            LiveLink.Shared.Send("prevcue");
                            break;
                        case LiveActionKind.NextMarker:
                            LiveLink.Shared.Send("nextcue");
                            break;
                        case LiveActionKind.GoToMarker:
                            // Marker is the one-based cue number and the script takes a zero-based
                            // index: Marker 3 sends "jump 2".
                            LiveLink.Shared.Send(FormattableString.Invariant($"jump {action.Marker - 1}"));
                            break;
                        case LiveActionKind.Seek:
                            // Invariant culture keeps '.' as the decimal separator in any locale:
                            // 4.5 beats sends "seek 4.500000".
                            LiveLink.Shared.Send(FormattableString.Invariant($"seek {action.LoopStart:F6}"));
                            break;
                        case LiveActionKind.Nudge:
                            LiveLink.Shared.Send(FormattableString.Invariant($"nudge {action.LoopStart:F6}"));
                            break;
                        case LiveActionKind.Play:
                            LiveLink.Shared.Send("play");
                            break;
                        case LiveActionKind.Stop:
                            LiveLink.Shared.Send("stop");
                            stopped = true;
                            break;
                        case LiveActionKind.Record:
                            // Arms first, then starts the transport, as two datagrams in that
                            // order.
                            LiveLink.Shared.Send("record 1");
                            LiveLink.Shared.Send("play");
                            break;
                        case LiveActionKind.Loop:
                            LiveLink.Shared.Send(FormattableString.Invariant($"loop {action.LoopStart:F6} {action.LoopEnd:F6}"));
                            break;
                        case LiveActionKind.LoopOff:
                            LiveLink.Shared.Send("loop off");
                            break;
                        case LiveActionKind.Metronome:
                            LiveLink.Shared.Send(action.QuantizeToBar ? "metronome 1" : "metronome 0");
                            break;
                        case LiveActionKind.StopAtEnd:
                            LiveLink.Shared.Send(action.EndBeats is { } endBeats
                                ? FormattableString.Invariant($"stopat {endBeats:F6}")
                                : "stopat off");
                            break;
                        case LiveActionKind.Quantize:
                            LiveLink.Shared.Send(action.QuantizeToBar ? "quant bar" : "quant restore");
                            break;
                        case LiveActionKind.LaunchMarker:
                            LiveLink.Shared.Send(FormattableString.Invariant($"launch {action.Marker - 1}"));
                            break;
                    }
                }
                // A transport command takes effect on the engine a tick later; give it a
                // moment so that whatever the user does next lands after it.
                Thread.Sleep(stopped ? PostStopSettleMs : SettleMs);
            }
            finally
            {
                // Runs whether the batch was sent, refused or threw.
                if (onComplete is not null)
                {
                    OnUi(onComplete);
                }
            }
        });
    }

    /// <summary>
    /// Writes a report of the Control Surface link state to a file in the system temporary
    /// folder and reports the outcome on the UI thread.
    /// </summary>
    public static void DumpLinkState(Action<string> onComplete)
    {
        // On the same queue as the transport batches, so the report reflects the state after every
        // batch queued before it.
        Queue.Add(() =>
        {
            LiveLink link = LiveLink.Shared;
            var lines = new List<string>
            {
                $"Jalmetec Live running: {LivePresence.IsLiveRunning}",
                $"Link up: {link.IsLinked()}",
                $"Last message from script: {link.LastReceived:O}",
                "Script version: " + (link.ScriptVersion ?? "—"),
                "Live version: " + (link.LiveVersion ?? "—"),
                $"Script installed: {LiveScriptInstaller.IsInstalled}",
                $"Script up to date: {LiveScriptInstaller.IsUpToDate}",
                "Script folder: " + LiveScriptInstaller.DestinationFolder,
                $"App port: ephemeral → 127.0.0.1:{LiveLink.ScriptPort}",
            };
            // A fixed name in the temp folder; each dump overwrites the last.
            string file = Path.Combine(Path.GetTempPath(), "veltevo-jalmetec-link-dump.txt");
            try
            {
                File.WriteAllLines(file, lines);
                Report(onComplete, "Wrote link state to " + file);
            }
            catch (Exception ex)
            {
                Report(onComplete, "Couldn’t write the link state: " + ex.Message);
            }
        });
    }

    private static void Report(Action<string> callback, string message)
    {
        OnUi(() => callback(message));
    }

    private static void OnUi(Action work)
    {
        // Without a WPF Application, as during shutdown, the callback runs inline on the calling
        // thread, often the worker.
        System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            work();
            return;
        }
        // Queued, not awaited, so the worker never waits for the UI.
        dispatcher.BeginInvoke(work);
    }
}
