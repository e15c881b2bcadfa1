/*
 * Builds the header row shown above the song list. A docked row holds a left spacer for the
 * row-number column, a right spacer for the row controls, and a ZoneStrip that fills the rest,
 * with a thin rule along the bottom. The constructor only assembles this layout, and Refresh fills
 * it in. Refresh reads the settings and the store's mode to choose the headings, their widths and
 * what is locked, then rebuilds every strip child. Reorders in the strip are passed on as
 * ColumnMoved, and hide buttons change settings after recording undo.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Views;

public sealed class ColumnHeaderBar : Border
{
    private readonly DockPanel _row = new DockPanel { LastChildFill = true };
    private readonly ZoneStrip _strip = new ZoneStrip();
    // Reserves the row-number column's slot so the headings line up with
    // the song cells beneath them.
    private readonly Border _numberSpacer = new Border { Width = RowMetrics.NumberColumnWidth, Margin = new Thickness(0, 0, RowMetrics.NumberColumnTrailing, 0) };
    private readonly Border _controlsSpacer = new Border();
    private readonly Border _rule = new Border();
    private readonly AppSettings _settings;
    private readonly SongStore _store;

    /// <summary>
    /// The column was dropped at `before` — null meaning at the end — so
    /// the list can carry the same move.
    /// </summary>
    public event EventHandler<(SongColumn, SongColumn?)>? ColumnMoved;

    /// <summary>
    /// On the setlist surface the headings are Title, Start and End, plus
    /// the length when it is shown — never the column layout a song row uses.
    /// </summary>
    public bool SetlistView { get; set; }

    public ColumnHeaderBar(AppSettings settings, SongStore store)
    {
        _settings = settings;
        _store = store;
        Height = RowMetrics.HeaderHeight;
        // Forwards each strip rearrangement unchanged, with this bar as the sender.
        _strip.Rearranged += (column, before) => ColumnMoved?.Invoke(this, (column, before));
        _numberSpacer.SetValue(DockPanel.DockProperty, Dock.Left);
        _controlsSpacer.SetValue(DockPanel.DockProperty, Dock.Right);
        _row.Children.Add(_numberSpacer);
        _row.Children.Add(_controlsSpacer);
        // Added last so LastChildFill gives the strip the width left between the two docked
        // spacers; any later child would take that fill instead.
        _row.Children.Add(_strip);
        // The horizontal insets add row padding and list gutter on both sides, so changing either
        // constant moves every heading.
        _row.Margin = new Thickness(RowMetrics.RowPadding + RowMetrics.ListGutter, 0, RowMetrics.RowTrailingPadding + RowMetrics.ListGutter, 0);
        _rule.Height = 2;
        _rule.VerticalAlignment = VerticalAlignment.Bottom;
        _rule.IsHitTestVisible = false;
        // The Grid puts the rule over the row in one cell; bottom alignment and disabled hit
        // testing keep it from blocking mouse input on the headings.
        var stack = new Grid();
        stack.Children.Add(_row);
        stack.Children.Add(_rule);
        Child = stack;
    }

    public void Refresh()
    {
        var light = _settings.IsLightBackground;
        var showing = _store.CurrentMode == SongStore.Mode.Show;
        // Falls back to 1.43 when no rowScale is stored; only the fixed-width columns use it.
        var scale = Defaults.Double("rowScale", 1.43);
        _rule.Background = new SolidColorBrush(RowMetrics.DividerColor(light));

        // The setlist list is fixed and ignores the stored order and the Note hide flags, while
        // the normal view keeps the stored order minus hidden columns.
        var columns = SetlistView
            ? new List<SongColumn> { SongColumn.Title, SongColumn.Note1, SongColumn.Note2 }
            : _settings.ColumnOrder.Where(Shown).ToList();
        if (SetlistView && !_settings.HideSongLength)
            columns.Add(SongColumn.Length);

        // Room for the row controls: 50 in Show mode, 79 otherwise.
        _controlsSpacer.Width = showing ? RowMetrics.LockedTrailingWidth : RowMetrics.TrailingWidth;
        _strip.Columns = columns;
        var locked = SongStore.ListenerLocked;
        // Dragging headings is allowed only outside Show mode, without the listener lock, and off
        // the setlist surface.
        _strip.Rearrangeable = !showing && !locked && !SetlistView;
        // Each stretching column takes its stored fraction, or its default.
        _strip.Fractions = [.. columns.Select(c =>
            RowMetrics.IsFixedZone(c) ? 0d : Defaults.Double("colFrac." + c.Raw(), c.DefaultFraction()))];
        _strip.Minimums = [.. columns.Select(RowMetrics.MinZoneWidth)];
        // Fractions, Minimums, Fixed and Bonuses are parallel arrays, indexed like columns.
        _strip.Fixed = [.. columns.Select(c => RowMetrics.FixedZoneWidth(c, scale))];
        // Every entry stays zero except the single bonus below.
        var extras = new double[columns.Count];
        if (showing)
        {
            // Show mode gives the last stretching column extra width.
            var lastFlexible = columns.FindLastIndex(c => !RowMetrics.IsFixedZone(c));
            // FindLastIndex returns -1 when every column is fixed, so no bonus is given; if only
            // the last column is fixed, the bonus goes to index Count-2.
            if (lastFlexible >= 0) extras[lastFlexible] = RowMetrics.ShowZoneBonus;
        }
        _strip.Bonuses = extras;
        // Cleared first so repeated Refresh calls do not stack children, and the loop adds them as
        // cell, handle, cell, so n columns give 2n-1 children.
        _strip.Children.Clear();
        for (var i = 0; i < columns.Count; i++)
        {
            // A handle sits between column i-1 and column i, and it is locked in the same cases
            // that block reordering, plus when the per-pair rule applies.
            if (i > 0)
                _strip.Children.Add(new PairDividerHandle
                {
                    Left = columns[i - 1],
                    Right = columns[i],
                    Locked = showing || locked || SetlistView || RowMetrics.DividerLocked(columns, i),
                    Settings = _settings,
                    DragCommitted = before => _store.RecordUndo(before),
                });
            // Show mode is passed in as the cell's locked flag.
            _strip.Children.Add(Cell(columns[i], light, showing));
        }
    }

    /// <summary>
    /// Columns other than these three are always shown.
    /// </summary>
    private bool Shown(SongColumn column) => column switch
    {
        SongColumn.Note1 => !_settings.HideNote1,
        SongColumn.Note2 => !_settings.HideNote2,
        SongColumn.Length => !_settings.HideSongLength,
        _ => true,
    };

    private FrameworkElement Cell(SongColumn column, bool light, bool locked)
    {
        var ground = _settings.Background.PanelColor();
        // The setlist surface relabels Note1 and Note2 as Start and End.
        var label = SetlistView
            ? (column == SongColumn.Note1 ? "Start" : column == SongColumn.Note2 ? "End" : column.ShortLabel())
            : column.ShortLabel();
        var text = RowMetrics.Spaced(label.ToUpperInvariant(), RowMetrics.HeadingSize, RowMetrics.HeadingSpacing, RowMetrics.HeadingWeight,
            RowMetrics.HeadingInk(light, ground));
        text.VerticalAlignment = VerticalAlignment.Center;
        // The time heading sits at the right edge; the others at the left.
        text.HorizontalAlignment = column == SongColumn.Length ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        text.Margin = column == SongColumn.Length ? new Thickness(0, 0, 6, 0) : new Thickness(6, 0, 0, 0);
        var wash = new Border { CornerRadius = new CornerRadius(4), IsHitTestVisible = false };
        // The Transparent background makes the whole cell respond to hover, not only the text.
        var cell = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0, 2, 0, 2) };
        cell.Children.Add(wash);
        cell.Children.Add(text);
        cell.ToolTip = locked ? "Column layout is locked in SHOW Mode." : "Drag sideways to reorder.";
        // Locked cells keep their tooltip but get no hide button or hover effect.
        if (locked) return cell;
        if (SetlistView)
        {
            // Display only on the setlist surface.
            cell.ToolTip = null;
            return cell;
        }
        var clear = HideButton(column, light);
        if (clear is not null) cell.Children.Add(clear);
        // A faint black wash on light backgrounds, white on dark ones, shown while hovering.
        var litColour = AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.07623);
        var lit = new SolidColorBrush(litColour);
        cell.MouseEnter += (_, _) =>
        {
            wash.Background = lit;
            // Text colour is worked out against the wash blended over the panel colour, so the
            // text stays in step with what is actually drawn.
            RowMetrics.Repaint(text, RowMetrics.Solid(AppTheme.WithOpacity(_settings.TextColor, 0.75),
                AppTheme.Over(litColour, ground)));
            if (clear is not null) clear.Visibility = Visibility.Visible;
        };
        cell.MouseLeave += (_, _) =>
        {
            wash.Background = null;
            RowMetrics.Repaint(text, RowMetrics.HeadingInk(light, ground));
            if (clear is not null) clear.Visibility = Visibility.Collapsed;
        };
        return cell;
    }

    /// <summary>A quiet X where a hideable column can be dismissed outright.</summary>
    private FrameworkElement? HideButton(SongColumn column, bool light)
    {
        // Only these three columns get a button, and every other column returns null.
        Action? hide = column switch
        {
            SongColumn.Note1 => () => _settings.HideNote1 = true,
            SongColumn.Note2 => () => _settings.HideNote2 = true,
            SongColumn.Length => () => _settings.HideSongLength = true,
            _ => null,
        };
        if (hide is null) return null;
        var glyph = Icons.AtSize(Icons.ClearCircle(), 11);
        IconTint.Tint(glyph, new SolidColorBrush(AppTheme.WithOpacity(_settings.TextColor, 0.55)));
        // The button sits on the side opposite the heading text, so the Length button is mirrored.
        var button = new Border
        {
            Child = glyph,
            Background = Brushes.Transparent,
            Visibility = Visibility.Collapsed,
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
            // Marks the click handled so it goes no further up the tree.
            e.Handled = true;
            // The listener lock is checked at click time, since it can change after the cell is
            // built.
            if (SongStore.ListenerLocked) return;
            // Undo is recorded before the setting changes, so the hide can be reversed.
            _store.RecordUndo(false);
            hide();
        });
        return button;
    }
}
