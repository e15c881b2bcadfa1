using System.Windows.Controls.Primitives;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/// <summary>
/// Lays out a row's column zones side by side by their stored fractions, with the pair dividers
/// between them. Fixed zones keep their width, bonuses go on top of a zone's share, and no zone
/// falls below its minimum. Where the columns may be rearranged, a zone dragged sideways is
/// dropped in front of another (or at the end), reported through <see cref="Rearranged"/>.
/// The children are zones and <see cref="PairDividerHandle"/>s in their on-screen order; zone i
/// belongs to Columns[i].
/// </summary>
public sealed class ZoneStrip : Panel
{
    /// <summary>The travel, in pixels, before a press on a zone becomes a drag.</summary>
    const double DragThreshold = 6;

    /// <summary>Raised while a divider moves, so every strip follows the stored fractions.</summary>
    static event Action? FractionsMoved;

    /// <summary>Tells every strip on screen that the stored column fractions have changed.</summary>
    public static void RaiseFractionsMoved() => FractionsMoved?.Invoke();

    IReadOnlyList<SongColumn> _columns = [];
    IReadOnlyList<double> _fractions = [], _minimums = [], _bonuses = [];
    IReadOnlyList<double?> _fixed = [];
    double[] _zoneWidths = [];

    // The zone being dragged sideways, and where the press began.
    UIElement? _pressed;
    Point _pressAt;
    bool _dragging;

    /// <summary>Pixels per unit of fraction at the last layout; dividers turn drags into fractions with it.</summary>
    public double UnitSpan { get; private set; } = 1;

    /// <summary>Whether zones may be dragged sideways to reorder the columns.</summary>
    public bool Rearrangeable { get; set; }

    /// <summary>The column of each zone, in order; empty where the zones stand for no column.</summary>
    public IReadOnlyList<SongColumn> Columns { get => _columns; set { _columns = value; InvalidateMeasure(); } }

    /// <summary>Per zone: its share of the flexible width.</summary>
    public IReadOnlyList<double> Fractions { get => _fractions; set { _fractions = value; InvalidateMeasure(); } }

    /// <summary>Per zone: the narrowest it may be laid out.</summary>
    public IReadOnlyList<double> Minimums { get => _minimums; set { _minimums = value; InvalidateMeasure(); } }

    /// <summary>Per zone: width added on top of its share.</summary>
    public IReadOnlyList<double> Bonuses { get => _bonuses; set { _bonuses = value; InvalidateMeasure(); } }

    /// <summary>Per zone: a fixed width, or null for a zone that flexes.</summary>
    public IReadOnlyList<double?> Fixed { get => _fixed; set { _fixed = value; InvalidateMeasure(); } }

    /// <summary>The zones' widths at the last arrange, in zone order.</summary>
    public IReadOnlyList<double> LastZoneWidths => _zoneWidths;

    /// <summary>A zone was dropped: the column moved, and the column it now stands before (null: the end).</summary>
    public event Action<SongColumn, SongColumn?>? Rearranged;

    public ZoneStrip()
    {
        // A transparent ground lets presses between zones reach the strip too.
        Background = Brushes.Transparent;
        // Subscribed only while on screen, so the static event never holds a discarded row.
        Loaded += (_, _) => { FractionsMoved -= OnFractionsMoved; FractionsMoved += OnFractionsMoved; };
        Unloaded += (_, _) => FractionsMoved -= OnFractionsMoved;
        PreviewMouseLeftButtonDown += OnPress;
        PreviewMouseMove += OnMove;
        PreviewMouseLeftButtonUp += OnRelease;
        LostMouseCapture += (_, _) => EndDrag();
    }

    /// <summary>Re-reads the flexible columns' stored fractions while a divider moves.</summary>
    void OnFractionsMoved()
    {
        if (_columns.Count == 0 || _columns.Count != _fractions.Count) return;
        _fractions = _columns.Select((column, i) => At(_fixed, i) is null
            ? Defaults.Double("colFrac." + column.Raw(), column.DefaultFraction())
            : _fractions[i]).ToArray();
        InvalidateMeasure();
    }

    static T At<T>(IReadOnlyList<T> list, int index, T fallback = default!) =>
        index < list.Count ? list[index] : fallback;

    IEnumerable<UIElement> Zones => InternalChildren.Cast<UIElement>().Where(c => c is not PairDividerHandle);

    /// <summary>
    /// The zones' widths across the given width: fixed zones first, then each flexible zone its
    /// fraction of what is left, raised to its minimum at the expense of the zones above theirs.
    /// </summary>
    double[] ZoneWidths(double width, double dividers)
    {
        var count = Zones.Count();
        var widths = new double[count];
        var flexible = new List<int>();
        var room = Math.Max(0, width - dividers);
        for (var i = 0; i < count; i++)
        {
            var bonus = Math.Max(0, At(_bonuses, i));
            if (At(_fixed, i) is { } fixedWidth) widths[i] = fixedWidth + bonus;
            else flexible.Add(i);
            room -= At(_fixed, i) is null ? bonus : widths[i];
        }
        room = Math.Max(0, room);
        // Zones without a fraction share equally, so a lone zone given [1.0] or nothing fills the row.
        double Share(int i) => Math.Max(0, At(_fractions, i, flexible.Count == 0 ? 0 : 1.0 / flexible.Count));
        var open = flexible.ToList();
        var left = room;
        // Each pass pins the zones that fall under their minimum and shares the rest again; a
        // pinned zone stays pinned, so this ends within one pass per zone.
        while (open.Count > 0)
        {
            var total = open.Sum(Share);
            var span = total > 0 ? left / total : 0;
            var pinned = open.Where(i => Share(i) * span < At(_minimums, i)).ToList();
            if (pinned.Count == 0)
            {
                foreach (var i in open) widths[i] = Share(i) * span;
                UnitSpan = span > 0 ? span : 1;
                break;
            }
            foreach (var i in pinned)
            {
                widths[i] = At(_minimums, i);
                left = Math.Max(0, left - widths[i]);
                open.Remove(i);
            }
        }
        foreach (var i in flexible) widths[i] += Math.Max(0, At(_bonuses, i));
        return widths;
    }

    protected override Size MeasureOverride(Size available)
    {
        var dividers = 0.0;
        var height = 0.0;
        foreach (UIElement child in InternalChildren)
        {
            if (child is not PairDividerHandle) continue;
            child.Measure(new Size(double.PositiveInfinity, available.Height));
            dividers += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        if (double.IsInfinity(available.Width))
        {
            // Unbounded, each zone takes what it asks for.
            var sum = dividers;
            foreach (var zone in Zones)
            {
                zone.Measure(available);
                sum += zone.DesiredSize.Width;
                height = Math.Max(height, zone.DesiredSize.Height);
            }
            return new Size(sum, height);
        }
        var widths = ZoneWidths(available.Width, dividers);
        var index = 0;
        foreach (var zone in Zones)
        {
            zone.Measure(new Size(widths[index++], available.Height));
            height = Math.Max(height, zone.DesiredSize.Height);
        }
        return new Size(available.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var dividers = InternalChildren.OfType<PairDividerHandle>().Sum(d => d.DesiredSize.Width);
        var widths = ZoneWidths(finalSize.Width, dividers);
        var x = 0.0;
        var index = 0;
        foreach (UIElement child in InternalChildren)
        {
            var width = child is PairDividerHandle ? child.DesiredSize.Width : widths[index++];
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width;
        }
        _zoneWidths = widths;
        return finalSize;
    }

    // ---- Reordering by drag -------------------------------------------

    void OnPress(object sender, MouseButtonEventArgs e)
    {
        _pressed = null;
        if (!Rearrangeable || PairDividerHandle.AnyHeld) return;
        // Dividers drag widths, and text boxes select text sideways: neither starts a reorder.
        if (e.OriginalSource is DependencyObject source && (Ancestor<PairDividerHandle>(source) is not null
            || Ancestor<TextBoxBase>(source) is not null)) return;
        _pressed = Zones.FirstOrDefault(z => z.IsMouseOver);
        _pressAt = e.GetPosition(this);
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        if (_pressed is null) return;
        if (e.LeftButton != MouseButtonState.Pressed || PairDividerHandle.AnyHeld) { EndDrag(); return; }
        var dx = e.GetPosition(this).X - _pressAt.X;
        var dy = e.GetPosition(this).Y - _pressAt.Y;
        if (!_dragging)
        {
            // Mostly sideways travel only: an upward or downward one belongs to the row's own drag.
            if (Math.Abs(dx) <= DragThreshold || Math.Abs(dx) <= Math.Abs(dy)) return;
            _dragging = true;
            CaptureMouse();
            Panel.SetZIndex(_pressed, 2);
            _pressed.Opacity = 0.75;
        }
        _pressed.RenderTransform = new TranslateTransform(dx, 0);
        e.Handled = true;
    }

    void OnRelease(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging || _pressed is null) { _pressed = null; return; }
        var dropAt = e.GetPosition(this).X;
        var zones = Zones.ToList();
        var from = zones.IndexOf(_pressed);
        e.Handled = true;
        EndDrag();
        if (from < 0 || from >= _columns.Count || zones.Count != _columns.Count) return;
        // The dragged zone goes before the first other zone whose middle lies right of the drop.
        SongColumn? before = null;
        for (var i = 0; i < zones.Count; i++)
        {
            if (i == from) continue;
            var middle = zones[i].TranslatePoint(new Point(zones[i].RenderSize.Width / 2, 0), this).X;
            if (middle > dropAt) { before = _columns[i]; break; }
        }
        // Dropping it in front of its own right-hand neighbour leaves the order as it was.
        var unchanged = before is { } b ? from + 1 < _columns.Count && _columns[from + 1] == b : from == _columns.Count - 1;
        if (!unchanged) Rearranged?.Invoke(_columns[from], before);
    }

    void EndDrag()
    {
        if (_pressed is { } zone)
        {
            zone.RenderTransform = Transform.Identity;
            zone.Opacity = 1;
            Panel.SetZIndex(zone, 0);
        }
        var wasDragging = _dragging;
        _dragging = false;
        _pressed = null;
        if (wasDragging && IsMouseCaptured) ReleaseMouseCapture();
    }

    static T? Ancestor<T>(DependencyObject from) where T : DependencyObject
    {
        for (var node = from; node is not null;
             node = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            if (node is T found) return found;
        return null;
    }
}
