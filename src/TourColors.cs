using System.Windows.Media;

namespace VelteVo;

/// <summary>
/// Colors of the tour's balloon palette (ground, ink, emphasis and accent),
/// plus whether the palette is a light one.
/// </summary>
public sealed record TourColors(Color Ground, Color Ink, Color Emphasis, Color Accent, bool Light);
