/*
 * Asks Windows to keep the system and display awake from Begin until End, each through one
 * execution-state call.
 */
using System.Runtime.InteropServices;

namespace VelteVo;

/// <summary>
/// What keeps Windows from sleeping mid-show.
/// </summary>
public static class StayAwake
{
    const uint ES_CONTINUOUS = 0x80000000;
    const uint ES_SYSTEM_REQUIRED = 0x1;
    const uint ES_DISPLAY_REQUIRED = 0x2;

    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    private static extern uint SetThreadExecutionState(uint flags);

    public static void Begin()
    {
        try
        {
            // ES_CONTINUOUS keeps this request in force for the calling thread until a later call
            // replaces it.
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        }
        catch
        {
        }
    }

    public static void End()
    {
        try
        {
            // ES_CONTINUOUS alone withdraws both requirements Begin set.
            SetThreadExecutionState(ES_CONTINUOUS);
        }
        catch
        {
        }
    }
}
