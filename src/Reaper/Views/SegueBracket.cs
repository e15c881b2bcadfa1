using System;
using System.Windows;
using System.Windows.Media;

namespace VelteVo.Reaper.Views;

/// A segue's marker on a row's leading edge: a line from the row's top to its
/// middle when a segue comes in from the previous row, and from its middle to its
/// bottom when one leads into the next, so adjacent rows read as one connected
/// bracket. Where only one side exists, a short arm at the middle closes it.
public readonly record struct SegueLinks(SegueLink? From, SegueLink? Into);

/// <summary>
/// Draws the SegueLinks of one row as a 2-wide vertical stroke on its left edge.
/// </summary>
public sealed class SegueBracket : FrameworkElement
{
    public const double Thickness = 2;
    public const double Arm = 8;
    public const double Inset = 5;

    public static readonly DependencyProperty LinksProperty = DependencyProperty.Register(
        nameof(Links), typeof(SegueLinks), typeof(SegueBracket),
        new FrameworkPropertyMetadata(new SegueLinks(SegueLink.Smooth, SegueLink.Smooth), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsLightProperty = DependencyProperty.Register(
        nameof(IsLight), typeof(bool), typeof(SegueBracket),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GroundProperty = DependencyProperty.Register(
        nameof(Ground), typeof(Color), typeof(SegueBracket),
        new FrameworkPropertyMetadata(Colors.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static Color LineColor(bool light) => AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.4235);

    /// The line colour composited over the given ground.
    public static Color SolidColor(bool light, Color ground) => AppTheme.Over(LineColor(light), ground);

    /// Off-grid segues draw in the palette's red.
    public static Color OffGridColor(bool light) => AppTheme.WithOpacity(AppTheme.Red(light), 0.71995);

    /// The row behind the bracket. On the window ground a transparent stroke is
    /// correct; inside a panel, alpha would wear the panel's own tint.
    public Color Ground
    {
        get => (Color)GetValue(GroundProperty);
        set => SetValue(GroundProperty, value);
    }

    public SegueLinks Links
    {
        get => (SegueLinks)GetValue(LinksProperty);
        set => SetValue(LinksProperty, value);
    }

    public bool IsLight
    {
        get => (bool)GetValue(IsLightProperty);
        set => SetValue(IsLightProperty, value);
    }

    public SegueBracket()
    {
        // Clicks pass through to the row beneath.
        IsHitTestVisible = false;
        // A narrow strip on the row's leading edge.
        Width = 10;
        HorizontalAlignment = HorizontalAlignment.Left;
    }

    protected override void OnRender(DrawingContext context)
    {
        var ground = Ground;

        Color Solid(Color l)
        {
            // A transparent ground keeps the alpha colour as it is. Any other ground is composited
            // into a solid colour.
            return ground.A != 0 ? AppTheme.Over(l, ground) : l;
        }

        Color Of(SegueLink link)
        {
            return Solid(link == SegueLink.Smooth ? LineColor(IsLight) : OffGridColor(IsLight));
        }

        void Line(SegueLink link, Point from, Point to, PenLineCap startCap, PenLineCap endCap)
        {
            var pen = new Pen(new SolidColorBrush(Of(link)), Thickness) { StartLineCap = startCap, EndLineCap = endCap };
            pen.Freeze();
            context.DrawLine(pen, from, to);
        }

        // The meeting point is rounded to a whole unit. Math.Round rounds half to even, so a
        // height of 25 gives 12 and a height of 27 gives 14.
        var transition = Math.Round(ActualHeight / 2);
        var bottom = ActualHeight;
        // With x = 1, the 2-wide stroke covers 0 to 2, flush with the left edge.
        const double x = Thickness / 2;

        var links = Links;
        if (links.From is { } fromLink)
        {
            // The square cap pushes the top one unit past the row edge so it joins the previous
            // row's line. The flat end meets the lower half without overlapping it.
            Line(fromLink,
                new Point(x, 0), new Point(x, transition),
                PenLineCap.Square, PenLineCap.Flat);
        }

        if (links.Into is { } intoLink)
        {
            Line(intoLink,
                new Point(x, transition), new Point(x, bottom),
                PenLineCap.Flat, PenLineCap.Square);
        }

        // True only when exactly one of From and Into is set.
        if (links.From is not null != (links.Into is not null))
        {
            // Only one side has a segue: an arm at the middle marks where it ends.
            if ((links.From ?? links.Into) is { } link)
            {
                Line(link,
                    new Point(x - 1, transition),
                    new Point(x + Arm, transition),
                    PenLineCap.Flat, PenLineCap.Flat);
            }
        }
    }
}
