using System.Windows.Input;

namespace VelteVo;

/// <summary>
/// The one-time welcome screen. Behind its own defaults key: once shown, not
/// shown again until <see cref="Reset"/>.
/// </summary>
public static class FirstLaunchTour
{
    /// <summary>
    /// Changing this key makes the tour count as not shown for everyone.
    /// </summary>
    public const string ShownKey = "veltevo.firstLaunchTour.shown.v1";
    public const string Website = "https://veltevo.example";

    public static bool HasBeenShown => Defaults.Bool(ShownKey);

    /// <summary>Remember that the tour has been shown. Flushed now rather than
    /// at quit.</summary>
    public static void MarkShown()
    {
        Defaults.Set(ShownKey, true);
        // Flushed at once so a crash before quitting does not bring the tour back.
        Defaults.Flush();
    }

    /// <summary>Back to the welcome: the tour counts as not yet shown.</summary>
    public static void Reset() => Defaults.Remove(ShownKey);

    /// <summary>
    /// The overlay's handler for keystrokes passed on to it.
    /// </summary>
    public static Action<KeyEventArgs>? KeyHandler { get; internal set; }
}
