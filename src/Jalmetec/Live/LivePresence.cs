using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace VelteVo.Jalmetec.Live;

/// <summary>
/// Whether Jalmetec Live — the process — is running, for the UI. Process existence only, no
/// link: the Control Script answering, or not, is <see cref="LiveLink.IsLinked"/>'s subject,
/// and the two can come apart.
///
/// Polled on a background timer, and every view of the state shares <see cref="IsLiveRunning"/>'s
/// reading.
/// </summary>
public sealed class LivePresence : INotifyPropertyChanged, IDisposable
{
    private const string ProcessPrefix = "Jalmetec Live";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1.5);
    private static readonly object Gate = new();

    /// <summary>
    /// Shared by every instance; volatile because the poller and UI threads read and write it
    /// without a lock.
    /// </summary>
    private static volatile bool _isRunning;

    private static System.Threading.Timer? _poller;

    /// <summary>The latest reading.</summary>
    public static bool IsLiveRunning => _isRunning;

    /// <summary>
    /// Reads the process list now and announces the change if there is one.
    /// </summary>
    public static bool CheckNow()
    {
        bool running = Probe();
        // Announces only on a change, so repeated equal readings raise nothing.
        if (running != _isRunning)
        {
            _isRunning = running;
            Announce(running);
        }
        return running;
    }

    private static bool Probe()
    {
        try
        {
            Process[] all = Process.GetProcesses();
            try
            {
                foreach (Process process in all)
                {
                    try
                    {
                        // A case-insensitive prefix match: any process whose name starts with
                        // "Jalmetec Live" counts, whatever follows.
                        if (process.ProcessName.StartsWith(ProcessPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        /* a process vanishing mid-scan: skip it */
                    }
                }
            }
            finally
            {
                // Runs even after the early return, so every Process from the snapshot is
                // released.
                foreach (Process process in all)
                {
                    process.Dispose();
                }
            }
        }
        catch
        {
            /* enumeration failed: keep what we last knew rather than flicker */
            return _isRunning;
        }
        return false;
    }

    private static void EnsurePolling()
    {
        lock (Gate)
        {
            // Created once for all instances. The first tick comes only after 1.5 s, which is why
            // the constructor also checks at once.
            _poller ??= new System.Threading.Timer(_ => CheckNow(), null, PollInterval, PollInterval);
        }
    }

    /// <summary>On the UI thread, because subscribers update view state right away.</summary>
    private static void Announce(bool running)
    {
        System.Action<bool>? handler = Changed;
        if (handler is null)
        {
            return;
        }
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            handler(running);
            return;
        }
        // Posted so the timer thread never waits on the UI.
        dispatcher.BeginInvoke(handler, running);
    }

    private static event Action<bool>? Changed;

    public LivePresence()
    {
        EnsurePolling();
        // Set directly, so no PropertyChanged fires before anyone can subscribe.
        _running = CheckNow();
        Changed += OnChanged;
    }

    private bool _running;

    public bool IsRunning
    {
        get => _running;
        private set
        {
            if (_running == value)
            {
                return;
            }
            _running = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
        }
    }

    private void OnChanged(bool running)
    {
        IsRunning = running;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Dispose()
    {
        // Without this the static event would keep this instance alive and updating for the rest
        // of the process.
        Changed -= OnChanged;
    }
}
