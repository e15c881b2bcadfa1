/*
 * Builds a frozen left-to-right gradient from one tint, opaque as the tint at the left and fading
 * to a fraction of its alpha at the right; the strong variant fades less.
 */
namespace VelteVo;

public static class SelectionWash {
  public static double TrailingStrength(bool strong) => strong ? 0.75 : 0.5;

  public static Brush Make(Color tint, bool strong) {
    // Only the alpha is scaled: a tint alpha of 200 at fraction 0.65 gives 130, with the colour
    // channels unchanged.
    GradientStop Stop(double fraction, double at) =>
      new(Color.FromArgb((byte)Math.Round(tint.A * fraction), tint.R, tint.G, tint.B), at);
    var brush = new LinearGradientBrush {
      StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
      GradientStops = strong
        ? new() { Stop(1, 0), Stop(0.85, 0.62), Stop(TrailingStrength(true), 1) }
        : new() { Stop(1, 0), Stop(0.65, 0.62), Stop(TrailingStrength(false), 1) }
    };
    // A frozen brush cannot be changed afterwards and can be shared across threads.
    brush.Freeze();
    return brush;
  }
}
