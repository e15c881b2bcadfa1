/*
 * Builds the view for the chosen edition. Make dispatches on the enum to one builder per edition.
 * Each builder logs a start banner, then creates that edition's own settings, song store and sync
 * object, and wires the store to them. Only after that wiring does it hand everything to that
 * edition's view constructor.
 */
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Live;
using VelteVo.Jalmetec.Views;

namespace VelteVo;

/// <summary>
/// The one place that names both editions, and so the one place that cannot live
/// in either of them.
/// </summary>
internal static class EditionBindings
{
    /// <summary>
    /// Any enum value other than the two handled editions throws ArgumentOutOfRangeException rather
    /// than returning null.
    /// </summary>
    public static IEditionView Make(Edition edition, System.Windows.Window host,
        WindowLayout layout, MidiControl midi, IEditionShell shell) => edition switch
    {
        Edition.Jalmetec => MakeJalmetec(host, layout, midi, shell),
        Edition.Reaper => MakeReaper(host, layout, midi, shell),
        _ => throw new ArgumentOutOfRangeException(nameof(edition)),
    };

    private static IEditionView MakeJalmetec(System.Windows.Window host, WindowLayout layout,
        MidiControl midi, IEditionShell shell)
    {
        ShowLog.StartBanner(Edition.Jalmetec, new[] { "expects Control Script 1.17" });
        var settings = new AppSettings();
        var store = new SongStore();
        var sync = new LiveSync();
        // The store reads and applies appearance through this settings instance's delegates, and
        // its Midi property points at the same sync object the view receives.
        store.AppearanceProvider = settings.Snapshot;
        store.AppearanceApplier = settings.Apply;
        store.Midi = sync;
        return new VelteVo.Jalmetec.Views.EditionView(host, layout, store, settings, sync, midi, shell);
    }

    private static IEditionView MakeReaper(System.Windows.Window host, WindowLayout layout,
        MidiControl midi, IEditionShell shell)
    {
        // Same order as Jalmetec: banner, then wiring, then the view.
        ShowLog.StartBanner(Edition.Reaper, new[] { "expects Publisher Script 1.17" });
        var settings = new VelteVo.Reaper.Core.AppSettings();
        var store = new VelteVo.Reaper.Core.SongStore();
        var sync = new VelteVo.Reaper.Reaper.ReaperSync();
        store.AppearanceProvider = settings.Snapshot;
        store.AppearanceApplier = settings.Apply;
        store.Midi = sync;
        return new VelteVo.Reaper.Views.EditionView(host, layout, store, settings, sync, midi, shell);
    }
}
