using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// Everything one song row needs to paint itself — the per-frame snapshot a row is built from.
/// </summary>
public sealed class RowContext
{
    /// <summary>
    /// Every required member must be set in the object initializer, or the code will not compile.
    /// Init-only setters keep the snapshot fixed once it is built.
    /// </summary>
    public required Song Song { get; init; }
    public required int Position { get; init; }
    public required bool IsCurrent { get; init; }
    public required bool Locked { get; init; }
    /// <summary>
    /// Not required, so a row built without it reads false. ProgressRow, SetlistView and
    /// SetlistSpan default to false the same way.
    /// </summary>
    public bool Frozen { get; init; }

    public required AppSettings Settings { get; init; }
    public required SongStore Store { get; init; }
    public required IReadOnlyList<SongColumn> Columns { get; init; }
    /// <summary>Per column: its share of the row's width.</summary>
    public required IReadOnlyList<double> Fractions { get; init; }
    /// <summary>Per column: a fixed pixel width when set. Null for the rest.</summary>
    public required IReadOnlyList<double?> FixedWidths { get; init; }
    public required IReadOnlyList<double> Bonuses { get; init; }
    public required double RowScale { get; init; }
    public required double TitleSize { get; init; }
    public required double NoteScale { get; init; }
    /// <summary>Row width that never houses a column or a gap.</summary>
    public required double TrailingGutter { get; init; }
    public required double RowOpacity { get; init; }
    public required Color RowFill { get; init; }
    /// <summary>Opaque canvas under the fill; covers whatever sits beneath the row.</summary>
    public required Color OpaqueFill { get; init; }
    /// <summary>
    /// Optional. Stays null when the row is built without a selection colour.
    /// </summary>
    public Color? SelectionTint { get; init; }
    public Color? SelectionAccent { get; init; }
    public required bool PlayingMark { get; init; }
    public bool ProgressRow { get; init; }
    /// <summary>
    /// Chain, LengthText and the two setlist anchors below likewise stay null unless they are set.
    /// </summary>
    public SegueLinks? Chain { get; init; }
    public string? LengthText { get; init; }
    public required bool Looping { get; init; }
    public required bool Queuing { get; init; }
    public required bool QueuedAfterLoop { get; init; }
    public bool SetlistView { get; init; }
    public FrameworkElement? SetlistStart { get; init; }
    public FrameworkElement? SetlistEnd { get; init; }
    public bool SetlistSpan { get; init; }
}
