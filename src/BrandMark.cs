namespace VelteVo;

/// <summary>
/// The logo's outline: a V of two strokes meeting at the foot. The title chrome fills it in the
/// mode's colour and stretches it to its own size.
/// </summary>
public static class BrandMark
{
    /// <summary>Frozen, so every view can share the one geometry.</summary>
    public static Geometry Outline { get; } = Freeze(Geometry.Parse("M0,0 H5 L10,13 L15,0 H20 L12.5,20 H7.5 Z"));

    private static Geometry Freeze(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }
}
