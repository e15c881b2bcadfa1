/*
 * Draws one song's row as a single Grid of stacked layers, with the row control itself as that
 * Grid's only visual and logical parent. The layers, bottom to top, are fill, selection wash,
 * played wash, content line, warning mark, rail, segue bracket and separator. Apply takes a
 * RowContext, repaints every layer from it, and rebuilds the column zones. It also keeps or drops
 * the progress motion depending on whether the song changed. While a motion is set, a per-frame
 * CompositionTarget.Rendering handler moves the clip boundary between the played and unplayed
 * washes. Clicks on the switch, the lamps and the zone strip are re-raised as this row's events,
 * but only after a context has been applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Views;

/// <summary>One Song's row in the setlist spreadsheet: position,
/// marker label, enabled switch, the note columns and the right-hand
/// autoplay/stop-at-end lamps.</summary>
public sealed class SongRowControl : Control
{
    /// <summary>
    /// Every layer lives in this Grid, and the order in which Content adds children sets the
    /// z-order: later children draw on top.
    /// </summary>
    readonly Grid _root = new();
    readonly TextBlock _number = new();
    readonly ZoneStrip _strip = new();
    readonly StackPanel _controls = new() { Orientation = Orientation.Horizontal };
    readonly TextBlock _markerLabel = new();
    readonly ToggleButton _enabledSwitch = new();
    /// <summary>
    /// Assigned in the constructor because FlagLamp takes its letter label as a constructor
    /// argument.
    /// </summary>
    readonly FlagLamp _autoplayLamp;
    readonly FlagLamp _stopAtEndLamp;

    /// The row's warning indicator, right at the row's trailing edge.
    readonly TextBlock _warningMark = new()
    {
        Text = "!", FontSize = 13.94, FontWeight = FontWeights.Bold,
        Width = 10, Background = Brushes.Transparent,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// These three cells and the power icon are created in the constructor, where they are also
    /// filled and styled.
    /// </summary>
    readonly StackPanel _lampCell;
    readonly StackPanel _markerCell;
    readonly Grid _rowControls;
    readonly Path _powerMark;

    /// <summary>
    /// Field initializers such as _fill, _wash and _rail run before this body, so they can be
    /// configured here. Content runs last because it needs the finished cells.
    /// </summary>
    public SongRowControl()
    {
        Focusable = false;

        // Re-raises the strip's rearrange as ColumnMoved, with this row as sender and the moved
        // column plus the column it now precedes.
        _strip.Rearranged += (column, before) => ColumnMoved?.Invoke(this, (column, before));

        _number.HorizontalAlignment = HorizontalAlignment.Center;
        _number.VerticalAlignment = VerticalAlignment.Center;
        _number.FontFamily = RowMetrics.DigitFont;
        RowMetrics.TabularDigits(_number);

        _markerLabel.VerticalAlignment = VerticalAlignment.Center;
        _markerLabel.HorizontalAlignment = HorizontalAlignment.Right;
        _markerLabel.FontFamily = RowMetrics.DigitFont;
        RowMetrics.TabularDigits(_markerLabel);
        _markerLabel.Width = 40;
        // With Width 40 and a left margin of -40, the label adds only 40 − 40 + 12 = 12 px to the
        // horizontal StackPanel and overhangs 40 px to the left of its slot.
        _markerLabel.Margin = new Thickness(-40, 0, 12, 0);
        _markerLabel.TextAlignment = TextAlignment.Right;

        // Click fires after the toggle, so IsChecked already holds the new state. Comparing with
        // true turns a null (indeterminate) state into false.
        _enabledSwitch.Click += (_, _) =>
        {
            if (_context is not null)
                EnabledChanged?.Invoke(this, (_context.Song, _enabledSwitch.IsChecked == true));
        };

        _autoplayLamp = new FlagLamp("A");
        // The row changes nothing itself; it only forwards the song. Nothing is raised before
        // Apply has set a context.
        _autoplayLamp.Clicked += (_, _) =>
        {
            if (_context is not null) AutoplayToggled?.Invoke(this, _context.Song);
        };
        _stopAtEndLamp = new FlagLamp("S");
        _stopAtEndLamp.Clicked += (_, _) =>
        {
            if (_context is not null) StopAtEndToggled?.Invoke(this, _context.Song);
        };

        _markerCell = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _markerLabel.Visibility = Visibility.Collapsed;
        _markerCell.Children.Add(_markerLabel);
        _lampCell = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 0, 0),
            Width = 38,
        };
        // The 4 px gap separates the two lamps inside the lamp cell's fixed 38 px width.
        _autoplayLamp.Margin = new Thickness(0, 0, 4, 0);
        _lampCell.Children.Add(_autoplayLamp);
        _lampCell.Children.Add(_stopAtEndLamp);
        _rowControls = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // The power icon is the switch's content; Apply recolours its Stroke to follow the song's
        // enabled state.
        _powerMark = Icons.Power(17, 1);
        _enabledSwitch.Style =
            (Style)Application.Current.Resources["RowSwitch"];
        _enabledSwitch.Content = _powerMark;
        _enabledSwitch.Margin = new Thickness(0);
        _enabledSwitch.HorizontalAlignment = HorizontalAlignment.Right;
        _enabledSwitch.VerticalAlignment = VerticalAlignment.Center;
        _rowControls.Children.Add(_enabledSwitch);
        // Left to right, the trailing block is: marker cell, enabled switch, lamps.
        _controls.Children.Add(_markerCell);
        _controls.Children.Add(_rowControls);
        _controls.Children.Add(_lampCell);
        _controls.VerticalAlignment = VerticalAlignment.Center;

        // Only the fill takes hits among the background layers. A click on empty row space
        // therefore lands on this control, while the overlays above let it pass through.
        _fill.IsHitTestVisible = true;
        _wash.IsHitTestVisible = false;
        _rail.IsHitTestVisible = false;
        // The rail is a 3 px strip on the left edge that shows the selection accent colour.
        _rail.Width = 3;
        _rail.HorizontalAlignment = HorizontalAlignment.Left;
        _separator.Height = 1;
        _separator.VerticalAlignment = VerticalAlignment.Bottom;
        _separator.IsHitTestVisible = false;
        _washPlayed.IsHitTestVisible = false;
        // The played wash stays hidden until SetProgress gives it a brush and a clip.
        _washPlayed.Visibility = Visibility.Collapsed;

        // CompositionTarget.Rendering is a static event, so leaving the handler attached would
        // keep an unloaded row updating and referenced.
        Unloaded += (_, _) => StopRendering();
        // When the row is loaded again, per-frame updates resume only if a progress motion is
        // still set.
        Loaded += (_, _) => { if (_motion is not null) StartRendering(); };

        Content();
    }

    /// <summary>
    /// Builds the layer stack once. The DockPanel docks the number left and the controls right, and
    /// because LastChildFill is true, the strip must be added last so it takes the remaining width.
    /// </summary>
    void Content()
    {
        _root.Children.Add(_fill);
        _root.Children.Add(_wash);
        _root.Children.Add(_washPlayed);
        var line = new DockPanel { LastChildFill = true };
        var numberCell = new Border
        {
            Width = RowMetrics.NumberColumnWidth,
            Margin = new Thickness(0, 0, RowMetrics.NumberColumnTrailing, 0),
            Child = _number,
        };
        DockPanel.SetDock(numberCell, Dock.Left);
        DockPanel.SetDock(_controls, Dock.Right);
        line.Children.Add(numberCell);
        line.Children.Add(_controls);
        line.Children.Add(_strip);
        // This starting margin is replaced by Apply, which adds the list gutter and the context's
        // trailing gutter.
        line.Margin = new Thickness(RowMetrics.RowPadding, RowMetrics.RowVerticalPadding, RowMetrics.RowTrailingPadding, RowMetrics.RowVerticalPadding);
        _root.Children.Add(line);
        _contentPanel = line;
        _warningMark.FontFamily = RowMetrics.UiFont;
        _root.Children.Add(_warningMark);
        _root.Children.Add(_rail);
        _root.Children.Add(_bracket);
        _root.Children.Add(_separator);
        // Registering the Grid as both visual and logical child lets the control host it directly,
        // without a template. VisualChildrenCount and GetVisualChild expose it below.
        AddVisualChild(_root);
        AddLogicalChild(_root);
    }

    protected override int VisualChildrenCount => 1;
    /// <summary>
    /// There is only one child, so the index is ignored.
    /// </summary>
    protected override Visual GetVisualChild(int index) => _root;

    /// <summary>
    /// Measure and arrange pass straight through to the root Grid, so the row's size is whatever
    /// the layers need.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        _root.Measure(available);
        return _root.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _root.Arrange(new Rect(finalSize));
        return finalSize;
    }

    /// <summary>
    /// Both properties stay null until the first Apply.
    /// </summary>
    public Guid? SongId => _context?.Song.Id;

    public Song? Song => _context?.Song;

    // ---- their own animation -------------------------------------------

    static Color Scaled(Color c, double factor) =>
        Color.FromArgb((byte)Math.Min(255, Math.Round(c.A * factor)), c.R, c.G, c.B);

    readonly Border _fill = new();
    readonly Border _wash = new();
    readonly Border _rail = new();
    readonly Border _separator = new();
    readonly Border _washPlayed = new();
    Brush? _washFull, _washPlayedBrush, _washRest;
    /// <summary>
    /// NaN means no boundary has been placed yet, which forces the next PlaceProgress to redraw the
    /// clips.
    /// </summary>
    double _playedX = double.NaN;

    /// <summary>
    /// Scaled multiplies the tint's alpha by this and caps it at 255. For example, alpha 100
    /// becomes 140, and alpha 200 becomes 255.
    /// </summary>
    const double Played = 1.4;
    /// <summary>
    /// This factor is used for the wash beyond the progress boundary; alpha 90 becomes round(86.0)
    /// = 86.
    /// </summary>
    const double ToPlay = 0.9555555555555556;

    /// <summary>
    /// The bracket draws over the content and is shown only when the context carries a Chain.
    /// </summary>
    readonly SegueBracket _bracket = new();

    /// <summary>
    /// Walks up from the event source, using the visual parent for 2D and 3D visuals and falling
    /// back to the logical parent for content such as text runs. It returns true when the trailing
    /// controls come first. For example, a lamp goes lamp, lamp cell, controls, giving true, while
    /// title text reaches this row first, giving false.
    /// </summary>
    public bool IsTrailingBlock(object? source)
    {
        for (DependencyObject? d = source as DependencyObject; d is not null;
             d = (d is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(d) : null) ?? LogicalTreeHelper.GetParent(d))
        {
            if (d == _controls)
                return true;
            if (d == this)
                return false;
        }
        return false;
    }

    /// Whether the event came from a setlist box rather than a row.
    public static bool IsSetlistBox(object? source)
    {
        // Whichever is nearest wins: a SetlistBox before any row gives true, and reaching a row
        // first gives false. So a box nested inside a row still counts as a box.
        for (DependencyObject? d = source as DependencyObject; d is not null;
             d = (d is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(d) : null) ?? LogicalTreeHelper.GetParent(d))
        {
            if (d is SetlistBox)
                return true;
            if (d is SongRowControl)
                return false;
        }
        return false;
    }

    public void Apply(RowContext c)
    {
        // This is read before _context is overwritten. On the first Apply, the null context makes
        // it false.
        var sameRow = _context?.Song.Id == c.Song.Id;
        _context = c;
        var isLight = c.Settings.IsLightBackground;
        _fill.Background = new SolidColorBrush(c.RowFill);
        // All three wash brushes are rebuilt from the selection tint, or set to null without one.
        // They must exist before SetProgress below, which assigns them.
        _washFull = c.SelectionTint is { } tintFull
            ? SelectionWash.Make(tintFull, c.PlayingMark) : null;
        _washPlayedBrush = c.SelectionTint is { } tintPlayed
            ? SelectionWash.Make(Scaled(tintPlayed, Played), c.PlayingMark) : null;
        _washRest = c.SelectionTint is { } tintRest
            ? SelectionWash.Make(Scaled(tintRest, ToPlay), c.PlayingMark) : null;
        // A progress row uses the unplayed-strength wash even before any motion is set.
        _wash.Background = c.ProgressRow ? _washRest : _washFull;
        _rail.Background = c.SelectionAccent is { } accent ? new SolidColorBrush(accent) : null;
        _rail.Visibility = c.SelectionAccent is null ? Visibility.Collapsed : Visibility.Visible;
        _separator.Background = new SolidColorBrush(RowMetrics.RowSeparatorColor(isLight));
        // A different song drops any progress. The same song re-applies its motion so that the new
        // brushes and context take effect.
        if (!sameRow)
            SetProgress(null);
        else if (_motion is { } motion)
            SetProgress(motion);
        _bracket.Visibility = c.Chain is null ? Visibility.Collapsed : Visibility.Visible;
        if (c.Chain is { } chain)
        {
            _bracket.Links = chain;
            _bracket.IsLight = isLight;
            _bracket.Ground = c.Settings.Background.PanelColor();
            _bracket.Margin = new Thickness(RowMetrics.ListGutter + 5, 0, 0, 0);
            _bracket.HorizontalAlignment = HorizontalAlignment.Left;
        }
        if (_contentPanel is not null)
        {
            // Replaces the constructor's margin: 16 px plus the list gutter on the left, 26 px
            // plus the context's trailing gutter on the right.
            _contentPanel.Margin = new Thickness(
                16 + RowMetrics.ListGutter, 5, 26 + c.TrailingGutter, 5);
            _contentPanel.Opacity = c.RowOpacity;
        }
        // Note rows show no position number.
        _number.Text = c.Song.IsNoteRow ? string.Empty : c.Position.ToString();
        _number.FontSize = 12.75;
        _number.Foreground = new SolidColorBrush(RowMetrics.SecondaryInk(
            c.Settings.IsLightBackground, RowGround(c, false)));
        // Locked rows shrink the marker and switch cells to zero width and make them invisible.
        // Frozen rows keep them visible but ignore clicks on them.
        _controls.Width = c.Locked ? RowMetrics.LockedTrailingWidth : RowMetrics.TrailingWidth;
        _markerCell.Width = c.Locked ? 0 : RowMetrics.MarkerCellWidth;
        _markerCell.Opacity = c.Locked ? 0 : 1;
        _markerCell.IsHitTestVisible = !c.Locked && !c.Frozen;
        _rowControls.Width = c.Locked ? 0 : RowMetrics.SwitchWidth;
        _rowControls.Opacity = c.Locked ? 0 : 1;
        _rowControls.IsHitTestVisible = !c.Locked && !c.Frozen;
        // For example, a Region with Marker 3 reads "R3", and any other kind reads "M3".
        _markerLabel.Text = c.Song.IsNoteRow
            ? string.Empty : $"{(c.Song.Kind == SongKind.Region ? "R" : "M")}{c.Song.Marker}";
        _markerLabel.FontSize = 12;
        _markerLabel.Foreground = new SolidColorBrush(RowMetrics.SecondaryInk(
            c.Settings.IsLightBackground, RowGround(c, true)));
        _enabledSwitch.IsChecked = c.Song.Enabled;
        var lamp = c.Settings.Background.LampInk();
        // The lamp ink is drawn at 0.7 or 0.22 for the border and 1 or 0.34 for the icon,
        // depending on whether the song is enabled. Only enabled songs get a filled background.
        _enabledSwitch.BorderBrush = new SolidColorBrush(
            AppTheme.WithOpacity(lamp, c.Song.Enabled ? 0.7 : 0.22));
        _powerMark.Stroke = new SolidColorBrush(
            AppTheme.WithOpacity(lamp, c.Song.Enabled ? 1 : 0.34));
        _enabledSwitch.Background = c.Song.Enabled
            ? new SolidColorBrush(AppTheme.Over(AppTheme.WithOpacity(lamp, 0.28), c.OpaqueFill))
            : Brushes.Transparent;
        _enabledSwitch.ToolTip = c.Song.IsNoteRow
            ? (c.Song.Enabled ? "ON — shown in SHOW Mode." : "OFF — hidden in SHOW Mode.")
            : (c.Song.Enabled ? "ON — played in SHOW Mode." : "OFF — skipped in SHOW Mode.");

        var onLamp = c.Settings.Background.LampInk();
        // Whether autoplay and stop-at-end are available comes from the store, and both are always
        // unavailable on note rows.
        var canAutoplay = !c.Song.IsNoteRow && c.Store.CanAutoplay(c.Song);
        var stopAtEndOn = !c.Song.IsNoteRow && c.Store.CanStopAtEnd(c.Song);
        _autoplayLamp.Update(
            c.Song.Autoplay, canAutoplay, c.Locked, onLamp, c.OpaqueFill, RowGround(c, true));
        _stopAtEndLamp.Update(
            c.Song.StopAtEnd, stopAtEndOn, c.Locked, onLamp, c.OpaqueFill, RowGround(c, true));
        // A frozen row takes no lamp clicks.
        if (c.Frozen)
        {
            _autoplayLamp.IsHitTestVisible = false;
            _stopAtEndLamp.IsHitTestVisible = false;
        }
        var lampVisibility = c.Song.IsNoteRow ? Visibility.Collapsed : Visibility.Visible;
        _autoplayLamp.Visibility = lampVisibility;
        _stopAtEndLamp.Visibility = lampVisibility;
        _autoplayLamp.ToolTip = AutoplayHelp(canAutoplay);
        _stopAtEndLamp.ToolTip = StopAtEndHelp(stopAtEndOn);

        // Locked rows never show a warning. The warning string also becomes the mark's tooltip.
        var warning = c.Locked ? null : c.Store.RowWarning(c.Song);
        _warningMark.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
        _warningMark.ToolTip = warning;
        _warningMark.Foreground = new SolidColorBrush(onLamp)
        {
            Opacity = 0.75,
        };
        _warningMark.Opacity = c.RowOpacity;
        // The right margin is 26 + TrailingGutter − 19, clamped at zero. For example, a gutter of
        // 0 gives 7 px.
        _warningMark.Margin = new Thickness(
            0, 0, Math.Max(0, 26 + c.TrailingGutter - 12 - 4 - 3), 0);

        // The zones are rebuilt last, from the context just stored.
        BuildZones(c);
    }

    static string AutoplayHelp(bool available) => available
        ? "Autoplay — starts this Song automatically once the previous Song stops."
        : "Autoplay — unavailable. This Song is performed without a backing track.";

    static string StopAtEndHelp(bool available) => available
        ? "Stop at Song End — stops playback automatically once the Song’s duration has elapsed."
        : "Stop at Song End — unavailable. This Song has no duration to stop at.";

    /// <summary>
    /// Clears the strip and the zone list, then rebuilds them. A note row gets a single full-width
    /// zone with no columns or sizing lists. Any other row alternates zones and dividers, so n
    /// columns yield n − 1 dividers.
    /// </summary>
    void BuildZones(RowContext c)
    {
        _strip.Children.Clear();
        _zones.Clear();

        if (c.Song.IsNoteRow)
        {
            // A note row has no title zone, so any running flash must be stopped here.
            StopFlashing();
            _strip.Columns = Array.Empty<SongColumn>();
            _strip.Rearrangeable = false;
            _strip.Fractions = new[] { 1.0 };
            _strip.Minimums = Array.Empty<double>();
            _strip.Bonuses = Array.Empty<double>();
            _strip.Fixed = Array.Empty<double?>();
            var note = NoteRowZone(c);
            _zones.Add(note);
            _strip.Children.Add(note);
            return;
        }
        _strip.Columns = c.SetlistSpan ? Array.Empty<SongColumn>() : c.Columns;
        _strip.Rearrangeable = !c.Locked && !c.Frozen && !c.SetlistView;
        _strip.Fractions = c.Fractions;
        _strip.Minimums = new List<double>(c.Columns.Select(RowMetrics.MinZoneWidth));
        _strip.Bonuses = c.Bonuses;
        _strip.Fixed = c.FixedWidths;
        for (var index = 0; index < c.Columns.Count; index++)
        {
            // A divider sits between each pair of neighbouring columns. Each divider is told both
            // of its columns, and it is locked by row state or by RowMetrics.DividerLocked.
            if (index > 0)
                _strip.Children.Add(new PairDividerHandle
                {
                    Left = c.Columns[index - 1],
                    Right = c.Columns[index],
                    Locked = c.Locked || c.Frozen || c.SetlistView
                        || RowMetrics.DividerLocked(c.Columns, index),
                    Settings = c.Settings,
                    DragCommitted = before => c.Store.RecordUndo(before),
                    // The divider before the second Note column is hidden while the setlist spans both.
                    Visibility = c.SetlistSpan && c.Columns[index] == SongColumn.Note2
                        ? Visibility.Hidden : Visibility.Visible,
                });
            var zone = BuildZone(c, c.Columns[index]);
            _zones.Add(zone);
            _strip.Children.Add(zone);
            // Raising the Note1 zone lets its span draw over the Note2 placeholder beside it.
            if (c.SetlistSpan && c.Columns[index] == SongColumn.Note1)
                Panel.SetZIndex(zone, 1);
        }
    }

    FrameworkElement BuildZone(RowContext c, SongColumn column)
    {
        // Case order matters. Note1 without a SetlistStart falls through to the default note zone
        // with index 0. A spanning Note2 becomes an empty placeholder before its SetlistEnd case
        // is tried.
        switch (column)
        {
            case SongColumn.Title:
                return TitleZone(c);
            case SongColumn.Length:
                return LengthZone(c);
            case SongColumn.Note1 when c.SetlistStart is { } start:
                if (!c.SetlistSpan)
                    return start;
                // The Note2 index is found once, but the width callback reads the strip's last
                // measured widths each time it runs. For example, a Note2 last measured at 120 px
                // gives 138. It gives 0 when Note2 is absent or not yet measured.
                var end = c.Columns.ToList().IndexOf(SongColumn.Note2);
                return new ZoneSpan(start, () =>
                    end < 0 || end >= _strip.LastZoneWidths.Count
                        ? 0
                        : _strip.LastZoneWidths[end] + 18);
            case SongColumn.Note2 when c.SetlistSpan:
                return new Border();
            case SongColumn.Note2 when c.SetlistEnd is { } setlistEnd:
                return setlistEnd;
            default:
                return NoteZone(c, column == SongColumn.Note1 ? 0 : 1);
        }
    }

    /// <summary>
    /// _zones mirrors the zones on the strip, in column order.
    /// </summary>
    readonly List<FrameworkElement> _zones = new();
    /// <summary>
    /// The flash panel is reused by every title rebuild, so its running animation survives a
    /// rebuild.
    /// </summary>
    readonly Panel _flashText = new StackPanel { Orientation = Orientation.Horizontal };
    const double FlashSpacing = 1.5;
    bool _flashing;

    FrameworkElement TitleZone(RowContext c)
    {
        var line = new TitleLine { VerticalAlignment = VerticalAlignment.Center,
                                   Margin = new Thickness(0, 8, 0, 8) };
        // Looping wins and shows LOOPING. A row that is not queuing gets no flash. A queuing row
        // shows QUEUING after a loop and TRANSITION otherwise.
        var flash = c.Looping ? "LOOPING"
            : !c.Queuing ? null
            : c.QueuedAfterLoop ? "QUEUING" : "TRANSITION";
        if (flash is not null)
        {
            // In WPF an element can have only one parent, so the reused panel goes through
            // MacKit.Disconnect before it joins the new line.
            MacKit.Disconnect(_flashText);
            RowMetrics.SetSpaced(_flashText, flash, c.TitleSize, FlashSpacing,
                c.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                c.Looping ? c.Settings.Background.LampInk() : ZoneInk(c, c.Settings.TitleColor));
            _flashText.VerticalAlignment = VerticalAlignment.Center;
            StartFlashing();
            line.Children.Add(_flashText);
            return line;
        }
        StopFlashing();
        var title = new TextBlock
        {
            Text = c.Song.Name,
            FontSize = c.TitleSize,
            FontFamily = RowMetrics.UiFont,
            FontWeight = c.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(ZoneInk(c, c.Settings.TitleColor)),
        };
        // The title wraps but is limited to two lines at the title size's line height.
        RowMetrics.LimitLines(title, 2, RowMetrics.LineHeight(c.TitleSize));
        line.Children.Add(title);
        // The tag pill is built only for a non-empty Tag. Its corner radius and side padding are
        // 0.28 and 0.38 of the tag height.
        if (c.Song.Tag.Length > 0)
        {
            var tagHeight = RowMetrics.TagHeight(c.TitleSize);
            var ink = Lit(c) ? c.Settings.TagColor.Ink(c.Settings.Background) : c.Settings.TextColor;
            var pad = new Thickness(tagHeight * 0.38, 0, tagHeight * 0.38, 0);
            var tag = new Border
            {
                CornerRadius = new CornerRadius(tagHeight * 0.28),
                Height = tagHeight,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(c.OpaqueFill),
                Child = new Grid
                {
                    Children =
                    {
                        new Border
                        {
                            // A 15% ink layer sits over an opaque base, so the pill's tint does
                            // not depend on the wash beneath it.
                            Background = new SolidColorBrush(AppTheme.WithOpacity(ink, 0.15)),
                            CornerRadius = new CornerRadius(tagHeight * 0.28),
                        },
                        TaggedText(c, ink, pad),
                    },
                },
            };
            line.Children.Add(tag);
        }
        return line;
    }

    /// <summary>
    /// Approximates the solid colour behind text, so secondary ink and lamps can be chosen against
    /// it. The tint's alpha is multiplied by a strength, which is the trailing strength for the
    /// right-hand block and 1 elsewhere, and the result is composited over the opaque fill.
    /// </summary>
    static Color RowGround(RowContext c, bool trailing)
    {
        if (c.SelectionTint is not { } t)
            return c.OpaqueFill;
        var strength = trailing ? SelectionWash.TrailingStrength(c.PlayingMark) : 1;
        return AppTheme.Over(AppTheme.WithOpacity(t, (t.A / 255.0) * strength), c.OpaqueFill);
    }

    static Color ZoneInk(RowContext c, Color ink) =>
        Lit(c) ? ink : RowMetrics.Drained(ink);
    /// <summary>
    /// Enabled songs are lit, and in setlist view every non-note song is lit too. Unlit ink is
    /// drained.
    /// </summary>
    static bool Lit(RowContext c) =>
        c.Song.Enabled || (c.SetlistView && !c.Song.IsNoteRow);

    static TextBlock TaggedText(RowContext c, Color ink, Thickness pad)
    {
        var text = new TextBlock
        {
            Text = c.Song.Tag,
            FontSize = 9.5 * c.RowScale,
            FontWeight = FontWeights.Bold,
            FontFamily = RowMetrics.UiFont,
            Foreground = new SolidColorBrush(ink),
            Margin = pad,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        RowMetrics.CentreCaps(text);
        return text;
    }

    /// <summary>
    /// Fades from 1 to 0.12 in 0.4 s and back, so one cycle takes 0.8 s. The flag stops repeated
    /// Apply calls from restarting the cycle.
    /// </summary>
    void StartFlashing()
    {
        if (_flashing) return;
        _flashing = true;
        var animation = new DoubleAnimation(1, 0.12, TimeSpan.FromSeconds(0.4))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        _flashText.BeginAnimation(OpacityProperty, animation);
    }

    void StopFlashing()
    {
        if (!_flashing) return;
        _flashing = false;
        // Passing null removes the animation, and the opacity is then set back to 1.
        _flashText.BeginAnimation(OpacityProperty, null);
        _flashText.Opacity = 1;
    }

    static FrameworkElement NoteZone(RowContext c, int index) =>
        NoteBlock(c, index, c.NoteScale, inset: RowMetrics.ZoneInset, lines: 3);

    static FrameworkElement NoteRowZone(RowContext c)
    {
        // The baseScale > 0 guard prevents a division by zero. The result is then multiplied by
        // the song's NoteRowScale, and note rows get no inset and no line limit.
        var baseScale = Defaults.Double("selectedScale", 1.0);
        // On the current row, RowScale is divided by the base scale: a RowScale of 1.5 with a
        // selectedScale of 1.5 gives a scale of 1.0.
        var scale = c.IsCurrent && baseScale > 0 ? c.RowScale / baseScale : c.RowScale;
        return NoteBlock(c, 0, scale * c.Song.NoteRowScale, inset: 0, lines: null, centreCaps: true);
    }

    static TextBlock NoteBlock(RowContext c, int index, double scale,
                               double inset, int? lines, bool centreCaps = false)
    {
        // Builds the block from the parsed note runs. A "\n" run becomes a LineBreak. Manual
        // colours are kept only on lit rows. Each font size is scaled, so a 12 pt run at scale
        // 1.25 becomes 15.
        var text = NoteRtf.Get(c.Song.NoteData(index));
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = text.Alignment,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowMetrics.UiFont,
            Margin = new Thickness(inset, 0, inset, 0),
        };
        // Note index 0 on a normal song uses the cue ink; every other note, including a note
        // row's, uses the note ink.
        var plain = new SolidColorBrush(ZoneInk(
            c, index == 0 && !c.Song.IsNoteRow ? c.Settings.CueInk : c.Settings.NoteInk));
        var coreSize = 0.0;

        foreach (var run in text.Runs)
        {
            if (run.Text == "\n")
            {
                block.Inlines.Add(new LineBreak());
                continue;
            }
            var foreground = Lit(c) && run.Foreground is { } custom && NoteRtf.IsManualColor(custom)
                ? new SolidColorBrush(custom) : plain;
            var size = run.FontSize * scale;
            // coreSize tracks the largest scaled size and drives the line limit and caps centring.
            // With no text runs it stays 0, and no limit is applied.
            coreSize = Math.Max(coreSize, size);
            block.Inlines.Add(new Run(run.Text)
            {
                FontSize = size,
                Foreground = foreground,
                FontWeight = run.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = run.Italic ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = run.Underline ? TextDecorations.Underline : null,
            });
        }

        if (lines is { } fit && coreSize > 0)
            RowMetrics.LimitLines(block, fit, RowMetrics.LineHeight(coreSize));
        if (centreCaps)
            RowMetrics.CentreCaps(block, coreSize);
        return block;
    }

    /// <summary>
    /// A null length text shows as empty. It is right-aligned, trimmed with an ellipsis, and never
    /// wraps.
    /// </summary>
    static FrameworkElement LengthZone(RowContext c)
    {
        var length = new TextBlock
        {
            Text = c.LengthText ?? string.Empty,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowMetrics.DigitFont,
            FontSize = 12.5 * c.RowScale,
            Foreground = new SolidColorBrush(ZoneInk(c, c.Settings.TextColor)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        RowMetrics.TabularDigits(length);
        // Hug the zone edge and fit within it.
        return new HalfFit
        {
            Child = length,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(RowMetrics.LengthInset, 0, RowMetrics.LengthInset, 0),
        };
    }

    // ---- their own animation (continued) ----

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // A resize moves the boundary. Resetting _playedX keeps the 0.25 px skip in PlaceProgress
        // from ignoring the new width.
        if (_motion is { } motion) { _playedX = double.NaN; PlaceProgress(motion, info.NewSize.Width); }
    }

    /// <summary>
    /// Progress is shown only on selected rows, meaning rows with an accent. Otherwise the motion
    /// is dropped, the per-frame handler is detached, and a single unclipped wash is restored.
    /// </summary>
    public void SetProgress(ProgressMotion? motion)
    {
        if (motion is not { } current || _context?.SelectionAccent is null)
        {
            _motion = null;
            StopRendering();
            _wash.Background = _context?.ProgressRow == true ? _washRest : _washFull;
            _wash.Clip = null;
            _washPlayed.Visibility = Visibility.Collapsed;
            _playedX = double.NaN;
            return;
        }
        _motion = current;
        _wash.Background = _washRest;
        _washPlayed.Background = _washPlayedBrush;
        _washPlayed.Visibility = Visibility.Visible;
        _playedX = double.NaN;
        // Placing the boundary once now avoids a frame without clips before the first Rendering
        // tick.
        PlaceProgress(current, ActualWidth);
        StartRendering();
    }

    /// The Played/rest boundary sits at the progress fraction; the clips
    /// tile the wash so there is never a seam at the boundary.
    void PlaceProgress(ProgressMotion motion, double width)
    {
        // For example, a width of 800 at fraction 0.25 gives x = 200: the played wash covers 0 to
        // 200 and the rest covers 200 to 800. Moves under 0.25 px skip the redraw.
        var x = width * motion.FractionAt(Stopwatch.GetTimestamp());
        if (!double.IsNaN(_playedX) && Math.Abs(x - _playedX) < 0.25)
            return;
        _playedX = x;
        var height = Math.Max(ActualHeight, 0);
        _washPlayed.Clip = new RectangleGeometry(new Rect(0, 0, Math.Max(x, 0), height));
        _wash.Clip = new RectangleGeometry(
            new Rect(Math.Max(x, 0), 0, Math.Max(width - x, 0), height));
    }

    ProgressMotion? _motion;

    bool _rendering;

    /// <summary>
    /// The flag keeps the handler attached at most once, however often the method is called.
    /// </summary>
    void StartRendering()
    {
        if (_rendering) return;
        _rendering = true;
        CompositionTarget.Rendering += OnRendering;
    }

    void StopRendering()
    {
        if (!_rendering) return;
        _rendering = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>
    /// The handler detaches itself once the motion has been cleared.
    /// </summary>
    void OnRendering(object? sender, EventArgs e)
    {
        if (_motion is { } motion) PlaceProgress(motion, ActualWidth);
        else StopRendering();
    }

    // ---- own state, their own events -----------------------------------

    RowContext? _context;
    /// <summary>
    /// Set in Content; Apply checks it for null before adjusting it.
    /// </summary>
    DockPanel? _contentPanel;

    /// <summary>
    /// Each event is raised with this row as sender, and only while a context is applied.
    /// </summary>
    public event EventHandler<(Song Song, bool Enabled)>? EnabledChanged;
    public event EventHandler<Song>? AutoplayToggled;
    public event EventHandler<Song>? StopAtEndToggled;
    public event EventHandler<(SongColumn Column, SongColumn? Before)>? ColumnMoved;
}
