using System.IO;
using System.Linq;
using System.Windows;
using App.Strings;

namespace VelteVo;

public partial class App : System.Windows.Application
{
    private bool _reportingError;

    /// <summary>The single MIDI endpoint for the app's lifetime — both
    /// editions' remote controls share it.</summary>
    public MidiControl Midi { get; private set; } = null!;

    /// <summary>A Show named on the command line, for the window to open.</summary>
    internal string? PendingShowFile { get; set; }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // Only an existing file counts; arguments starting with '-' or '/' are taken as switches
        // and skipped, and with several paths the last one wins. No match gives null.
        var argument = ShowFileArgument(e.Args);

        // A second launch hands its Show to the window already running and
        // leaves.
        if (!SingleInstance.Claim())
        {
            // With no Show named, a fixed token is handed over instead, so the running window
            // still hears of the second launch.
            SingleInstance.HandOver(argument ?? SingleInstance.BringForward);
            // Return straight after Shutdown so a second launch never loads defaults, opens MIDI
            // or makes a window.
            Shutdown();
            return;
        }

        PendingShowFile = argument;

        StayAwake.Begin();
        Defaults.Load();

        Midi = new MidiControl();
        Midi.Start();

        // One handler for whatever slips through — it tells them what happened
        // rather than just dying.
        DispatcherUnhandledException += OnDispatcherException;

        // The licence window reads the UI font, its prose style and its button style under hidden
        // keys, so each is published under that key too.
        Resources[StringTable.StringEntry27()] = Resources["UiFont"];
        Resources[StringTable.StringEntry29()] = Resources["SheetProse"];
        Resources[StringTable.StringEntry62()] = Resources["SheetButton"];

        var window = new MainWindow(Midi);
        MainWindow = window;
        window.Show();
    }

    /// <summary>
    /// Last-ditch: something escaped the normal handling. Tell the musician
    /// rather than letting the app die, and keep the window up.
    /// </summary>
    private void OnDispatcherException(object? sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled is what keeps the app running after the exception.
        e.Handled = true;

        // An exception thrown while reporting would land here again. The flag stops that loop, and
        // it is cleared only once the dispatcher is idle, so reports resume afterwards.
        if (_reportingError) return;
        _reportingError = true;
        try
        {
            if (MainWindow is MainWindow mw)
                mw.ReportError("Something went wrong: " + e.Exception.Message);
        }
        finally
        {
            Dispatcher.BeginInvoke(new System.Action(() => _reportingError = false),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Defaults.Flush();
        ShowLog.Flush();
        // Midi is still null when a second launch shuts down before reaching it, hence the
        // null-conditional.
        Midi?.Stop();
        StayAwake.End();
        SingleInstance.Release();
        base.OnExit(e);
    }

    /// <summary>The file named by the last argument that looks like a path, made full: a second
    /// launch hands it to a copy running in another folder.</summary>
    private static string? ShowFileArgument(string[] args)
        => args.LastOrDefault(a => !string.IsNullOrWhiteSpace(a)
            && a[0] != '-' && a[0] != '/' && File.Exists(a)) is { } path ? Path.GetFullPath(path) : null;
}
