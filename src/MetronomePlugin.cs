using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.IO;
using System.Text.Json;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace VelteVo;

/// <summary>The metronome count-in handed to the metronome plugin inside the DAW: its copies
/// say hello over a loopback UDP socket, the chosen one counts in and reports where beat 1
/// fell, and the lead the playback start is pressed with is learned from those reports.</summary>
public sealed class MetronomePlugin
{
    /// <summary>The loopback port the plugin copies talk to.</summary>
    public const int Port = 47812;

    /// <summary>The DAW names a copy gives in its hello.</summary>
    public static class Daw
    {
        public const string Live = "live";
        public const string Reaper = "reaper";
    }

    /// <summary>
    /// The one instance every caller shares; the constructor is private, so no second socket is
    /// opened on the port.
    /// </summary>
    public static MetronomePlugin Shared { get; } = new();

    /// <summary>One plugin copy heard from, keyed by the name it gives in its hello.</summary>
    private sealed class Copy
    {
        public string Daw = "";
        public IPEndPoint From;
        public double Started;
        public bool Active;  // its transport is playing right now
        public bool On;      // the metronome parameter's reading
        public double Seen;  // machine ms when the hello arrived
    }

    /// <summary>
    /// Every field below is read and written only under this lock: the receive loop, the watchdog
    /// timer and the timing thread all touch them.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Copy> _copies = new();  // keyed by the copy's name
    private UdpClient _socket;
    private string _daw;          // which DAW the copies are listened for in, or null
    private string _lastChosen;    // announce a change of choice once
    private CountIn _countIn;
    private int _serial;          // to detect a countIn overtaking the wait
    private MetronomePlugin() { }

    /// <summary>A count-in asked of the plugin, pending until its result or a cancel.</summary>
    private sealed class CountIn
    {
        public int Id;
        public string Daw = "";
        public IPEndPoint To;
        public bool Started;
        public Action Fire;
        public Action Press = () => { }, Failed = () => { };
        public System.Threading.Timer Watchdog;
        public double LeadUsed;  // the lead the press was timed with
        // Which audio-engine block the plugin wakes at, and how long that block lasts.
        public int Block;          // samples
        public double BlockMs;
    }

    /// <summary>Listen for the plugin copies in this DAW, opening the socket if it isn't
    /// open yet.</summary>
    public void Start(string daw)
    {
        // Clearing the last choice makes the next chosen copy be logged again, even if it is the
        // same one as before.
        lock (_gate) { _daw = daw; _lastChosen = null; }
        OpenSocket();
    }

    /// <summary>Stop listening for a DAW and cancel a pending count-in; the socket stays
    /// open.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            CancelLocked(tellPlugin: true);
            _daw = null;
        }
    }

    /// <summary>The active copy in this DAW that started first, logging when the choice
    /// changes; null when there is none.</summary>
    private Copy ChosenLocked()
    {
        // Only copies that report their transport playing and that said hello within the last 1.5
        // s count. Of those, the lowest Started wins, so the earliest-started copy stays chosen
        // while newer ones come and go.
        if (_daw is not { } daw) return null;
        var now = NowMs();
        var best = _copies.Where(pair => pair.Value.Daw == daw && pair.Value.Active
                                                               && now - pair.Value.Seen < 1500)
            .OrderBy(pair => pair.Value.Started).FirstOrDefault();
        // FirstOrDefault on an empty sequence gives a default pair whose Value is null.
        if (best.Value is null)
        {
            if (_lastChosen != null)
            {
                _lastChosen = null;
                ShowLog.Line("·  Metronome plugin gone — the DAW's metronome and count-in");
            }
            return null;
        }
        if (_lastChosen != best.Key)
        {
            _lastChosen = best.Key;
            ShowLog.Line($"·  Metronome plugin found in {daw} (copy {best.Key})");
        }
        return best.Value;
    }

    /// <summary>Whether the chosen copy's metronome is on; null when no copy is chosen.</summary>
    public bool? FoundOn { get { lock (_gate) return ChosenLocked()?.On; } }

    /// <summary>Whether a copy of the plug-in is chosen, so a count-in can click through it.</summary>
    public bool IsFound => FoundOn is not null;

    /// <summary>Turn the metronome on or off on every active copy.</summary>
    public void SetOn(bool on)
    {
        lock (_gate)
            foreach (var chosen in ActiveLocked())
            {
                chosen.On = on;
                SendLocked($"metronome {(on ? 1 : 0)}", chosen.From);
            }
    }

    /// <summary>Ask the active copies to count in for the given bars. The chosen copy's start
    /// message times the press; failed runs on the UI thread when no copy is chosen or none
    /// starts within 350 ms.</summary>
    public void StartCountIn(int bars, Action fire, Action press, Action failed)
    {
        lock (_gate)
        {
            // Only one count-in is pending at a time; a new request drops the old one first.
            CancelLocked(tellPlugin: true);
            if (_daw is not { } daw || ChosenLocked() is not { } chosen)
            {
                OnUi(failed);
                return;
            }
            var ci = new CountIn
            {
                Id = ++_serial, Daw = daw, To = chosen.From, Fire = fire, Press = press, Failed = failed,
            };
            _countIn = ci;
            // Every active copy is asked to count in, but only the chosen copy's endpoint, kept in
            // To, is listened to for start and result.
            foreach (var active in ActiveLocked()) SendLocked($"countin {bars}", active.From);
            ci.Watchdog = new System.Threading.Timer(_ =>
            {
                lock (_gate)
                {
                    // A later count-in may have replaced this one, or its start may already have
                    // come. In either case the timer must not report a failure.
                    if (!ReferenceEquals(_countIn, ci) || ci.Started) return;
                    _countIn = null;
                }
                // The log line and the callback run after the lock is released.
                ShowLog.Line("·  Metronome plugin did not start the count-in — the DAW's own count-in instead");
                OnUi(failed);
            }, null, dueTime: 350, period: Timeout.Infinite);
        }
    }

    /// <summary>Drop the asked-for count-in, on the plugin's and the player's side both.</summary>
    public void CancelCountIn()
    {
        lock (_gate) CancelLocked(tellPlugin: true);
    }

    /// <summary>The copies a send reaches: in this DAW, transport on, a hello within the
    /// last 1.5 s, earliest start first.</summary>
    private List<Copy> ActiveLocked()
    {
        if (_daw is not { } daw) return new List<Copy>();
        var now = NowMs();
        return _copies.Values.Where(c => c.Daw == daw && c.Active && now - c.Seen < 1500).OrderBy(c => c.Started)
                             .ToList();
    }

    private void CancelLocked(bool tellPlugin)
    {
        if (_countIn is not { } ci) return;
        // A timer callback already in flight still runs, but the check in it finds _countIn
        // changed and returns.
        ci.Watchdog?.Dispose();
        _countIn = null;
        if (tellPlugin) foreach (var active in ActiveLocked()) SendLocked("cancel", active.From);
    }

    private void OpenSocket()
    {
        lock (_gate)
        {
            if (_socket != null) return;
            try
            {
                var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
                // SIO_UDP_CONNRESET off: a copy that went away must not fail the receives.
                socket.Client.IOControl(unchecked((int)0x9800000C), new byte[1], null);
                _socket = socket;
                _ = Task.Run(() => ReceiveLoop(socket));
            }
            catch (Exception e)
            {
                ShowLog.Line($"!  Metronome plugin: port {Port} is taken ({e.Message}) — " +
                             "the DAW's metronome and count-in");
            }
        }
    }

    private void SendLocked(string text, IPEndPoint to)
    {
        try { byte[] bytes = Encoding.UTF8.GetBytes(text); _socket?.Send(bytes, bytes.Length, to); }
        catch (Exception) { /* a missed send lands on the watchdog */ }
    }

    /// <summary>Runs off the UI thread. Malformed datagrams are ignored.</summary>
    private async Task ReceiveLoop(UdpClient socket)
    {
        while (true)
        {
            UdpReceiveResult result;
            // Disposing the socket is the only way out of the loop; any other receive error just
            // moves on to the next datagram.
            try { result = await socket.ReceiveAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { break; }
            catch (Exception) { continue; }
            try { Handle(Encoding.UTF8.GetString(result.Buffer).Trim(), result.RemoteEndPoint); }
            catch (Exception) { /* one malformed datagram must not end the loop */ }
        }
    }

    private void Handle(string text, IPEndPoint from)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        lock (_gate)
        {
            switch (parts[0])
            {
                // A hello carries: name, DAW, start position, transport playing (1), metronome on
                // (1). A later hello from the same name replaces the earlier entry whole.
                case "hello" when parts.Length >= 6 && double.TryParse(
                    parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var helloPpq):
                {
                    // The start anchors chosen-ness (the earliest start wins; see ChosenLocked).
                    _copies[parts[1]] = new Copy
                    {
                        From = from, Daw = parts[2], Started = helloPpq, Active = parts[4] == "1",
                        On = parts[5] == "1", Seen = NowMs(),
                    };
                    // A copy not heard from in 5 s is gone.
                    foreach (var dead in _copies.Where(p => NowMs() - p.Value.Seen > 5000).Select(p => p.Key).ToList())
                        _copies.Remove(dead);
                    break;
                }
                // Only the first start from the endpoint the count-in was sent to is acted on;
                // repeats and other copies are ignored.
                case "start" when parts.Length >= 4 && _countIn is { } pending && pending.To.Equals(from) &&
                                  !pending.Started:
                {
                    if (!TryNumber(parts[1], out var atMs) || !TryNumber(parts[2], out var beatMs) ||
                        !TryNumber(parts[3], out var beats))
                        break;
                    // The wait is the count-in's beats times the ms per beat, from the plugin's
                    // timestamp. For example, at 1000 with 4 beats of 500 ms, beat 1 plays at
                    // 3000. The range check compares this against NowMs, so it treats both as the
                    // same clock.
                    var playMs = atMs + beats * beatMs;
                    if (!double.IsFinite(playMs) || Math.Abs(playMs - NowMs()) >= 60_000)
                    {
                        // A wait that cannot be right: drop the count-in and report the failure.
                        var failed = pending.Failed;
                        CancelLocked(tellPlugin: true);
                        OnUi(failed);
                        break;
                    }
                    // Set before the timing thread starts, so the watchdog stands down and a
                    // repeated start is ignored.
                    pending.Started = true;
                    // The block the plugin wakes at and how long one lasts; a plugin that sends
                    // neither counts as block 0.
                    pending.Block = parts.Length > 4 && int.TryParse(parts[4], out var block) ? block : 0;
                    pending.BlockMs = parts.Length > 5 && TryNumber(parts[5], out var blockMs) ? blockMs : 0;
                    var lead = Lead(pending.Daw, pending.Block, pending.BlockMs);
                    pending.LeadUsed = lead;
                    // The press goes out early by the learned lead. With beat 1 at 3000 and a lead
                    // of 17, it goes at 2983.
                    var pressAt = atMs + beats * beatMs - lead;
                    var fire = pending.Fire;
                    var press = pending.Press;
                    var id = pending.Id;
                    // A thread that owns its own wait: sleep most of it, then busy-wait the end.
                    new Thread(() =>
                    {
                        // Sleep wakes late by up to a few ms, so it stops 3 ms short and the loop
                        // spins out the rest.
                        var remaining = pressAt - NowMs() - 3;
                        if (remaining > 0) Thread.Sleep(TimeSpan.FromMilliseconds(remaining));
                        while (NowMs() < pressAt) { /* spin out the last milliseconds */ }
                        // A cancel or a newer count-in changes _countIn, and then neither action
                        // runs.
                        lock (_gate) if (_countIn is not { } current || current.Id != id) return;
                        // The fire action runs on this timing thread, right at the mark; press is
                        // only queued to the UI thread.
                        fire?.Invoke();
                        OnUi(press);
                    }) { IsBackground = true, Priority = ThreadPriority.Highest,
                         Name = "veltevo.metronome.timing" }.Start();
                    ShowLog.Line(string.Create(CultureInfo.InvariantCulture,
                        $"·  Metronome plugin counts in {beats:F0} beats of {beatMs:F0} ms; " +
                        $"start in {Math.Max(0, pressAt - NowMs()):F0} ms ({lead:F1} ms early, buffer {pending.Block})"));
                    break;
                }
                case "result" when parts.Length >= 2 && _countIn is { } pending && pending.To.Equals(from) &&
                                   TryNumber(parts[1], out var late):
                {
                    // Clearing _countIn also makes a still-pending watchdog return without acting.
                    _countIn = null;
                    if (parts.Length >= 4)
                        ShowLog.Line($"·  Metronome plugin: beat 1 at ppq {parts[2]}; " +
                                     $"the DAW started playing at ppq {parts[3]}");
                    Learn(late, pending.LeadUsed, pending.Daw, pending.Block, pending.BlockMs);
                    break;
                }
            }
        }
    }

    /// <summary>The settings key the learned leads are kept under, per DAW, with blocks of
    /// 256 samples and more kept apart.</summary>
    private static string Key(string daw, int block) => "veltevo.metronomePlugin.delays." + daw + (block >= 256 ? ".large" : "");

    /// <summary>
    /// With no stored samples the lead is 17 ms. From 5 samples on, the lowest and highest are
    /// dropped. For example, 10, 12, 14, 15, 30 averages 12, 14, 15 to 13.67; with a 5.8 ms block
    /// the lead is 13.67 + 2.9 = 16.57.
    /// </summary>
    private static double Lead(string daw, int block, double blockMs)
    {
        var samples = (Defaults.StringArray(Key(daw, block)) ?? Array.Empty<string>())
            .Select(s => TryNumber(s, out var v) ? v : double.NaN).Where(d => !double.IsNaN(d)).OrderBy(d => d).ToList();
        if (samples.Count == 0) return 17;
        var trimmed = samples.Count >= 5 ? samples.Skip(1).Take(samples.Count - 2).ToList() : samples;
        return trimmed.Average() + blockMs / 2; // the lead is a wake lead: measure it from the block's middle
    }

    /// <summary>
    /// A positive late means the DAW's beat 1 came after the count-in's, so the sample grows and
    /// the next press goes earlier. Half a block is taken off before storing because Lead adds it
    /// back. For example, lead 19.9, late 3 and block 5.8 store 19.9 + 3 − 2.9 = 20.00. Offsets
    /// beyond ±80 ms are logged but not stored.
    /// </summary>
    private static void Learn(double late, double leadUsed, string daw, int block, double blockMs)
    {
        var within = Math.Abs(late) <= 80;
        if (within)
        {
            var samples = (Defaults.StringArray(Key(daw, block)) ?? Array.Empty<string>()).ToList();
            samples.Add(Math.Clamp(leadUsed + late - blockMs / 2, 0, 150).ToString("F2", CultureInfo.InvariantCulture));
            // Only the newest 7 samples are kept, so the lead follows recent behaviour.
            Defaults.Set(Key(daw, block), samples.Skip(Math.Max(0, samples.Count - 7)));
        }
        ShowLog.Line(string.Create(CultureInfo.InvariantCulture,
            $"·  Metronome plugin: the DAW's beat 1 came {late:+0.0;-0.0} ms from the count-in's") +
            (within ? string.Create(CultureInfo.InvariantCulture,
                $"; start now {Lead(daw, block, blockMs):F1} ms early (buffer {block})") : " — not kept"));
    }

    private static bool TryNumber(string s, out double value) => double.TryParse(
        s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Monotonic milliseconds from the high-resolution counter. Wall-clock changes do not move it.
    /// </summary>
    private static double NowMs() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Queued without waiting. Nothing runs when there is no application, as when it is shutting
    /// down.
    /// </summary>
    private static void OnUi(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);
}
