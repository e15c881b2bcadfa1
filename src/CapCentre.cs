namespace VelteVo;

/// <summary>Centres capitals vertically in a TextBlock's line box, for letters set on lamps and keys.</summary>
public static class CapCentre
{
    /// <summary>
    /// Moves the text so the middle of its capitals sits on the middle of its line box, at the
    /// text's own size.
    /// </summary>
    public static void CentreCaps(this TextBlock text)
    {
        double size = text.FontSize;
        if (size <= 0) return;
        if (!new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch)
                .TryGetGlyphTypeface(out var face)) return;
        // The distance, in ems scaled by size, between the caps' centre and the line box's centre.
        double displacement = (text.FontFamily.Baseline - face.CapsHeight / 2 - text.FontFamily.LineSpacing / 2) * size;
        // Only the transform sets the vertical offset; a render transform doesn't move the layout box.
        text.Margin = new Thickness(text.Margin.Left, 0, text.Margin.Right, 0);
        text.RenderTransform = new TranslateTransform(0, -displacement);
    }
}
