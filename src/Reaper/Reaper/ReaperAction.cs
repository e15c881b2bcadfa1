using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Reaper;

/// <summary>
/// One thing to say to the REAPER script, phrased the way the script's command language
/// takes them.
/// </summary>
public readonly struct ReaperAction
{
    public ReaperActionKind Kind { get; }
    public int Number { get; }
    public double Start { get; }
    public double End { get; }
    public bool On { get; }

    /// <summary>
    /// Kinds that carry no payload keep the zero and false defaults, and the command builder
    /// ignores them.
    /// </summary>
    private ReaperAction(ReaperActionKind kind, int number = 0, double start = 0, double end = 0, bool on = false)
    {
        Kind = kind;
        Number = number;
        Start = start;
        End = end;
        On = on;
    }

    public static ReaperAction GoToMarker(int number) => new(ReaperActionKind.GoToMarker, number);
    public static ReaperAction GoToRegion(int number) => new(ReaperActionKind.GoToRegion, number);
    public static ReaperAction Seek(double seconds) => new(ReaperActionKind.Seek, start: seconds);
    /// <summary>
    /// The bar count is stored in Number.
    /// </summary>
    public static ReaperAction SeekBarsBefore(double seconds, int bars) =>
        new(ReaperActionKind.SeekBarsBefore, bars, start: seconds);
    /// <summary>
    /// Moves the play position by a change in seconds.
    /// </summary>
    public static ReaperAction Nudge(double seconds) => new(ReaperActionKind.Nudge, start: seconds);
    public static ReaperAction Play() => new(ReaperActionKind.Play);
    public static ReaperAction Stop() => new(ReaperActionKind.Stop);
    public static ReaperAction Record() => new(ReaperActionKind.Record);
    public static ReaperAction Loop(double start, double end) => new(ReaperActionKind.Loop, start: start, end: end);
    public static ReaperAction LoopOff() => new(ReaperActionKind.LoopOff);
    public static ReaperAction StopAtEnd(double start, double end) =>
        new(ReaperActionKind.StopAtEnd, start: start, end: end);
    public static ReaperAction StopAtEndOff() => new(ReaperActionKind.StopAtEndOff);
    /// <summary>
    /// Switches smooth seeking on or off.
    /// </summary>
    public static ReaperAction SmoothSeek(bool on) => new(ReaperActionKind.SmoothSeek, on: on);
    /// <summary>
    /// Switches MIDI timecode sync on or off.
    /// </summary>
    public static ReaperAction TimecodeSync(bool on) => new(ReaperActionKind.TimecodeSync, on: on);
    /// <summary>
    /// Switches the metronome on or off; the command carries the value it should now have.
    /// </summary>
    public static ReaperAction Metronome(bool on) => new(ReaperActionKind.Metronome, on: on);
    public static ReaperAction MidiReset() => new(ReaperActionKind.MidiReset);
    /// <summary>
    /// Asks the script to re-send the play state, the position and the tempo.
    /// </summary>
    public static ReaperAction ResendPosition() => new(ReaperActionKind.ResendPosition);
}

/// <summary>
/// Sends <see cref="ReaperAction"/>s to REAPER on a queue of its own.
/// The queue is drained one batch at a time, and REAPER is given a moment between two.
/// </summary>
public static class ReaperController
{
    /// <remarks>
    /// What an error means, stated once so every callback reports the same situation in the
    /// same words. The REAPER process is found separately — in <c>ReaperPresence</c> — so
    /// these name the two things that can actually be wrong.
    /// </remarks>
    public const string NotLinkedHint = "Couldn’t reach REAPER.";
    public const string NotRunningHint = "REAPER isn’t running.";

    /// <summary>
    /// Static initializers run in textual order, so the queue exists before the worker field below
    /// starts consuming it.
    /// </summary>
    private static readonly BlockingCollection<Action> Queue = new(new ConcurrentQueue<Action>());
    /// <summary>
    /// Held only so the worker starts as soon as the class is first touched.
    /// </summary>
    private static readonly Thread Worker = StartWorker();

    private static Thread StartWorker()
    {
        var thread = new Thread(() =>
        {
            // This blocks while the queue is empty and hands out jobs one at a time in the order
            // they were added.
            foreach (var job in Queue.GetConsumingEnumerable())
            {
                // A job that throws is dropped and the next one still runs.
                try { job(); }
                catch { /* one failed batch never kills the queue */ }
            }
        })
        {
            // Being a background thread, it does not keep the process alive, and jobs still queued
            // at exit are lost.
            IsBackground = true,
            Name = "veltevo.reaper.actions",
        };
        thread.Start();
        return thread;
    }

    private static void Report(Action<string> callback, string message) =>
        OnUi(() => callback(message));

    /// <summary>
    /// Runs work on the UI thread. Without a WPF application the work runs right here.
    /// </summary>
    private static void OnUi(Action work)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            work();
            return;
        }
        // This returns at once and the work runs later on the UI thread. Without a dispatcher it
        // runs synchronously on the calling thread, which may be the worker.
        dispatcher.BeginInvoke(work);
    }

    /// <summary>
    /// How long REAPER gets to make sense of one batch before the next goes out.
    /// </summary>
    private const int SettleMs = 160;
    /// <summary>
    /// Longer than <see cref="SettleMs"/>, after a batch that holds a stop.
    /// </summary>
    private const int PostStopSettleMs = 250;

    /// <summary>
    /// Queues a batch of actions for REAPER. <paramref name="onError"/> hears why a batch
    /// couldn't go out; <paramref name="onComplete"/> runs once REAPER has had time to settle.
    /// </summary>
    public static void Send(
        IReadOnlyList<ReaperAction> actions,
        Action<string> onError,
        Action? onComplete = null,
        bool syncReleased = false)
    {
        // An empty batch is never queued, so its completion does not wait behind pending batches.
        if (actions.Count == 0)
        {
            if (onComplete is not null) OnUi(onComplete);
            return;
        }

        // While the pairing is listening alone, a play or a record first lets go of the
        // main's clock, then starts after a short wait.
        if (!syncReleased && PairingGate.IsListeningAlone &&
            actions.Any(a => a.Kind is ReaperActionKind.Play or ReaperActionKind.Record))
        {
            ShowLog.Line("·  Pairing: link down — this REAPER lets go of the main's clock to start by itself");
            // This is set before anything is queued, so the pairing sees the clock as released
            // from this point on.
            PairingGate.SyncReleased = true;
            // Sync-off is queued now and the real batch only after the timer, so REAPER always
            // gets "sync off" first.
            Send([ReaperAction.TimecodeSync(false)], onError, syncReleased: true);
            OnUi(() =>
            {
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    // Long enough for REAPER to have let the transport go.
                    Interval = TimeSpan.FromMilliseconds(250)
                };
                timer.Tick += (_, _) =>
                {
                    // Stopping on the first tick makes the timer fire exactly once.
                    timer.Stop();
                    // Passing syncReleased as true keeps this second call from releasing the clock
                    // again.
                    Send(actions, onError, onComplete, syncReleased: true);
                };
                timer.Start();
            });
            return;
        }

        if (!Licensing.RuntimeFlags.StopRequested)
        {
            if (onComplete is not null) OnUi(onComplete);
            return;
        }

        // While the pairing owns the transport, record and stop-at-end stay with it, and a
        // play or a stop goes out only while the pairing holds it.
        if (PairingGate.IsGating)
        {
            // Filtering happens when the batch is enqueued, using the gate's state at that moment
            // rather than when the batch goes out.
            actions = actions.Where(a => a.Kind is not (ReaperActionKind.Record or ReaperActionKind.StopAtEnd) &&
                (a.Kind != ReaperActionKind.Play || PairingGate.IsHoldingArming) &&
                (a.Kind != ReaperActionKind.Stop || PairingGate.IsHoldingMainStop)).ToList();
            if (actions.Count == 0)
            {
                if (onComplete is not null) OnUi(onComplete);
                return;
            }
        }

        // This copies the list, so changes the caller makes after Send returns never reach the
        // queued batch.
        var work = actions.ToArray();
        Queue.Add(() =>
        {
            // How long REAPER is given to absorb the batch before completion is reported.
            int settle = 0;
            // The finally block reports completion on every path, including the early returns and
            // a failed send. Settle stays 0 then, so completion is reported without delay.
            try
            {
                // REAPER running is not the same as the link being up, so each gets its own
                // reason.
                if (!ReaperPresence.IsReaperRunning) { Report(onError, NotRunningHint); return; }
                if (!ReaperLink.Shared.IsLinked(3)) { Report(onError, NotLinkedHint); return; }

                var commands = new List<string>(work.Length);
                bool stopped = false;

                // The invariant culture always writes a '.' decimal point whatever the machine's
                // locale, so 12.5 seconds goes out as "seek 12.500000".
                var invariant = CultureInfo.InvariantCulture;
                foreach (var a in work)
                {
                    switch (a.Kind)
                    {
                        case ReaperActionKind.GoToMarker:
                            commands.Add(string.Format(invariant, "marker {0}", a.Number));
                            break;
                        case ReaperActionKind.GoToRegion:
                            commands.Add(string.Format(invariant, "region {0}", a.Number));
                            break;
                        case ReaperActionKind.Seek:
                            // F6 gives six decimals, which is one-microsecond resolution.
                            commands.Add(string.Format(invariant, "seek {0:F6}", a.Start));
                            break;
                        case ReaperActionKind.SeekBarsBefore:
                            // Bars travel in Number, e.g. "seekbars 30.000000 2".
                            commands.Add(string.Format(invariant, "seekbars {0:F6} {1}", a.Start, a.Number));
                            break;
                        case ReaperActionKind.Nudge:
                            commands.Add(string.Format(invariant, "nudge {0:F6}", a.Start));
                            break;
                        case ReaperActionKind.Play:
                            commands.Add("play");
                            break;
                        case ReaperActionKind.Stop:
                            commands.Add("stop");
                            stopped = true;
                            break;
                        case ReaperActionKind.Record:
                            commands.Add("record");
                            break;
                        case ReaperActionKind.MidiReset:
                            commands.Add("midireset");
                            break;
                        case ReaperActionKind.ResendPosition:
                            commands.Add("resend");
                            break;
                        case ReaperActionKind.Loop:
                            commands.Add(string.Format(invariant, "loop {0:F6} {1:F6}", a.Start, a.End));
                            break;
                        case ReaperActionKind.LoopOff:
                            commands.Add("loop off");
                            break;
                        case ReaperActionKind.StopAtEnd:
                            commands.Add(string.Format(invariant, "stopat {0:F6} {1:F6}", a.Start, a.End));
                            break;
                        case ReaperActionKind.StopAtEndOff:
                            commands.Add("stopat off");
                            break;
                        case ReaperActionKind.SmoothSeek:
                            commands.Add(a.On ? "smooth on" : "smooth off");
                            break;
                        case ReaperActionKind.TimecodeSync:
                            commands.Add(a.On ? "sync on" : "sync off");
                            break;
                        case ReaperActionKind.Metronome:
                            // Metronome is sent as 1 or 0, not as on or off like the other
                            // switches.
                            commands.Add(a.On ? "metronome 1" : "metronome 0");
                            break;
                    }
                }

                // The whole batch goes out as one message with one command per line, e.g. "marker
                // 3\nplay".
                ReaperLink.Shared.Send(string.Join("\n", commands));
                // This is only reached after a successful send. A batch holding any stop waits 250
                // ms, any other batch 160 ms.
                settle = stopped ? PostStopSettleMs : SettleMs;
            }
            finally
            {
                if (onComplete is not null)
                {
                    if (settle == 0) OnUi(onComplete);
                    else Task.Delay(settle).ContinueWith(_ => OnUi(onComplete));
                }
            }
        });
    }

    /// <summary>
    /// Writes the link's own account of itself to a file in the temp folder.
    /// </summary>
    public static void DumpLinkState(Action<string> onComplete)
    {
        // Queuing this means the dump waits behind batches already pending, so it reflects the
        // link after they have gone out.
        Queue.Add(() =>
        {
            var link = ReaperLink.Shared;
            var surface = ReaperLink.ConfiguredSurface();
            var lines = new List<string>
            {
                $"REAPER running: {ReaperPresence.IsReaperRunning}",
                $"Script alive: {link.IsLinked(3)}  last heartbeat {link.LastHeartbeat:O}",
                $"OSC last heard: {link.LastOsc:O}",
                $"Script version: {link.ScriptVersion ?? "—"}  expected {ReaperLink.ExpectedScriptVersion}",
                $"REAPER version: {link.ReaperVersion ?? "—"}",
                $"Script installed: {ReaperInstaller.IsInstalled}  up to date: {ReaperInstaller.IsUpToDate}",
                $"Startup hook: {ReaperInstaller.IsHooked}",
                "OSC surface in reaper.ini: " + (surface is { } s ? $"REAPER {s.ReaperPort} ↔ app {s.AppPort}" : "none"),
                "App folder: " + ReaperLink.Folder,
            };

            // The file name is fixed, so each dump overwrites the last one.
            var path = Path.Combine(Path.GetTempPath(), "veltevo-reaper-link-dump.txt");
            try
            {
                File.WriteAllLines(path, lines);
                Report(onComplete, "Wrote link state to " + path);
            }
            catch (Exception ex)
            {
                Report(onComplete, "Couldn’t write the link state: " + ex.Message);
            }
        });
    }
}
