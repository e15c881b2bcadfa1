namespace VelteVo;

/// <summary>
/// Lets a chromeless window be moved by dragging its body: a left press on the window's own
/// ground (not on a control that handles the press) starts a window drag.
/// </summary>
public static class BodyDrag
{
    public static void Attach(Window window)
    {
        window.MouseLeftButtonDown += (_, e) =>
        {
            // Controls that take the press (buttons, text boxes) have handled it before it bubbles
            // here, so only the bare body drags. DragMove throws unless the button is still down.
            if (e.Handled || e.ButtonState != MouseButtonState.Pressed) return;
            try { window.DragMove(); }
            catch (InvalidOperationException) { }
        };
    }
}
