using System;
using System.Windows;
using System.Windows.Controls;
using PdfSharp.Drawing;
using VelteVo.Reaper.Core;
using VelteVo.Reaper.Model;
using System.Linq;

namespace VelteVo.Reaper.Views;

// The rule between two columns is the rule that makes them one column: drag it and the width moves
// from one side to the other, total unchanged.
public sealed class PairDividerHandle : System.Windows.Controls.Control
{

    public SongColumn Left { get; set; }

    public SongColumn Right { get; set; }

    public bool Locked { get; set; }

    public AppSettings? Settings { get; set; }

    private double unitSpan = 1;

    // The layout as it stood when the drag began; handed to DragCommitted on release.
    private AppearanceSnapshot? before;
    private bool pushedCursor;
    private System.Windows.Point origin;
    private double leftStart;
    private double rightStart;
    private bool dragging;
    private bool moved;
    private System.Windows.IInputElement? anchor;

    /// <summary>
    /// Pixels per unit of fraction, taken from the parent strip; 1 when the handle is not in a
    /// ZoneStrip.
    /// </summary>
    private double UnitSpan => (Parent as ZoneStrip)?.UnitSpan ?? 1;

    public PairDividerHandle()
    {
        Width = 18;
        Background = System.Windows.Media.Brushes.Transparent;
        Focusable = false;

        Unloaded += (_, _) =>
        {
            ReleaseCursor();
            // Clears the shared flag too, so a handle unloaded mid-drag cannot leave every zone
            // drag standing down.
            AnyHeld = false;
        };

        // Losing capture by any other route must not leave the flag raised: the next zone drag would
        // then hear a divider it has no part in and stand down for the rest of the session.
        LostMouseCapture += (_, _) =>
        {
            if (!dragging)
            {
                return;
            }
            dragging = false;
            AnyHeld = false;
        };

        IsEnabledChanged += (_, _) =>
        {
            if (!IsEnabled)
            {
                ReleaseCursor();
            }
        };
    }

    protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        InvalidateVisual();
        // The cursor is overridden at most once per hover, and never on a locked divider.
        if (Locked || pushedCursor)
        {
            return;
        }
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.SizeWE;
        pushedCursor = true;
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        InvalidateVisual();
        if (!dragging)
        {
            ReleaseCursor();
        }
    }

    private void ReleaseCursor()
    {
        if (!pushedCursor)
        {
            return;
        }
        System.Windows.Input.Mouse.OverrideCursor = null;
        pushedCursor = false;
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (Locked || Settings is null)
        {
            return;
        }
        // Positions are read against the parent because this handle itself moves as the widths
        // change; measuring against it would feed the move back into the drag.
        anchor = Parent as System.Windows.IInputElement ?? this;
        origin = e.GetPosition(anchor);
        leftStart = Fraction(Left);
        rightStart = Fraction(Right);
        // The scale is fixed at press so one drag maps pixels to fractions consistently
        // throughout.
        unitSpan = UnitSpan;
        // Both starting widths and the snapshot are taken before any change, so the whole drag is
        // measured and undone from one state.
        before = Settings.Snapshot();
        dragging = true;
        AnyHeld = true;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A zero or negative span would divide by zero or invert the drag.
        if (!dragging || unitSpan <= 0)
        {
            return;
        }
        var dx = (e.GetPosition(anchor ?? this).X - origin.X) / unitSpan;
        // Neither side crosses zero: past that point one of them would be collapsed rather than
        // narrowed.
        var narrow = Math.Min(leftStart, rightStart);
        // The narrower side also stops at the 0.02 floor, so neither side is lifted by it.
        var limit = Math.Max(0, Math.Min(narrow * 0.95, narrow - 0.02));
        // With fractions 0.2 and 0.3 the limit is 0.18, so dx stays within ±0.18.
        dx = Math.Clamp(dx, -limit, limit);
        // Left gains exactly what Right loses, each from its starting value rather than from the
        // last move.
        SetFraction(Left, leftStart + dx);
        SetFraction(Right, rightStart - dx);
        moved = true;
        WidthsChanged?.Invoke(this, EventArgs.Empty);
        // Tells other listeners on every move that stored fractions changed.
        ZoneStrip.RaiseFractionsMoved();
    }

    // Raised on every move while this drag runs, so the zone and its header repaint against the
    // preview width rather than the one still on the page.
    public event EventHandler? WidthsChanged;

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (!dragging)
        {
            return;
        }
        dragging = false;
        AnyHeld = false;
        ReleaseMouseCapture();
        // Keep the resize cursor while the pointer still rests on the divider.
        if (!IsMouseOver)
        {
            ReleaseCursor();
        }
        e.Handled = true;
        // Only a drag that actually moved becomes an undo step.
        if (moved && before is not null)
        {
            DragCommitted?.Invoke(before);
        }
        if (moved)
        {
            // Layout is bumped once per drag that moved, not on each move.
            Settings?.BumpLayout();
        }
        moved = false;
        before = null;
    }

    // Raised once, on mouse-up, with the layout the drag started from. Moves between the two
    // endpoints are not undo steps, and a drag that never moved publishes nothing.
    public Action<AppearanceSnapshot>? DragCommitted { get; set; }

    // True while a pair divider is being dragged. ZoneStrip reads this to sit out: the two canvases
    // sit side by side, so a press near their common edge reaches both, and without this each
    // divider would also grab the zone across its boundary.
    internal static bool AnyHeld { get; private set; }

    /// <summary>
    /// Stored per column under "colFrac." plus its raw name; the column default applies until first
    /// set.
    /// </summary>
    private static double Fraction(SongColumn column) =>
        Defaults.Double("colFrac." + column.Raw(), column.DefaultFraction());

    /// <summary>
    /// Floored at 0.02 so no column is ever stored narrower than that.
    /// </summary>
    private static void SetFraction(SongColumn column, double value) =>
        Defaults.Set("colFrac." + column.Raw(), Math.Max(0.02, value));

    protected override void OnRender(System.Windows.Media.DrawingContext context)
    {
        // A transparent fill keeps the whole strip hit-testable.
        context.DrawRectangle(
            System.Windows.Media.Brushes.Transparent, null,
            new System.Windows.Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight)));

        // The track shows only while the pointer is over an unlocked divider.
        if (Locked || !IsMouseOver || Settings is null)
        {
            return;
        }

        // Black on light backgrounds and white on dark ones, at partial opacity, so the track
        // contrasts with either.
        var track = new System.Windows.Media.SolidColorBrush(
            AppTheme.WithOpacity(
                Settings.IsLightBackground ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White,
                0.46585000000000004));
        context.DrawRectangle(
            track, null,
            new System.Windows.Rect((ActualWidth - 3) / 2, 0, 3, Math.Max(0, ActualHeight)));
    }
}
