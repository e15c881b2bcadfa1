using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace VelteVo.Reaper.Reaper;

/// <summary>
/// Whether REAPER itself is running, found by looking at the processes on this machine - so it needs
/// no script running inside REAPER and no network.
/// </summary>
public sealed class ReaperPresence : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    /// <summary>The process REAPER runs as.</summary>
    private const string ProcessName = "reaper";
    /// <summary>
    /// Process list polling interval; the first check by the timer also comes after this delay.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1.5);
    private static readonly object Gate = new();
    /// <summary>
    /// Volatile because the timer thread writes this and other threads read it.
    /// </summary>
    private static volatile bool _isRunning;
    private static System.Threading.Timer? _poller;
    private bool _running;

    /// <summary>Raised (on the UI thread) when it turns out that REAPER has opened or closed.</summary>
    private static event Action<bool>? Changed;

    /// <summary>Whether a REAPER process is running right now.</summary>
    public static bool IsReaperRunning => _isRunning;

    /// <summary>Looks again, now, and returns what it finds.</summary>
    public static bool CheckNow()
    {
        bool now = Probe();
        if (now != _isRunning)
        {
            _isRunning = now;
            Announce(now);
        }
        return now;
    }

    private static bool Probe()
    {
        try
        {
            Process[] all = Process.GetProcesses();
            // The name is compared without regard to case.
            try { foreach (Process p in all) { try { if (string.Equals(p.ProcessName, ProcessName, StringComparison.OrdinalIgnoreCase)) return true; } catch { } } }
            finally { foreach (Process p in all) p.Dispose(); }
        }
        catch
        {
            return _isRunning; // could not look just now: keep what we thought
        }
        return false;
    }

    /// <summary>Starts the poller the first time anything wants the answer. One poller; any listener is told.</summary>
    private static void EnsurePolling()
    {
        lock (Gate)
            _poller ??= new System.Threading.Timer(_ => CheckNow(), null, PollInterval, PollInterval);
    }

    private static void Announce(bool running)
    {
        // Copying to a local means a handler removed at the same moment cannot leave a null to
        // invoke.
        var changed = Changed;
        if (changed is null) return;
        var dispatcher = Application.Current?.Dispatcher;
        // With no WPF application there is no dispatcher, so listeners run on the calling thread,
        // which may be the timer's.
        if (dispatcher is null) { changed(running); return; }
        // The timer fires off the UI thread; BeginInvoke queues the notification so listeners
        // update bindings on the UI thread.
        dispatcher.BeginInvoke(changed, running);
    }

    /// <summary>Whether REAPER is running. Changes come now and then, and <see cref="System.ComponentModel.INotifyPropertyChanged"/> names them.</summary>
    public bool IsRunning
    {
        get => _running;
        private set
        {
            if (_running == value) return;
            _running = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsRunning)));
        }
    }

    public ReaperPresence()
    {
        EnsurePolling();
        // The check runs at once so the first value is correct without waiting for the first tick.
        IsRunning = CheckNow();
        Changed += OnChanged;
    }

    private void OnChanged(bool running) => IsRunning = running;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The event is static, so an instance stays referenced until it unsubscribes here; the shared
    /// poller keeps running.
    /// </summary>
    public void Dispose() => Changed -= OnChanged;
}
