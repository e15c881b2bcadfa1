/*
 * Holds one process-wide stop flag; it is volatile, so a value set on one thread is seen by
 * readers on other threads.
 */
namespace Licensing;

internal static class RuntimeFlags
{
    private static volatile bool stopRequested;

    public static bool StopRequested
    {
        get => stopRequested;
        set => stopRequested = value;
    }
}
