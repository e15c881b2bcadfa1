namespace VelteVo;

/// <summary>
/// Lets a chromeless window be moved by dragging its body: a left press on the window's own
/// ground (not on a control that handles the press) starts a window drag once the pointer moves.
/// </summary>
public static class BodyDrag
{
    public static void Attach(Window window)
    {
        // Where a press on the bare body went down, until the button comes up or the drag starts.
        Point? pressedAt = null;
        window.MouseLeftButtonDown += (_, e) =>
        {
            // Controls that take the press (buttons, text boxes) have handled it before it bubbles
            // here, so only the bare body drags.
            pressedAt = e.Handled ? null : e.GetPosition(window);
        };
        window.PreviewMouseLeftButtonUp += (_, _) => pressedAt = null;
        window.PreviewMouseMove += (_, e) =>
        {
            // A press and release without moving past the system's drag distance stays a click for
            // the control under it: DragMove's move loop would take its release.
            if (pressedAt is not { } start) return;
            if (e.LeftButton != MouseButtonState.Pressed) { pressedAt = null; return; }
            var moved = e.GetPosition(window) - start;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pressedAt = null;
            // DragMove throws unless the button is still down.
            try { window.DragMove(); }
            catch (InvalidOperationException) { }
        };
    }
}
