namespace VelteVo;

/// <summary>
/// The app's own disposition about a pairing that is watching it — the link's
/// raising and falling, and the program's own stops and set-up.
/// Written and read from several threads, so volatile rather than locked:
/// each write is a single whole value and the readers act on the latest one.
/// </summary>
static class PairingGate
{
    /*
     * A pairing that watches this app at all, not whether the link is up.
     */
    static volatile bool _listening;

    /// <summary>A pairing watches this app at all, before or since it was joined.</summary>
    public static bool IsListening => _listening;

    public static void Set(bool listening) => _listening = listening;

    static volatile bool _up;

    /// <summary>
    /// Whether a pairing's link is up, as against one that is not joined yet
    /// or whose link has fallen.
    /// </summary>
    public static bool LinkUp => _up;

    public static void SetLinkUp(bool up) => _up = up;

    public static volatile bool SyncReleased;

    /// <summary>Whether a pairing is watching this app and is joined — what the
    /// play gate and the restart gate act on.</summary>
    public static bool IsGating => _listening && _up;

    /// <summary>
    /// Whether a pairing is watching this app while its link is not up.
    /// </summary>
    public static bool IsListeningAlone =>
        _listening && !_up;

    /*
     * This program putting its own show down for a reason only it knows.
     * A flag set for the length of the body.
     */
    static volatile bool _ownStop;

    /// <summary>Whether this program is stopping itself, and no one asked it to.</summary>
    public static bool IsHoldingOwnStop => _ownStop;

    /// <summary>
    /// Brackets <paramref name="body"/> as this program stopping itself, so
    /// its own calls cannot come back through the bridge as a gesture of the
    /// performer's.
    /// </summary>
    public static void WithOwnStop(Action body)
    {
        // The flags are not counted. A nested bracket clears the flag when it returns, while the
        // outer body is still running.
        _ownStop = true;
        // The finally clears the flag even when the body throws.
        try { body(); } finally { _ownStop = false; }
    }

    /*
     * Arming: this program setting itself up. A flag set for the length of
     * the body, like the own stop.
     */
    static volatile bool _arming;

    public static bool IsHoldingArming => _arming;

    /// <summary>
    /// Brackets <paramref name="body"/> as this program setting itself up, so
    /// its own calls cannot come back through the bridge as a gesture of the
    /// performer's asked of itself.
    /// </summary>
    public static void WithArming(Action body)
    {
        _arming = true;
        try { body(); } finally { _arming = false; }
    }

    /*
     * This program stopping the show because the pairing's Stop arrived, in
     * reply to the pairing rather than unprompted.
     */
    static volatile bool _mainStop;

    public static bool IsHoldingMainStop => _mainStop;

    public static void WithMainStop(Action body)
    {
        _mainStop = true;
        try { body(); } finally { _mainStop = false; }
    }

    /// <summary>
    /// When the DAW has already stopped and a pairing listens, runs
    /// <paramref name="body"/> without announcing a Stop; otherwise as
    /// <see cref="WithMainStop(Action)"/>.
    /// </summary>
    public static void WithMainStop(bool dawStopped, Action body)
    {
        // On this path the main-stop flag is never set, so IsHoldingMainStop stays false while the
        // body runs.
        if (dawStopped && Pairing.Shared.IsListening)
        {
            ShowLog.Line("·  Pairing: this DAW has stopped already — no Stop sent to it");
            body();
            return;
        }

        WithMainStop(body);
    }
}
