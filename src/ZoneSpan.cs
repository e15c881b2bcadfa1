/*
 * Lets its single child lay out wider than the space the decorator gets. The child is measured and
 * arranged with extra width from a callback, while the decorator reports only the width it was
 * given, so the child extends past its right edge. A negative extra counts as zero, and with an
 * unbounded width the child's own width is reported.
 */
namespace VelteVo;

public sealed class ZoneSpan : Decorator
{
    private readonly Func<double> _extra;

    public ZoneSpan(UIElement child, Func<double> extra)
    {
        _extra = extra;
        Child = child;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child == null) return default;
        var widened = double.IsInfinity(constraint.Width)
            ? constraint.Width
            : constraint.Width + Math.Max(0, _extra());
        Child.Measure(new Size(widened, constraint.Height));
        return new Size(
            double.IsInfinity(constraint.Width) ? Child.DesiredSize.Width : constraint.Width,
            Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // The callback is read again here, so arrange uses its current value rather than the one
        // read while measuring.
        Child?.Arrange(new Rect(0, 0,
            arrangeSize.Width + Math.Max(0, _extra()), arrangeSize.Height));
        return arrangeSize;
    }
}
