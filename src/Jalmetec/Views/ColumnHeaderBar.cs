using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelteVo.Jalmetec.Core;
using Action = System.Action;

namespace VelteVo.Jalmetec.Views;

/// <summary>A band naming each table column, laid out on one ZoneStrip so that every label sits
/// over its value in the rows below. Spacers are reserved for the song number and the row
/// controls, and dividers sit between each adjacent pair of columns. The optional columns can be
/// hidden from their label. Labels can be dragged to reorder the columns unless the layout is
/// locked.</summary>
public sealed class ColumnHeaderBar : Border
{
    private readonly AppSettings _settings;
    private readonly SongStore _store;

    private readonly DockPanel _row = new() { LastChildFill = true };
    private readonly ZoneStrip _strip = new();
    private readonly Border _controlsSpacer = new();
    private readonly Border _numberSpacer = new()
    {
        Width = RowMetrics.NumberColumnWidth,
        Margin = new Thickness(0, 0, RowMetrics.NumberColumnTrailing, 0),
    };
    private readonly Border _rule = new();

    /// <summary>When set, the header shows the setlist's fixed columns: the title, Start over
    /// Note1, End over Note2 and, unless hidden, the length.</summary>
    public bool SetlistView { get; set; }

    public event EventHandler<(SongColumn, SongColumn?)>? ColumnMoved;

    public ColumnHeaderBar(AppSettings settings, SongStore store)
    {
        _settings = settings;
        _store = store;
        Height = RowMetrics.HeaderHeight;

        _strip.Rearranged += (column, before) => ColumnMoved?.Invoke(this, (column, before));

        DockPanel.SetDock(_numberSpacer, Dock.Left);
        DockPanel.SetDock(_controlsSpacer, Dock.Right);
        _row.Children.Add(_numberSpacer);
        _row.Children.Add(_controlsSpacer);
        // Added last so LastChildFill gives the strip whatever width the two spacers leave.
        _row.Children.Add(_strip);
        // These insets, with the two spacers, decide where each label falls; changing any of them
        // shifts every label against its column.
        _row.Margin = new Thickness(RowMetrics.RowPadding + RowMetrics.ListGutter, 0, RowMetrics.RowTrailingPadding + RowMetrics.ListGutter, 0);
        _rule.Height = RowMetrics.DividerThickness;
        _rule.VerticalAlignment = VerticalAlignment.Bottom;
        // The rule is drawn over the bottom of the row, so it must not catch the pointer meant for
        // labels and dividers.
        _rule.IsHitTestVisible = false;
        var grid = new Grid();
        grid.Children.Add(_row);
        grid.Children.Add(_rule);
        Child = grid;
    }

    /// <summary>Rebuilds the labels for the shown columns in their current order; called whenever
    /// the visible columns, their order, the mode or the colours change.</summary>
    public void Refresh()
    {
        var light = _settings.IsLightBackground;
        var showMode = _store.CurrentMode == SongStore.Mode.Show;
        var scale = Defaults.Double("rowScale", 1.43);
        _rule.Background = new SolidColorBrush(RowMetrics.DividerColor(light));

        var shown = SetlistView
            ? [SongColumn.Title, SongColumn.Note1, SongColumn.Note2]
            : _settings.ColumnOrder.Where(Shown).ToList();
        // The setlist view appends the length column after its fixed columns unless it is hidden.
        if (SetlistView && !_settings.HideSongLength)
        {
            shown.Add(SongColumn.Length);
        }
        // The controls spacer is narrower in Show mode (50) than in edit mode (79).
        _controlsSpacer.Width = showMode ? RowMetrics.LockedTrailingWidth : RowMetrics.TrailingWidth;
        _strip.Columns = shown;
        var locked = SongStore.ListenerLocked;
        _strip.Rearrangeable = !showMode && !locked && !SetlistView;
        // Fixed zones take 0 here and are sized from Fixed instead. Flexible ones read a stored
        // fraction, falling back to the column's default.
        _strip.Fractions = shown.Select(c => RowMetrics.IsFixedZone(c)
            ? 0
            : Defaults.Double("colFrac." + c.Raw(), c.DefaultFraction())).ToArray();
        _strip.Minimums = shown.Select(RowMetrics.MinZoneWidth).ToArray();
        _strip.Fixed = shown.Select(c => RowMetrics.FixedZoneWidth(c, scale)).ToArray();

        // Every column other than the last flexible one keeps a zero bonus. Bonuses must have one
        // entry per shown column.
        var reserve = new double[shown.Count];
        if (showMode)
        {
            // -1 when every shown column is fixed, in which case nothing gets the extra width.
            var last = shown.FindLastIndex(c => !RowMetrics.IsFixedZone(c));
            if (last >= 0)
            {
                // In Show mode the last flexible column takes the extra width the rows reclaim.
                reserve[last] = RowMetrics.ShowZoneBonus;
            }
        }
        _strip.Bonuses = reserve;

        _strip.Children.Clear();
        for (var i = 0; i < shown.Count; i++)
        {
            if (i > 0)
            {
                _strip.Children.Add(new PairDividerHandle
                {
                    Left = shown[i - 1], Right = shown[i],
                    Locked = showMode || locked || SetlistView || RowMetrics.DividerLocked(shown, i),
                    Settings = _settings,
                    DragCommitted = before => _store.RecordUndo(before),
                });
            }
            _strip.Children.Add(Cell(shown[i], light, showMode));
        }
    }

    /// <summary>
    /// Columns other than these three cannot be hidden and are always shown.
    /// </summary>
    private bool Shown(SongColumn column) => column switch
    {
        SongColumn.Note1 => !_settings.HideNote1,
        SongColumn.Note2 => !_settings.HideNote2,
        SongColumn.Length => !_settings.HideSongLength,
        _ => true,
    };

    /// <summary>Builds one label: the length is right-aligned, every other column left-aligned.
    /// When locked (Show mode) or in the setlist view the label is inert; otherwise it gets a hide
    /// button where the column can be hidden and a hover highlight.</summary>
    private FrameworkElement Cell(SongColumn column, bool light, bool locked)
    {
        var ground = _settings.Background.PanelColor();
        var name = SetlistView
            ? column switch
            {
                SongColumn.Note2 => "End",
                SongColumn.Note1 => "Start",
                _ => column.ShortLabel(),
            }
            : column.ShortLabel();
        var text = RowMetrics.Spaced(
            name.ToUpperInvariant(), RowMetrics.HeadingSize, RowMetrics.HeadingSpacing,
            RowMetrics.HeadingWeight, RowMetrics.HeadingInk(light, ground));
        text.VerticalAlignment = VerticalAlignment.Center;
        text.HorizontalAlignment = column == SongColumn.Length ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        text.Margin = column == SongColumn.Length ? new Thickness(0, 0, 6, 0) : new Thickness(6, 0, 0, 0);
        // A transparent rather than null background makes the whole cell, not just the text, raise
        // MouseEnter and MouseLeave.
        var cell = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0, 2, 0, 2) };
        // The cell washes and brightens when the pointer crosses it.
        var wash = new Border { CornerRadius = new CornerRadius(4), IsHitTestVisible = false };
        cell.Children.Add(wash);
        cell.Children.Add(text);
        // Set before the lock check so Show mode keeps the lock explanation, while the setlist
        // view clears it below.
        cell.ToolTip = locked ? "Column layout is locked in SHOW Mode." : "Drag sideways to reorder.";
        // This is Show mode only. When the store is locked outside Show mode, the hover and the
        // hide button are still built, and the click handler checks the lock at click time.
        if (locked)
        {
            return cell;
        }
        if (SetlistView)
        {
            cell.ToolTip = null;
            return cell;
        }

        var clear = HideButton(column, light);
        if (clear is not null)
        {
            cell.Children.Add(clear);
        }
        var litColour = (light ? Colors.Black : Colors.White).WithOpacity(0.07622999999999999);
        var lit = new SolidColorBrush(litColour);
        cell.MouseEnter += (_, _) =>
        {
            wash.Background = lit;
            // The ink is chosen against the wash blended over the panel colour, which is the
            // background actually seen.
            RowMetrics.Repaint(text, RowMetrics.Solid(_settings.TextColor.WithOpacity(0.75), litColour.Over(ground)));
            if (clear is not null)
            {
                clear.Visibility = Visibility.Visible;
            }
        };
        cell.MouseLeave += (_, _) =>
        {
            wash.Background = null;
            RowMetrics.Repaint(text, RowMetrics.HeadingInk(light, ground));
            if (clear is not null)
            {
                // Hidden rather than Collapsed keeps the button's space, so the label does not
                // shift on hover.
                clear.Visibility = Visibility.Hidden;
            }
        };
        return cell;
    }

    /// <summary>A small clear-circle glyph inside the label, on the side next to the column
    /// divider, that hides the column; null for columns that cannot be hidden.</summary>
    private FrameworkElement? HideButton(SongColumn column, bool light)
    {
        var hide = column switch
        {
            SongColumn.Note1 => () => { _settings.HideNote1 = true; },
            SongColumn.Note2 => () => { _settings.HideNote2 = true; },
            SongColumn.Length => () => { _settings.HideSongLength = true; },
            _ => null as Action,
        };
        if (hide is null)
        {
            return null;
        }
        var glyph = Icons.AtSize(Icons.ClearCircle(), 11);
        IconTint.Tint(glyph, new SolidColorBrush(_settings.TextColor.WithOpacity(0.55)));
        var button = new Border
        {
            Child = glyph,
            Background = Brushes.Transparent,
            Visibility = Visibility.Hidden,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = column == SongColumn.Length ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Padding = column == SongColumn.Length ? new Thickness(0, 0, 3, 0) : new Thickness(3, 0, 0, 0),
            Margin = column == SongColumn.Length ? new Thickness(2, 0, 0, 0) : new Thickness(0, 0, 2, 0),
            ToolTip = column switch
            {
                SongColumn.Note1 => "Hides the Cue column.",
                SongColumn.Note2 => "Hides the Note column.",
                _ => "Hides the Time column.",
            },
        };
        PressRelease.OnClick(button, (_, e) =>
        {
            // The click is consumed even when the lock makes it do nothing.
            e.Handled = true;
            if (SongStore.ListenerLocked)
            {
                return;
            }
            // The undo point is recorded before the hide, so undoing brings the column back.
            _store.RecordUndo(false);
            hide();
        });
        return button;
    }
}
