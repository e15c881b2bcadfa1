using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelteVo.Reaper.Views;

/// The top bar's title line. The song name comes first, followed by the project title when
/// there is one.
internal sealed class TitleLine : Panel
{
    /// <summary>
    /// The first child is the name and the second is the title. Any further children are neither
    /// measured nor arranged.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        if (InternalChildren.Count == 0) return new Size(0, 0);

        var name = InternalChildren[0];
        var title = InternalChildren.Count > 1 ? InternalChildren[1] : null;
        double titleWidth = 0;
        // The title is measured first at unbounded width, so the name gets whatever the title
        // leaves.
        if (title != null) { title.Measure(new Size(double.PositiveInfinity, available.Height)); titleWidth = title.DesiredSize.Width; }
        // An infinite width passes through unchanged. Otherwise the remainder never goes below 0.
        // For example, 300 offered with a 120 wide title leaves 180 for the name.
        double nameBudget = double.IsInfinity(available.Width)
            ? available.Width : Math.Max(0, available.Width - titleWidth);
        // With a title beside it, the name gets at least the width of its longest word, so no
        // word is broken across lines.
        if (!double.IsInfinity(available.Width) && title != null && name is TextBlock nameText)
            nameBudget = Math.Max(nameBudget, LongestWordWidth(nameText));
        name.Measure(new Size(nameBudget, available.Height));

        double height = Math.Max(name.DesiredSize.Height, title?.DesiredSize.Height ?? 0);
        // This can be wider than the space offered when the longest-word floor raised the name's
        // budget.
        return new Size(name.DesiredSize.Width + titleWidth, height);
    }

    /// The pixel width of the name's longest word, drawn in the name's own font.
    private static double LongestWordWidth(TextBlock name)
    {
        if (string.IsNullOrWhiteSpace(name.Text)) return 0;
        var typeface = new Typeface(name.FontFamily, name.FontStyle, name.FontWeight, name.FontStretch);
        double pixelsPerDip = VisualTreeHelper.GetDpi(name).PixelsPerDip;
        double longest = 0;
        foreach (var word in name.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var text = new FormattedText(word, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, name.FontSize, Brushes.Black, pixelsPerDip);
            longest = Math.Max(longest, text.WidthIncludingTrailingWhitespace);
        }
        // The width is rounded up, plus 2 px of slack. For example, 57.3 becomes 60.
        return Math.Ceiling(longest) + 2;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count == 0) return finalSize;
        var name = InternalChildren[0];
        var title = InternalChildren.Count > 1 ? InternalChildren[1] : null;

        // The name is clipped to the final width, and the title starts right where the name ends.
        double nameWidth = Math.Min(name.DesiredSize.Width, finalSize.Width);
        name.Arrange(new Rect(0, 0, nameWidth, finalSize.Height));

        if (title != null)
        {
            double titleWidth = title.DesiredSize.Width;
            double titleHeight = title.DesiredSize.Height;
            title.Arrange(new Rect(nameWidth, (finalSize.Height - titleHeight) / 2, titleWidth, titleHeight));
        }
        return finalSize;
    }
}
