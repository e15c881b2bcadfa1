/*
 * Turns a press-and-release into a click: a left press arms the element through a private attached
 * flag, leaving the element disarms it, and a release calls the handler only while armed, then
 * disarms it.
 */
namespace VelteVo;

public static class PressRelease
{
    private static readonly DependencyProperty ArmedProperty =
        DependencyProperty.RegisterAttached(
            "Armed", typeof(bool), typeof(PressRelease), new PropertyMetadata(false));

    public static void OnClick(UIElement target, MouseButtonEventHandler click)
    {
        // Passing true registers this handler even for presses a child has already marked handled,
        // so those presses still arm the element.
        target.AddHandler(UIElement.MouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, _) => target.SetValue(ArmedProperty, true)), true);
        target.MouseLeave += (_, _) => target.SetValue(ArmedProperty, false);
        target.MouseLeftButtonUp += (sender, e) =>
        {
            if ((bool)target.GetValue(ArmedProperty) == false) return;
            target.SetValue(ArmedProperty, false);
            click(sender, e);
        };
    }
}
