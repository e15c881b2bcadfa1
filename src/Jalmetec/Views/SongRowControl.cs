/*
 * Draws one setlist row as a custom Control whose only visual child is a Grid that stacks, bottom
 * to top, a fill slab, two wash layers, the docked content, a warning mark, an accent rail, a
 * segue bracket and a separator. Apply takes a RowContext and rewrites brushes, widths, tooltips
 * and toggle states, then rebuilds the zone strip's children from scratch. Clicks on the switch
 * and lamps become events carrying the Song of whatever context was last applied, and zone
 * reorders from the strip are relayed as ColumnMoved. Progress is shown by clipping a stronger
 * played wash to the left of a point and the resting wash to its right. SetProgress hooks a
 * per-frame handler that moves that point until the motion is cleared or the row unloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Shapes;

using VelteVo.Jalmetec.Core;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

/// <summary>
/// One Song cue row. Columns: play-position #, the zone strip (title,
/// length, notes; eats slack width), and a fixed trailing block with the
/// marker, the on/off switch and the autoplay / stop-at-end lamps. Built
/// once; per frame only the progress wash clips move.
/// </summary>
public sealed class SongRowControl : Control
{
    /// Invoked when the live OFF/ON switch is toggled.
    public event EventHandler<(Song Song, bool Enabled)>? EnabledChanged;
    /// Routed up when the autoplay lamp is toggled.
    public event EventHandler<Song>? AutoplayToggled;
    /// Routed up when the stop-at-end lamp is toggled.
    public event EventHandler<Song>? StopAtEndToggled;
    /// ColumnMoved(movedColumn, beforeColumn): a zone was dragged to the slot
    /// just before beforeColumn (null = end).
    public event EventHandler<(SongColumn Column, SongColumn? Before)>? ColumnMoved;

    /// <summary>
    /// Null until the first Apply, because _context is only assigned there.
    /// </summary>
    public Song? Song => _context?.Song;

    /// True anywhere inside the trailing control block (marker, ON·OFF,
    /// Auto and Stop lamps).
    public bool IsTrailingBlock(object source)
    {
        // Walks upward from the source until it meets the trailing block, this row, or the top of
        // the tree. Because _controls sits inside this row, the _controls test must come first, or
        // every hit in the block would stop at the row and return false.
        DependencyObject? d = source as DependencyObject;
        while (d is not null)
        {
            if (ReferenceEquals(d, _controls)) return true;
            if (ReferenceEquals(d, this)) return false;
            // Text inlines such as Run are not Visuals, and a Visual can also lack a visual
            // parent, so in both cases the walk falls back to the logical parent. AddLogicalChild
            // in Content is what lets that fallback climb out of _root.
            DependencyObject? p = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d) : null;
            d = p ?? LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// True when the event source sits inside a SetlistBox but not inside a
    /// SongRowControl.
    public static bool IsSetlistBox(object? source)
    {
        // The nearer of the two types wins. A click on a row inside a SetlistBox therefore returns
        // false, because the row is met first on the way up.
        DependencyObject? d = source as DependencyObject;
        while (d is not null)
        {
            if (d is SetlistBox) return true;
            if (d is SongRowControl) return false;
            DependencyObject? p = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d) : null;
            d = p ?? LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// The tint with its alpha scaled by factor (capped at 255).
    static Color Scaled(Color c, double factor) =>
        Color.FromArgb((byte)Math.Min(255, Math.Round(c.A * factor)), c.R, c.G, c.B);
    /// <summary>
    /// Rebuilt on every Apply from the selection tint. All three are null when the context has no
    /// tint. Full is used without progress, played for the part left of the point, and rest for the
    /// part to its right.
    /// </summary>
    Brush? _washFull, _washPlayedBrush, _washRest;
    /// Alpha factors of the played and the resting wash.
    const double Played = 1.4;
    /// <summary>
    /// Below 1, so the unplayed remainder reads slightly fainter than the plain full wash.
    /// </summary>
    const double ToPlay = 0.9555555555555556;

    readonly Border _fill = new(), _wash = new(), _rail = new(), _separator = new();
    /// The played layer of a progress row's background, clipped to the
    /// played part; _wash shows only the rest to its right.
    readonly Border _washPlayed = new();
    /// <summary>
    /// NaN means nothing has been placed yet. It makes the next PlaceProgress draw regardless of
    /// the quarter-pixel skip.
    /// </summary>
    double _playedX = double.NaN;

    /// The in-row segue bracket (not hit-testable).
    readonly SegueBracket _bracket = new();
    readonly Grid _root;
    readonly TextBlock _number;
    readonly ZoneStrip _strip;
    readonly List<FrameworkElement> _zones = new();
    readonly StackPanel _controls;
    readonly TextBlock _markerLabel;
    readonly System.Windows.Controls.Primitives.ToggleButton _enabledSwitch;
    readonly FlagLamp _autoplayLamp, _stopAtEndLamp;
    readonly TextBlock _warningMark;
    /// Padded hit cells around the flags.
    readonly StackPanel _lampCell, _markerCell;
    readonly Grid _rowControls;
    readonly Path _powerMark;
    const double FlashSpacing = 1.5;

    /// The title's flashing state word, reused across Applies.
    readonly Panel _flashText = new StackPanel { Orientation = Orientation.Horizontal };
    RowContext? _context;
    /// <summary>
    /// Guards StartFlashing and StopFlashing, so repeated Applies neither restart the pulse nor
    /// reset an opacity that is already steady.
    /// </summary>
    bool _flashing;
    /// <summary>
    /// Assigned in Content and resized by every Apply.
    /// </summary>
    DockPanel? _contentPanel;
    public SongRowControl()
    {
        _root = new Grid();
        _strip = new ZoneStrip();
        // Keeps the row itself out of keyboard focus.
        Focusable = false;
        // A zone dragged onto the other side of a neighbour: pure reorder.
        _strip.Rearranged += (column, before) => ColumnMoved?.Invoke(this, (column, before));
        // The # is 12.75pt digits in the padded gutter.
        _number = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowMetrics.DigitFont
        };
        RowMetrics.TabularDigits(_number);
        // Fixed block: [marker] [ON·OFF] [flags].
        _controls = new StackPanel { Orientation = Orientation.Horizontal };
        _markerLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            FontFamily = RowMetrics.DigitFont,
            Width = 34,
            Margin = new Thickness(0, 0, 12, 0),
            TextAlignment = TextAlignment.Right
        };
        RowMetrics.TabularDigits(_markerLabel);
        _enabledSwitch = new System.Windows.Controls.Primitives.ToggleButton();
        _autoplayLamp = new FlagLamp("A");
        _stopAtEndLamp = new FlagLamp("S");
        _warningMark = new TextBlock
        {
            Text = "!",
            FontSize = 13.94,
            FontWeight = FontWeights.Bold,
            Width = 10,
            Background = Brushes.Transparent,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        _lampCell = new StackPanel { Orientation = Orientation.Horizontal };
        _markerCell = new StackPanel { Orientation = Orientation.Horizontal };
        _rowControls = new Grid();
        _powerMark = Icons.Power(17, 1d);
        // The handlers read _context at click time, so nothing is raised before the first Apply.
        // The Enabled value is the switch state after WPF has already toggled it.
        _enabledSwitch.Click += (_, _) =>
        {
            var r = _context;
            if (r is not null) EnabledChanged?.Invoke(this, (r.Song, _enabledSwitch.IsChecked == true));
        };
        _autoplayLamp.Clicked += (_, _) =>
        {
            var r = _context;
            if (r is not null) AutoplayToggled?.Invoke(this, r.Song);
        };
        _stopAtEndLamp.Clicked += (_, _) =>
        {
            var r = _context;
            if (r is not null) StopAtEndToggled?.Invoke(this, r.Song);
        };
        _markerCell.VerticalAlignment = VerticalAlignment.Center;
        _markerLabel.Visibility = Visibility.Collapsed;
        _markerCell.Children.Add(_markerLabel);
        _lampCell.VerticalAlignment = VerticalAlignment.Center;
        _lampCell.HorizontalAlignment = HorizontalAlignment.Right;
        _lampCell.Margin = new Thickness(RowMetrics.ClusterGap, 0, 0, 0);
        _lampCell.Width = 38;
        _autoplayLamp.Margin = new Thickness(0, 0, RowMetrics.LampGap, 0);
        _lampCell.Children.Add(_autoplayLamp);
        _lampCell.Children.Add(_stopAtEndLamp);
        _rowControls.VerticalAlignment = VerticalAlignment.Center;
        // Looked up from the application resources, so this constructor needs Application.Current
        // to exist.
        _enabledSwitch.Style = (Style?)System.Windows.Application.Current.Resources["RowSwitch"];
        _enabledSwitch.Content = _powerMark;
        _enabledSwitch.Margin = new Thickness(0);
        _enabledSwitch.HorizontalAlignment = HorizontalAlignment.Right;
        _enabledSwitch.VerticalAlignment = VerticalAlignment.Center;
        _rowControls.Children.Add(_enabledSwitch);
        _controls.Children.Add(_markerCell);
        _controls.Children.Add(_rowControls);
        _controls.Children.Add(_lampCell);
        _controls.VerticalAlignment = VerticalAlignment.Center;
        _fill.IsHitTestVisible = true;        // the whole slab drags; controls hit-test on top / fall through
        _wash.IsHitTestVisible = false;
        _rail.IsHitTestVisible = false;
        _rail.Width = 3;
        _rail.HorizontalAlignment = HorizontalAlignment.Left;
        _separator.Height = 1; _separator.IsHitTestVisible = false;
        _separator.VerticalAlignment = VerticalAlignment.Bottom;
        _washPlayed.IsHitTestVisible = false;
        _washPlayed.Visibility = Visibility.Collapsed;
        // Runs after every field above has been built, since it inserts them into _root.
        Content();
        // CompositionTarget.Rendering is a static event that holds the row strongly. Unsubscribing
        // here lets an unloaded row be collected and stop ticking.
        Unloaded += (_, _) => StopRendering();
        // Whenever the row is mounted with a progress mark, the ticker runs.
        Loaded += (_, _) => { if (_motion is not null) StartRendering(); };
    }
    /// <summary>
    /// The order of Children is the z-order. The fill goes first so it takes hits everywhere the
    /// content passes them through, and the separator goes last so it draws on top of everything.
    /// </summary>
    void Content()
    {
        _root.Children.Add(_fill);
        _root.Children.Add(_wash);
        _root.Children.Add(_washPlayed);
        var content = new DockPanel { LastChildFill = true };
        var numberCell = new Border
        {
            Width = RowMetrics.NumberColumnWidth,
            Margin = new Thickness(0, 0, RowMetrics.NumberColumnTrailing, 0),
            Child = _number
        };
        // Both docked cells are added before _strip, so with LastChildFill the strip takes
        // whatever width the number gutter and the trailing block leave over.
        DockPanel.SetDock(numberCell, Dock.Left);
        DockPanel.SetDock(_controls, Dock.Right);
        content.Children.Add(numberCell);
        content.Children.Add(_controls);
        content.Children.Add(_strip);
        // Provisional margin only. Apply replaces it with one that adds the list gutter and the
        // context's trailing gutter.
        content.Margin = new Thickness(RowMetrics.RowPadding, RowMetrics.RowVerticalPadding, RowMetrics.RowTrailingPadding, RowMetrics.RowVerticalPadding);
        _root.Children.Add(content);
        _contentPanel = content;
        _warningMark.FontFamily = RowMetrics.UiFont;
        _root.Children.Add(_warningMark);
        _root.Children.Add(_rail);        // playing-Song accent; below the bracket so the glyph draws over it
        _root.Children.Add(_bracket);
        _root.Children.Add(_separator);
        // Together with VisualChildrenCount and GetVisualChild below, this makes _root the row's
        // sole visual child. Measure and arrange pass straight through to it.
        AddVisualChild(_root);
        AddLogicalChild(_root);
    }
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _root;
    protected override Size MeasureOverride(Size available) { _root.Measure(available); return _root.DesiredSize; }
    protected override Size ArrangeOverride(Size finalSize) { _root.Arrange(new Rect(finalSize)); return finalSize; }

    /// ---- Per-frame progress --------------------------
    ProgressMotion? _motion;
    /// The Song this row control holds right now (null when empty).
    public Guid? SongId => _context?.Song.Id;
    public void Apply(RowContext c)
    {
        // Evaluated before _context is overwritten. Comparing Ids means a fresh RowContext for the
        // same Song still counts as a return, so its progress mark is kept and redrawn with the
        // new brushes.
        bool sameSong = _context is { } u && u.Song.Id == c.Song.Id;
        _context = c;
        bool light = c.Settings.IsLightBackground;
        _fill.Background = new SolidColorBrush(c.RowFill);
        _washFull = c.SelectionTint is { } full ? SelectionWash.Make(full, c.PlayingMark) : null;
        _washPlayedBrush = c.SelectionTint is { } playTint ? SelectionWash.Make(Scaled(playTint, Played), c.PlayingMark) : null;
        _washRest = c.SelectionTint is { } restTint ? SelectionWash.Make(Scaled(restTint, ToPlay), c.PlayingMark) : null;
        // A progress row shows the resting strength even before any progress mark arrives.
        _wash.Background = c.ProgressRow ? _washRest : _washFull;
        _rail.Background = c.SelectionAccent is { } a ? new SolidColorBrush(a) : null;
        _rail.Visibility = c.SelectionAccent is null ? Visibility.Collapsed : Visibility.Visible;
        _separator.Background = new SolidColorBrush(RowMetrics.RowSeparatorColor(light));
        // Progress survives only when the same Song returns to this control.
        if (!sameSong) SetProgress(null);
        else if (_motion is { } m) { SetProgress(m); }
        // With a same-Song return, the SetProgress call above re-applies the motion. If the new
        // context lost its accent, that call clears the progress instead.
        _bracket.Visibility = c.Chain is null ? Visibility.Collapsed : Visibility.Visible;
        if (c.Chain is { } cl)
        {
            _bracket.Links = cl;
            _bracket.IsLight = light;
            _bracket.Ground = c.Settings.Background.PanelColor();
            _bracket.Margin = new Thickness(RowMetrics.ListGutter + 5, 0, 0, 0);
            _bracket.HorizontalAlignment = HorizontalAlignment.Left;
        }
        if (_contentPanel is not null)
        {
            // The content is inset by the list gutter on the left and by the context's trailing
            // gutter on the right, on top of the fixed row padding.
            _contentPanel.Margin = new Thickness(
                RowMetrics.RowPadding + RowMetrics.ListGutter,
                RowMetrics.RowVerticalPadding,
                RowMetrics.RowTrailingPadding + c.TrailingGutter,
                RowMetrics.RowVerticalPadding);
            _contentPanel.Opacity = c.RowOpacity;
        }
        // Note rows carry no position number and no marker.
        _number.Text = c.Song.IsNoteRow ? string.Empty : c.Position.ToString();
        _number.FontSize = 12.75;
        _number.Foreground = new SolidColorBrush(
            RowMetrics.SecondaryInk(c.Settings.IsLightBackground, RowGround(c, false)));

        // Locked collapses the marker and switch cells to zero width and full transparency. Frozen
        // leaves them visible but stops them from taking hits.
        _controls.Width = c.Locked ? RowMetrics.LockedTrailingWidth : RowMetrics.TrailingWidth;
        _markerCell.Width = c.Locked ? 0 : RowMetrics.MarkerCellWidth;
        _markerCell.Opacity = c.Locked ? 0 : 1;
        _markerCell.IsHitTestVisible = !c.Locked && !c.Frozen;
        _rowControls.Width = c.Locked ? 0 : RowMetrics.SwitchWidth;
        _rowControls.Opacity = c.Locked ? 0 : 1;
        _rowControls.IsHitTestVisible = !c.Locked && !c.Frozen;
        _markerLabel.Text = c.Song.IsNoteRow ? string.Empty : c.Song.Marker.ToString();
        _markerLabel.FontSize = 12;
        _markerLabel.Foreground = new SolidColorBrush(
            RowMetrics.SecondaryInk(c.Settings.IsLightBackground, RowGround(c, true)));

        _enabledSwitch.IsChecked = c.Song.Enabled;
        // The border is drawn at 70% of the lamp ink when on and 22% when off.
        _enabledSwitch.BorderBrush = new SolidColorBrush(AppTheme.WithOpacity(c.Settings.Background.LampInk(), c.Song.Enabled ? 0.7d : 0.22d));
        // The ⏻ ink is 100% lit / 34% off.
        _powerMark.Stroke = new SolidColorBrush(AppTheme.WithOpacity(c.Settings.Background.LampInk(), c.Song.Enabled ? 1d : 0.34d));
        // When on, 28% lamp ink is composited over the opaque fill, giving a solid colour rather
        // than a translucent one.
        _enabledSwitch.Background = c.Song.Enabled
            ? new SolidColorBrush(AppTheme.Over(AppTheme.WithOpacity(c.Settings.Background.LampInk(), 0.28d), c.OpaqueFill))
            : Brushes.Transparent;
        _enabledSwitch.ToolTip = c.Song.IsNoteRow
            ? (c.Song.Enabled ? "ON — shown in SHOW Mode." : "OFF — hidden in SHOW Mode.")
            : (c.Song.Enabled ? "ON — played in SHOW Mode." : "OFF — skipped in SHOW Mode.");
        var lamp = c.Settings.Background.LampInk();
        // Note rows never offer either lamp. Otherwise the store decides availability, which also
        // picks the tooltip text below.
        bool canAuto = !c.Song.IsNoteRow && c.Store.CanAutoplay(c.Song);
        bool canStop = !c.Song.IsNoteRow && c.Store.CanStopAtEnd(c.Song);
        _autoplayLamp.Update(c.Song.Autoplay, canAuto, c.Locked, lamp, c.OpaqueFill, RowGround(c, true));
        _stopAtEndLamp.Update(c.Song.StopAtEnd, canStop, c.Locked, lamp, c.OpaqueFill, RowGround(c, true));
        // Frozen only ever clears hit-testing on the lamps here. Nothing in this method sets it
        // back.
        if (c.Frozen) { _autoplayLamp.IsHitTestVisible = false; _stopAtEndLamp.IsHitTestVisible = false; }
        _autoplayLamp.Visibility = _stopAtEndLamp.Visibility =
            c.Song.IsNoteRow ? Visibility.Collapsed : Visibility.Visible;
        _autoplayLamp.ToolTip = AutoplayHelp(canAuto);
        _stopAtEndLamp.ToolTip = StopAtEndHelp(canStop);
        // Locked rows hide the warning. Otherwise a null warning from the store hides the mark and
        // a non-null one becomes its tooltip.
        string? warning = c.Locked ? null : c.Store.RowWarning(c.Song);
        _warningMark.Visibility = warning is null ? Visibility.Collapsed : Visibility.Visible;
        _warningMark.ToolTip = warning;
        _warningMark.Foreground = new SolidColorBrush(lamp) { Opacity = 0.75 };
        _warningMark.Opacity = c.RowOpacity;
        // The right margin is 26 plus the trailing gutter minus 19, floored at zero. With a gutter
        // of 0 it is 7; with a gutter of -10 it clamps to 0.
        _warningMark.Margin = new Thickness(0, 0, Math.Max(0, 26 + c.TrailingGutter
            - 12 - 4 - 3), 0);

        BuildZones(c);
    }
    /// Off-state help is self-explanatory: the lamp is unavailable, and why.
    static string AutoplayHelp(bool available) => available
        ? "Autoplay — starts this Song automatically once the previous Song stops."
        : "Autoplay — unavailable. This Song is performed without a backing track.";
    static string StopAtEndHelp(bool available) => available
        ? "Stop at Song End — stops playback automatically once the Song’s duration has elapsed."
        : "Stop at Song End — unavailable. This Song has no duration to stop at.";

    void BuildZones(RowContext c)
    {
        // Every call rebuilds the zones completely. Only _flashText survives between builds.
        _strip.Children.Clear();
        _zones.Clear();
        if (c.Song.IsNoteRow)
        {
            // No title zone is built for a note row, so any running pulse must be stopped here.
            StopFlashing();
            // A note row draws as ONE full-width zone.
            _strip.Columns = [];
            _strip.Rearrangeable = false;
            _strip.Fractions = [1.0];
            _strip.Minimums = [];
            _strip.Bonuses = [];
            _strip.Fixed = [];
            FrameworkElement zone = NoteRowZone(c);
            _zones.Add(zone);
            _strip.Children.Add(zone);
            return;
        }
        // While spanning, the strip gets an empty column list even though every column's zone is
        // still built below.
        _strip.Columns = c.SetlistSpan ? [] : c.Columns;
        _strip.Rearrangeable = !c.Locked && !c.Frozen && !c.SetlistView;
        _strip.Fractions = c.Fractions;
        _strip.Minimums = new List<double>(c.Columns.Select(RowMetrics.MinZoneWidth));
        _strip.Bonuses = c.Bonuses;
        _strip.Fixed = c.FixedWidths;
        for (int i = 0; i < c.Columns.Count; i++)
        {
            if (i > 0)
            {
                // A divider goes before every zone except the first, so n columns yield zone,
                // divider, zone, and so on, with n - 1 dividers between them. A committed divider
                // drag hands its prior state to the store's undo record.
                _strip.Children.Add(new PairDividerHandle
                {
                    Left = c.Columns[i - 1],
                    Right = c.Columns[i],
                    Locked = c.Locked || c.Frozen || c.SetlistView || RowMetrics.DividerLocked(c.Columns, i),
                    Settings = c.Settings,
                    DragCommitted = before => c.Store.RecordUndo(before),
                    Visibility = c.SetlistSpan && c.Columns[i] == SongColumn.Note2
                        ? Visibility.Hidden
                        : Visibility.Visible
                });
            }
            FrameworkElement zone = BuildZone(c, c.Columns[i]);
            _zones.Add(zone);
            _strip.Children.Add(zone);
            // The spanning Note 1 overlay sits above the divider it spans.
            if (c.SetlistSpan && c.Columns[i] == SongColumn.Note1)
                Panel.SetZIndex(zone, 1);
        }
    }
    /// <summary>
    /// Note1 uses the setlist start element when one exists, wrapped in a span while spanning.
    /// Note2 becomes an empty Border while spanning, so the span can cover it; otherwise it uses
    /// the setlist end if present. Any remaining column gets a note block: index 0 for Note1 and 1
    /// otherwise.
    /// </summary>
    FrameworkElement BuildZone(RowContext c, SongColumn column) => column switch
    {
        SongColumn.Title => TitleZone(c),
        SongColumn.Length => LengthZone(c),
        _ when column == SongColumn.Note1 && c.SetlistStart is { } start
            => c.SetlistSpan ? SpanZone(c, start) : start,
        _ when column == SongColumn.Note2 && c.SetlistSpan => new Border(),
        _ when column == SongColumn.Note2 && c.SetlistEnd is { } end => end,
        _ => NoteZone(c, column == SongColumn.Note1 ? 0 : 1)
    };
    /// The setlist start spanning over the Note 2 zone's last measured width.
    FrameworkElement SpanZone(RowContext c, FrameworkElement start)
    {
        // IndexOf gives -1 when Note2 is absent, and the width function then returns 0.
        int end = c.Columns.ToList().IndexOf(SongColumn.Note2);
        // The lambda reads LastZoneWidths on every call, so the span follows the strip's latest
        // measurement plus 18, rather than a width fixed at build time.
        return new ZoneSpan(start, () =>
            end >= 0 && end < _strip.LastZoneWidths.Count ? _strip.LastZoneWidths[end] + 18 : 0);
    }
    /// The title zone: the flashing state word while looping or queuing,
    /// otherwise the Song name and its tag badge.
    FrameworkElement TitleZone(RowContext c)
    {
        var line = new TitleLine
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 8)
        };
        // Looping takes precedence. A queuing row reads QUEUING when queued after a loop and
        // TRANSITION otherwise. With neither flag set, state stays null and the plain title is
        // drawn.
        string? state = c.Looping ? "LOOPING" : !c.Queuing ? null : c.QueuedAfterLoop ? "QUEUING" : "TRANSITION";
        if (state is not null)
        {
            // The reused _flashText still belongs to the previous build's TitleLine, so it goes
            // through Disconnect before joining the new line.
            MacKit.Disconnect(_flashText);
            RowMetrics.SetSpaced(_flashText, state, c.TitleSize, FlashSpacing,
                c.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                c.Looping ? c.Settings.Background.LampInk() : ZoneInk(c, c.Settings.TitleColor));
            _flashText.VerticalAlignment = VerticalAlignment.Center;
            // A no-op if a pulse is already running, so the flashing carries on unbroken across
            // Applies.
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
            Foreground = new SolidColorBrush(ZoneInk(c, c.Settings.TitleColor))
        };
        // The title wraps to at most two lines at the title size's line height.
        RowMetrics.LimitLines(title, 2, RowMetrics.LineHeight(c.TitleSize));
        line.Children.Add(title);
        if (c.Song.Tag.Length > 0)
        {
            double height = RowMetrics.TagHeight(c.TitleSize);
            // The tag colour is used only when the row is lit; unlit rows fall back to the plain
            // text colour.
            Color ink = Lit(c) ? c.Settings.TagColor.Ink(c.Settings.Background) : c.Settings.TextColor;
            // Padding and corner radius scale with the badge height. For a height of 20, that is
            // 7.6 of side padding and a radius of 5.6.
            var pad = new Thickness(height * 0.38, 0, height * 0.38, 0);
            var badge = new Border
            {
                CornerRadius = new CornerRadius(height * 0.28),
                Height = height,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(c.OpaqueFill)
            };
            // The badge stacks three layers: an opaque fill, then a 15% wash of the ink, then the
            // text.
            var layers = new Grid();
            layers.Children.Add(new Border
            {
                Background = new SolidColorBrush(AppTheme.WithOpacity(ink, 0.15)),
                CornerRadius = new CornerRadius(height * 0.28)
            });
            layers.Children.Add(TaggedText(c, ink, pad));
            badge.Child = layers;
            line.Children.Add(badge);
        }
        return line;
    }
    /// The ground under the row's text: the selection tint (at the trailing
    /// strength for the trailing block) over the opaque fill.
    static Color RowGround(RowContext c, bool trailing)
    {
        // Without a tint the ground is just the opaque fill.
        if (c.SelectionTint is not { } tint) return c.OpaqueFill;
        double strength = trailing ? SelectionWash.TrailingStrength(c.PlayingMark) : 1d;
        // The tint's own alpha is multiplied by the strength. For example, A = 128 at strength 0.5
        // gives about 0.25 opacity, composited over the opaque fill.
        return AppTheme.Over(AppTheme.WithOpacity(tint, tint.A / 255d * strength), c.OpaqueFill);
    }
    /// The zone ink, drained while the row is not lit.
    static Color ZoneInk(RowContext c, Color ink) => Lit(c) ? ink : RowMetrics.Drained(ink);
    /// True when the row's text reads in the lit ink.
    static bool Lit(RowContext c) => c.Song.Enabled || (c.SetlistView && !c.Song.IsNoteRow);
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
            HorizontalAlignment = HorizontalAlignment.Center
        };
        RowMetrics.CentreCaps(text);
        return text;
    }
    void StartFlashing()
    {
        if (_flashing) return;
        _flashing = true;
        // The opacity runs from 1 down to 0.12 over 0.4 s and back, so one full pulse takes 0.8 s
        // and repeats until StopFlashing.
        var pulse = new DoubleAnimation
        {
            From = 1d,
            To = 0.12,
            Duration = new Duration(TimeSpan.FromSeconds(0.4)),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };
        _flashText.BeginAnimation(UIElement.OpacityProperty, pulse);
    }
    void StopFlashing()
    {
        if (!_flashing) return;
        _flashing = false;
        // Passing null removes the animation. The local Opacity is then set back to 1 so the text
        // is not left at whatever value the pulse reached.
        _flashText.BeginAnimation(UIElement.OpacityProperty, null);
        _flashText.Opacity = 1d;
    }
    /// A note row's one full-width zone, scaled by the row zoom.
    static FrameworkElement NoteRowZone(RowContext c)
    {
        double baseScale = Defaults.Double("selectedScale", 1d);
        // On the current row the configured selected scale is divided out. With RowScale 1.5 and a
        // baseScale of 1.5 the factor is 1. A non-positive baseScale is ignored, which avoids
        // dividing by zero. The result is then multiplied by the song's own note-row scale.
        double onScale = c.IsCurrent && baseScale > 0 ? c.RowScale / baseScale : c.RowScale;
        return NoteBlock(c, 0, onScale * c.Song.NoteRowScale, 0, null,
            centreCaps: true);
    }
    static FrameworkElement NoteZone(RowContext c, int index)
    {
        // Ordinary note zones get a 6-unit side inset and at most three lines.
        return NoteBlock(c, index, c.NoteScale, 6, 3);
    }
    /// One note's text: its RTF runs mapped run-for-run onto ONE TextBlock's
    /// inlines. Manual per-run colors win over the row ink while the row is lit.
    static TextBlock NoteBlock(RowContext c, int index, double scale,
        double inset, int? lines, bool centreCaps = false)
    {
        NoteText text = NoteRtf.Get(c.Song.NoteData(index));
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = text.Alignment,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowMetrics.UiFont,
            Margin = new Thickness(inset, 0, inset, 0)
        };
        // The first note of a song row uses the cue ink, and every other note uses the note ink.
        // Either one is drained while the row is unlit.
        var undrained = new SolidColorBrush(ZoneInk(c,
            index == 0 && !c.Song.IsNoteRow ? c.Settings.CueInk : c.Settings.NoteInk));
        double size = 0;
        foreach (NoteRun run in text.Runs)
        {
            // Newline runs become explicit line breaks instead of text.
            if (run.Text == "\n")
            {
                block.Inlines.Add(new LineBreak());
                continue;
            }
            // Manual run colours apply only while the row is lit. On an unlit row every run falls
            // back to the drained row ink.
            bool manual = Lit(c) && run.Foreground is { } rc && NoteRtf.IsManualColor(rc);
            var brush = manual ? new SolidColorBrush(run.Foreground!.Value) : undrained;
            double runSize = run.FontSize * scale;
            // The largest scaled run size drives the line limit. Runs of 10 and 14 at scale 1.2
            // give 16.8.
            size = Math.Max(size, runSize);
            block.Inlines.Add(new Run(run.Text)
            {
                FontSize = runSize,
                Foreground = brush,
                FontWeight = run.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = run.Italic ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = run.Underline ? TextDecorations.Underline : null
            });
        }
        // No limit is applied when lines is null, as for note rows, or when no text run was seen
        // and size stayed 0.
        if (lines is { } allowed && size > 0)
            RowMetrics.LimitLines(block, allowed, RowMetrics.LineHeight(size));
        if (centreCaps) RowMetrics.CentreCaps(block, size);
        return block;
    }
    static FrameworkElement LengthZone(RowContext c)
    {
        var text = new TextBlock
        {
            Text = c.LengthText ?? string.Empty,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = RowMetrics.DigitFont,
            FontSize = 12.5 * c.RowScale,
            Foreground = new SolidColorBrush(ZoneInk(c, c.Settings.TextColor)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        RowMetrics.TabularDigits(text);
        return new HalfFit
        {
            Child = text,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(RowMetrics.LengthInset, 0, RowMetrics.LengthInset, 0)
        };
    }
    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // A resize resets _playedX, so the quarter-pixel skip cannot keep the clips sized for the
        // old width.
        if (_motion is { } m)
        {
            _playedX = double.NaN;
            PlaceProgress(m, info.NewSize.Width);
        }
    }
    /// Push a progress mark down to the wash layers. Null (or a row without
    /// a selection accent) restores the full wash and stops the ticker.
    public void SetProgress(ProgressMotion? motion)
    {
        // Progress is cleared when the motion is null or the current context has no selection
        // accent, including when no context has been applied yet.
        if (motion is not { } m || _context?.SelectionAccent is null)
        {
            _motion = null;
            StopRendering();
            // This restores the same wash that Apply would pick, with no clip.
            _wash.Background = _context?.ProgressRow == true ? _washRest : _washFull;
            _wash.Clip = null;
            _washPlayed.Visibility = Visibility.Collapsed;
            _playedX = double.NaN;
            return;
        }
        _motion = m;
        _wash.Background = _washRest;
        _washPlayed.Background = _washPlayedBrush;
        _washPlayed.Visibility = Visibility.Visible;
        // Forces PlaceProgress to draw now instead of comparing against a stale point.
        _playedX = double.NaN;
        // Before layout ActualWidth can be 0. The render-size handler above places the clips again
        // once the real width is known.
        PlaceProgress(m, ActualWidth);
        StartRendering();
    }
    /// Place the two layers: _washPlayed is clipped up to the played point,
    /// _wash from there on. Skipped while the point moved less than a
    /// quarter pixel.
    void PlaceProgress(ProgressMotion motion, double width)
    {
        // Example: a width of 400 at a fraction of 0.25 puts the point at x = 100.
        double x = width * motion.FractionAt(System.Diagnostics.Stopwatch.GetTimestamp());
        // Example: a move from 100 to 100.1 is skipped. A move to 100.3 redraws.
        if (!double.IsNaN(_playedX) && Math.Abs(x - _playedX) < 0.25) return;
        _playedX = x;
        double h = Math.Max(ActualHeight, 0);
        // Both clips are clamped at zero, so a point left of the row gives an empty played part,
        // and a point past the width gives an empty rest.
        _washPlayed.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, Math.Max(x, 0), h));
        _wash.Clip = new System.Windows.Media.RectangleGeometry(new Rect(Math.Max(x, 0), 0, Math.Max(width - x, 0), h));
    }
    /// CompositionTarget.Rendering delivers once per rendered frame on the
    /// dispatcher.
    bool _rendering;
    void StartRendering()
    {
        // The guard stops a second subscription, which would run OnRendering twice per frame.
        if (_rendering) return;
        _rendering = true;
        System.Windows.Media.CompositionTarget.Rendering += OnRendering; // strong — cleared on Unloaded
    }
    void StopRendering()
    {
        if (!_rendering) return;
        _rendering = false;
        System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
    }
    void OnRendering(object? _, EventArgs? e)
    {
        // Once the motion is gone, the handler unsubscribes itself on the next frame.
        if (_motion is { } m) PlaceProgress(m, ActualWidth);
        else StopRendering();
    }
}
