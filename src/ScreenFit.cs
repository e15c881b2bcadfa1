/*
 * Keeps a window within the work area of its screen. Before it shows, its maximum height is capped
 * to the work area of its owner (or of itself) minus a 12-unit inset at top and bottom. After
 * loading, and on each later resize, its position is clamped into the area.
 */
namespace VelteVo;

public static class ScreenFit {
  const double Inset = 12;

  public static void Attach(Window window) {
    window.SourceInitialized += (_, _) => {
      var area = WindowLayout.WorkArea(window.Owner ?? window);
      // Example: a work area 900 high gives MaxHeight 876; the floor of 200 takes over once the
      // area is under 224 high.
      if (area.Height > 0) window.MaxHeight = Math.Max(200, area.Height - Inset * 2);
    };
    window.Loaded += (_, _) => Keep(window);
    window.SizeChanged += (_, _) => { if (window.IsLoaded) Keep(window); };
  }

  public static void Keep(Window window) {
    var area = WindowLayout.WorkArea(window);
    if (area.Width <= 0 || area.Height <= 0) return;
    if (double.IsNaN(window.Left) || double.IsNaN(window.Top)) return;
    // The right-edge limit is applied first and the left-edge limit last, so a window wider than
    // the area ends up at the area's left edge.
    var left = Math.Max(area.Left,
      Math.Min(window.Left, area.Right - window.ActualWidth));
    var top = Math.Max(area.Top,
      Math.Min(window.Top, area.Bottom - window.ActualHeight));
    if (left != window.Left) window.Left = left;
    if (top != window.Top) window.Top = top;
  }
}
