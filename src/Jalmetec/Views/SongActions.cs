using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// The edits the setlist's start and end menus make, put in terms of the store's own setlist
/// calls. The menus name a Song by its id and a Locator by its position in beats.
/// </summary>
public static class SongActions
{
    /// <summary>Marks the Song as performed without a backing track.</summary>
    public static void SetNoPlayback(SongStore store, Song song) =>
        store.SetSetlistEnd(song, SongStore.SetlistEndKind.NoBackingTrack);

    /// <summary>Ends the Song at the given Locator, or clears its end when null.</summary>
    public static void SetEndingNumber(SongStore store, Song song, int? number)
    {
        if (number is { } locator) store.SetSetlistEnd(song, SongStore.SetlistEndKind.Locator, locator);
        else store.SetSetlistEnd(song, SongStore.SetlistEndKind.None);
    }

    /// <summary>Ends the Song at the Locator standing at the given position.</summary>
    public static void MoveEnd(SongStore store, Guid id, double beats)
    {
        if (Find(store, id, beats) is { } found)
            store.SetSetlistEnd(found.Song, SongStore.SetlistEndKind.Locator, found.Locator.Number);
    }

    /// <summary>Starts the Song at the Locator standing at the given position.</summary>
    public static void MoveStart(SongStore store, Guid id, double beats)
    {
        if (Find(store, id, beats) is { } found)
            store.SetSetlistStart(found.Song, found.Locator);
    }

    /// <summary>
    /// The Song and the Locator the menu meant; null when either has gone since the menu opened.
    /// </summary>
    static (Song Song, SongStore.SetlistLocator Locator)? Find(SongStore store, Guid id, double beats)
    {
        if (store.IndexOf(id) is not { } index) return null;
        foreach (var locator in store.SetlistLocators)
            if (locator.Beats == beats) return (store.Songs[index], locator);
        return null;
    }
}
