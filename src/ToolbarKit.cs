/*
 * Declares a Corners attached property of type CornerRadius, defaulting to 5 on every corner, with
 * the usual static get and set accessors so it can be read and set on any dependency object.
 */
namespace VelteVo;

public static class ToolbarKit
{
    public static readonly DependencyProperty CornersProperty =
        DependencyProperty.RegisterAttached("Corners", typeof(CornerRadius), typeof(ToolbarKit),
            new FrameworkPropertyMetadata(new CornerRadius(5)));

    public static CornerRadius GetCorners(DependencyObject target) =>
        (CornerRadius)target.GetValue(CornersProperty);

    public static void SetCorners(DependencyObject target, CornerRadius value) =>
        target.SetValue(CornersProperty, value);
}
