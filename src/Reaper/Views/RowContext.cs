/*
 * Gathers into init-only properties the song, its position and state, the column geometry, sizing,
 * colours, marks and setlist elements used to draw one row. None of these properties can be
 * reassigned after the object is built, and every property marked required must be set in the
 * object initializer or the code does not compile.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Views;

/// <summary>
/// Everything needed to draw ONE row, gathered into a single
/// read-only snapshot.
/// </summary>
public sealed class RowContext
{
    public required Song Song { get; init; }
    public required int Position { get; init; }
    public required bool IsCurrent { get; init; }
    public required bool Locked { get; init; }
    /// <summary>
    /// Frozen is optional, so it stays false unless the initializer sets it.
    /// </summary>
    public bool Frozen { get; init; }
    public required AppSettings Settings { get; init; }
    public required SongStore Store { get; init; }

    // Column geometry.
    public required IReadOnlyList<SongColumn> Columns { get; init; }
    public required IReadOnlyList<double> Fractions { get; init; }
    /// <summary>
    /// Each FixedWidths entry may be null, while every Fractions and Bonuses entry is a number.
    /// </summary>
    public required IReadOnlyList<double?> FixedWidths { get; init; }
    public required IReadOnlyList<double> Bonuses { get; init; }

    // Row sizing and tint.
    public required double RowScale { get; init; }
    public required double TitleSize { get; init; }
    public required double NoteScale { get; init; }
    public required double TrailingGutter { get; init; }
    public required double RowOpacity { get; init; }
    public required Color RowFill { get; init; }
    public required Color OpaqueFill { get; init; }
    /// <summary>
    /// Both selection colours are nullable and stay null when left unset.
    /// </summary>
    public Color? SelectionTint { get; init; }
    public Color? SelectionAccent { get; init; }

    // Row marks.
    public required bool PlayingMark { get; init; }
    /// <summary>
    /// ProgressRow defaults to false, and Chain and LengthText to null, when the initializer omits
    /// them.
    /// </summary>
    public bool ProgressRow { get; init; }
    public SegueLinks? Chain { get; init; }
    public string? LengthText { get; init; }

    // Catalog transport.
    public required bool Looping { get; init; }
    public required bool Queuing { get; init; }
    public required bool QueuedAfterLoop { get; init; }

    // Setlist-scope rendering.
    public bool SetlistView { get; init; }
    public FrameworkElement? SetlistStart { get; init; }
    public FrameworkElement? SetlistEnd { get; init; }
    public bool SetlistSpan { get; init; }
}
