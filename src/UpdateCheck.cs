namespace VelteVo;

/// <summary>
/// The update check. No update service is named anywhere in this program, so there is nothing to
/// ask: every check takes the no-update path, and the app never quits to install an update.
/// The hand-over of an open Show across an update restart is kept, so that it works as soon as an
/// update can quit the app.
/// </summary>
public static class UpdateCheck
{
    private const string CarriedKey = "updateCarriedShow";

    /// <summary>True while the app is closing to install an update; never, without an update service.</summary>
    public static bool QuittingForUpdate => false;

    /// <summary>The quiet check at launch: with no service there is nothing to find or to tell.</summary>
    public static void RunAtStartup(Window owner) =>
        ShowLog.Line("·  Update check: no update service, so no update is looked for");

    /// <summary>The check asked for from the About window: tells the user what it found.</summary>
    public static void CheckFromAbout(Window owner) =>
        MessageBox.Show(owner,
            "No update service is set up for this copy of VelteVo, so there is no newer version to offer.",
            "Check for Updates", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Marks that the open Show was written to the recovery file for the update, so the next launch
    /// reopens it rather than offering it as a crash recovery.
    /// </summary>
    public static void CarryShowAcrossUpdate()
    {
        Defaults.Set(CarriedKey, true);
        Defaults.Flush();
    }

    /// <summary>Whether a Show was carried across an update; the mark is cleared as it is read.</summary>
    public static bool TakeCarriedShow()
    {
        bool carried = Defaults.Bool(CarriedKey);
        if (carried) Defaults.Remove(CarriedKey);
        return carried;
    }
}
