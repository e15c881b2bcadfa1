using System.Runtime.InteropServices;

namespace VelteVo;

/// <summary>
/// Whether the app is in the foreground. Background hotkeys and following an external playhead act
/// only while it is not.
/// </summary>
public static class AppActivation
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// True while the foreground window belongs to this process. It asks the system rather than
    /// WPF's windows, so it may be read from any thread (the MIDI clock reads it off the UI thread).
    /// </summary>
    public static bool IsActive
    {
        get
        {
            nint window = GetForegroundWindow();
            if (window == 0) return false;
            GetWindowThreadProcessId(window, out uint process);
            return process == (uint)Environment.ProcessId;
        }
    }
}
