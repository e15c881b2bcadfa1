using VelteVo.Jalmetec.Core;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// Asks before the Setlist is rebuilt from Jalmetec Live's Locators, and how. Jalmetec Live has
/// one kind of song mark, so the one way offered is the naming rules the Locators follow.
/// </summary>
public static class ImportLocatorsSheet
{
    /// <summary>The chosen way to import, or null when the import was declined.</summary>
    public static SongStore.ImportMode? Ask(Window owner, AppSettings settings)
    {
        var sheet = new SheetWindow(owner, settings, "Import Locators from Jalmetec Live?")
            .Text("Live’s Locators are read in order, in pairs: a Song’s start, then its end. A Locator named “End”, “Fin” or “Stop” ends the Song before it, and Locators named as sections (Verse, Chorus, Bridge, Solo) stay inside their Song. The Setlist is replaced; Undo brings it back.");
        sheet.Button("Cancel", isCancel: true).Button("Import", isDefault: true);
        sheet.ShowDialog();
        // Closing the sheet any other way leaves Result null, which declines the import.
        return sheet.Result == "Import" ? SongStore.ImportMode.ByRules : null;
    }
}
