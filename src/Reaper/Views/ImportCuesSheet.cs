using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Views;

/// <summary>
/// Asks which of REAPER's song marks to import: Markers, Regions or both. A kind the project
/// doesn't have is shown but can't be ticked, so the answer only ever names kinds that are there.
/// </summary>
public static class ImportCuesSheet
{
    /// <summary>The chosen kinds, or null when the import was declined.</summary>
    public static IReadOnlySet<SongKind>? Ask(Window owner, AppSettings settings, string heading,
        IReadOnlySet<SongKind> defaults, string? message = null, bool hasMarkers = true, bool hasRegions = true)
    {
        var sheet = new SheetWindow(owner, settings, heading);
        sheet.Text(message ?? "REAPER’s Markers are read in order, in pairs: a Song’s start, then its end. A Marker named “End”, “Fin” or “Stop” ends the Song before it, and Markers named as sections (Verse, Chorus, Bridge, Solo) stay inside their Song. Each Region is a Song of its own, with the Markers inside it. Choose what to bring into the Setlist; Undo brings the old one back.");
        var markers = Choice(settings, "Markers", hasMarkers, defaults.Contains(SongKind.Marker));
        var regions = Choice(settings, "Regions", hasRegions, defaults.Contains(SongKind.Region));
        sheet.Body.Children.Add(markers);
        sheet.Body.Children.Add(regions);
        sheet.Button("Cancel", isCancel: true).Button("Import", isDefault: true);
        // Import stays off while nothing is ticked, so the answer is never an empty set.
        var import = sheet.ButtonLabelled("Import")!;
        void Update() => import.IsEnabled = markers.IsChecked == true || regions.IsChecked == true;
        markers.Click += (_, _) => Update();
        regions.Click += (_, _) => Update();
        Update();
        sheet.ShowDialog();
        // Closing the sheet any other way leaves Result unset, which declines the import.
        if (sheet.Result != "Import") return null;
        var kinds = new HashSet<SongKind>();
        if (markers.IsChecked == true) kinds.Add(SongKind.Marker);
        if (regions.IsChecked == true) kinds.Add(SongKind.Region);
        return kinds;
    }

    static CheckBox Choice(AppSettings settings, string label, bool available, bool ticked) => new()
    {
        Content = available ? label : label + " (none in this project)",
        IsEnabled = available,
        IsChecked = available && ticked,
        Foreground = new SolidColorBrush(settings.TextColor),
        Margin = new Thickness(0, 10, 0, 0),
    };
}
