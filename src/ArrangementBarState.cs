using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace VelteVo;

/// <summary>
/// One option shown in the arrangement bar's colour list — a choosable hue, or,
/// first in the list, the "no colour" option that leaves a section on its own
/// state's colour.
/// </summary>
/// <param name="Raw">What is committed to the section's colour: a hex RGB, or null.</param>
/// <param name="Label">The name shown beside the swatch.</param>
/// <param name="Swatch">The hue to draw as the swatch; null draws none (the inherit option).</param>
public sealed record ArrangementColorChoice(string? Raw, string Label, Color? Swatch);

/// <summary>
/// Everything the arrangement bar needs to lay down its panels and ruler.
/// </summary>
public sealed record ArrangementBarState
{
    /// <summary>The chart panel's whole arrangement, in song order.</summary>
    public IReadOnlyList<ArrangementBarSection> Sections { get; init; } = [];

    /// <summary>The identity of the song the chart belongs to, if known.</summary>
    public Guid? SongId { get; init; }

    /// <summary>The song is live.</summary>
    public bool Playing { get; init; }

    /// <summary>Playback is paused mid-song.</summary>
    public bool Held { get; init; }

    /// <summary>
    /// Init-only like every member here, so changing this flag means making a new state with a
    /// with-expression; record equality then makes that copy unequal to the old one.
    /// </summary>
    public bool Edit { get; init; }

    /// <summary>The chart has bar lines to loop between.</summary>
    public bool CanLoop { get; init; }

    /// <summary>
    /// Reads false unless an initializer sets it, since it has no default of its own.
    /// </summary>
    public bool AtTop { get; init; }

    /// <summary>The playhead/ink colour.</summary>
    public Color Ink { get; init; }

    /// <summary>A loop-position marker's own hue.</summary>
    public Color LoopInk { get; init; } = Color.FromRgb(0xFF, 0xC2, 0x4D);

    /// <summary>Whether the loop span is engaged.</summary>
    public bool Looping { get; init; }

    /// <summary>The panel has a light face.</summary>
    public bool Light { get; init; }

    /// <summary>The arrangement rail's fill.</summary>
    public Color Fill { get; init; }

    /// <summary>The sections' outline and dividers.</summary>
    public Color Outline { get; init; }

    /// <summary>The rail's drawn thickness in pixels.</summary>
    public double OutlineWidth { get; init; } = 2;

    /// <summary>The arrangement rail's corner radius, in pixels.</summary>
    public double PanelRadius { get; init; } = 10;

    /// <summary>The live span's wash.</summary>
    public Color PlayingWash { get; init; }

    /// <summary>The selection's tint.</summary>
    public Color SelectionTint { get; init; }

    /// <summary>The cued beat's index. Null when nothing is cued.</summary>
    public int? Cued { get; init; }

    /// <summary>The queued beat's index. Null when nothing is queued.</summary>
    public int? Queued { get; init; }

    /// <summary>The count-in's cue index. Null unless a count-in is running on this panel.</summary>
    public int? CountingIn { get; init; }

    /// <summary>
    /// The hues offered in the bar's colour list, first the "no colour" option.
    /// </summary>
    public IReadOnlyList<ArrangementColorChoice> Palette { get; init; } = [];

    /// <summary>
    /// What a stored colour value paints as; null when it cannot be drawn.
    /// </summary>
    public System.Func<string, Color?> ResolveColor { get; init; } = _ => null;
}
