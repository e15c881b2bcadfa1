using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using VelteVo.Reaper.Core;

namespace VelteVo.Reaper.Views;

/// <summary>
/// Shared measurements and colours for the song list and its headings, so measuring code and
/// drawing code read the same numbers.
/// </summary>
public static class RowMetrics
{
    /// <summary>
    /// Opacity of the row ink over its ground. SheetChrome.Ink composites it into a solid colour.
    /// </summary>
    public const double MacInk = 0.847;

    public const double DividerThickness = 2;
    public const double PanelInset = 10;
    public const double PanelGap = 8;
    public const double PanelRadius = 10;
    public const double ShowLightReach = 48;
    public const double ShowLightTopReach = 88;
    public const double ShowLightMaxShare = 0.18;
    public const double NumberColumnWidth = 24;
    public const double NumberColumnTrailing = 8;
    public const double StripOrigin = 32;
    public const double ClusterGap = 12;
    public const double LampSize = 17;
    public const double LampGap = 4;
    public const double MarkerCellWidth = 12;
    public const double LampsCellWidth = 50;
    public const double ControlsWidth = 17;
    public const double SwitchWidth = 17;
    public const double TrailingWidth = 79;
    public const double LockedTrailingWidth = 50;
    public const double ShowZoneBonus = 29;
    public const double ShowGutter = 0;
    public const double RowPadding = 16;
    public const double RowTrailingPadding = 26;
    public const double RowVerticalPadding = 5;
    public const double TitleZonePadding = 8;
    public const double LengthInset = 6;
    public const double ZoneInset = 6;

    public const double HeadingSize = 9.5;
    public const double HeadingSpacing = 1.1;

    public const double HeaderHeight = 24;

    public static Color DividerColor(bool light)
    {
        return light ? Colors.Black : AppTheme.WithOpacity(Colors.White, 0.21175);
    }

    public static Color RowSeparatorColor(bool light)
    {
        return AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.10164);
    }

    /// Width of the list's vertical scrollbar, the strip the gutter keeps clear.
    public static double ListGutter => SystemParameters.VerticalScrollBarWidth;

    /// <summary>
    /// Title uses the settable TitleMinimum, Length uses its fixed width at scale 1 (which is 64),
    /// and any other column uses ShowLightReach.
    /// </summary>
    public static double MinZoneWidth(SongColumn column) => column switch
    {
        SongColumn.Title => TitleMinimum,
        SongColumn.Length => LengthZoneWidth(1),
        _ => ShowLightReach,
    };

    /// <summary>
    /// Scales below 0.1 count as 0.1, and the width never drops under 64. At scale 1 the formula
    /// gives 12.5 × 2.9 + 14 = 50.25, so the result is 64. At scale 2 it gives 86.5. The floor
    /// stops applying at about scale 1.38.
    /// </summary>
    public static double LengthZoneWidth(double scale) =>
        Math.Max(64, 12.5 * Math.Max(scale, 0.1) * 2.9 + 14);

    public static bool IsFixedZone(SongColumn column) => column == SongColumn.Length;

    public static double? FixedZoneWidth(SongColumn column, double scale) =>
        IsFixedZone(column) ? LengthZoneWidth(scale) : null;

    /// <summary>
    /// A divider at index i sits between columns i-1 and i. It is locked when either neighbour has
    /// a fixed width.
    /// </summary>
    public static bool DividerLocked(System.Collections.Generic.IReadOnlyList<SongColumn> columns, int index)
    {
        // Index 0 and any index at or beyond the count have no column on both sides, so they are
        // always locked.
        if (index is <= 0 || index >= columns.Count)
        {
            return true;
        }
        return IsFixedZone(columns[index - 1]) || IsFixedZone(columns[index]);
    }

    /// Headings are set semibold; letter-spacing and a muted colour do the rest.
    public static FontWeight HeadingWeight => FontWeights.SemiBold;

    /// The dark theme's heading ink is deliberately LOWER-contrast than the rows'
    /// ink, so that it reads as a header rather than as a row of data.
    public static Color HeadingInk(bool light, Color ground)
    {
        return light ? Colors.Black : Solid(AppTheme.WithOpacity(Colors.White, 0.27104), ground);
    }

    /// A muted ink for secondary text, composited onto the ground.
    public static Color SecondaryInk(bool light, Color ground) =>
        Solid(light ? AppTheme.WithOpacity(Colors.Black, 0.5) : AppTheme.WithOpacity(Colors.White, 0.55), ground);

    /// Composited onto the ground, for controls that need a solid brush rather than
    /// an alpha-carrying one: clicks on a transparent Background are not delivered,
    /// so a see-through control would be a control you can see but not press.
    public static Color Solid(Color ink, Color ground)
    {
        return AppTheme.Solid(ink, ground);
    }

    /// <summary>
    /// Keeps alpha and replaces the colour with its luminance, using the Rec. 709 weights. The
    /// weights sum to 1, so the grey stays within 0–255, and the clamp only absorbs rounding.
    /// </summary>
    public static Color Drained(Color c)
    {
        var luminance = 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B;
        var grey = (byte)Math.Clamp(Math.Round(luminance), 0, 255);
        return Color.FromArgb(c.A, grey, grey, grey);
    }

    /// The height of a label that carries no descenders, measured from its own cap
    /// height and baseline rather than from a guessed line spacing.
    public static double TagHeight(double titleSize)
    {
        var typeface = new Typeface(UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        // If the family yields no glyph typeface, the height falls back to 0.95 of the size.
        return typeface.TryGetGlyphTypeface(out var glyphTypeface)
            ? (glyphTypeface.CapsHeight + Math.Abs(glyphTypeface.Baseline - glyphTypeface.Height)) * titleSize
            : titleSize * 0.95;
    }

    /// Fixed-width digits for any numeric text, wherever it is measured.
    public static void TabularDigits(System.Windows.Controls.TextBlock text)
    {
        System.Windows.Documents.Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
    }

    /// The designed line advance of a text run, rounded up so a cap and its shoulder
    /// land on whole pixels rather than straddling one. Each list's measure and its
    /// renderer read this one function, so a row's layout height and its drawn line
    /// agree by construction instead of by inheriting the same unset default.
    public static double LineHeight(double size)
    {
        // This is the one source of row line height. For example, a spacing of 1.2 at size 13
        // gives 15.6, which becomes 16.
        return Math.Ceiling(UiFont.LineSpacing * size);
    }

    /// Caps a rendered text at a fixed number of lines: its height becomes that many
    /// designed lines, and anything past them is cut rather than grown.
    public static void LimitLines(System.Windows.Controls.TextBlock text, int lines, double lineHeight)
    {
        text.LineHeight = lineHeight;
        // Two lines at 16 allow 32. Text beyond that is cut, and the ellipsis marks the cut.
        text.MaxHeight = lines * lineHeight;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
    }

    /// Centres a text's cap height inside its line rather than its full line box,
    /// at the text's own font size.
    public static void CentreCaps(System.Windows.Controls.TextBlock text)
    {
        CentreCaps(text, text.FontSize);
    }

    /// Centres a text's cap height inside its line at the given size: the run is
    /// shifted by the gap between its cap centre and its line centre.
    public static void CentreCaps(System.Windows.Controls.TextBlock text, double size)
    {
        // A zero or negative size leaves the text unshifted.
        if (size <= 0)
        {
            return;
        }

        var typeface = new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch);
        if (!typeface.TryGetGlyphTypeface(out var glyphTypeface))
        {
            return;
        }

        // Baseline minus half the cap height is the cap centre, and half the line spacing is the
        // line centre. A positive gap means the caps sit low, so the run is moved up.
        var offset = (text.FontFamily.Baseline - glyphTypeface.CapsHeight / 2 - text.FontFamily.LineSpacing / 2) * size;
        // Vertical margins are dropped so the translate is the only vertical offset.
        text.Margin = new Thickness(text.Margin.Left, 0, text.Margin.Right, 0);
        // A render transform moves the drawing without changing the measured size, so the row
        // height is untouched.
        text.RenderTransform = new TranslateTransform(0, -offset);
    }

    /// The rendered size of a text in the interface font.
    public static Size MeasureText(string text, double size, FontWeight weight)
    {
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(UiFont, FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, 1);
        return new Size(formatted.Width, formatted.Height);
    }

    /// A word set letter by letter with a fixed gap between the letters.
    public static System.Windows.Controls.StackPanel Spaced(string word, double size, double spacing, FontWeight weight, Color? ink = null)
    {
        var row = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetSpaced(row, word, size, spacing, weight, ink);
        return row;
    }

    /// Replaces a panel's children with the letters of a word, spaced apart.
    public static void SetSpaced(System.Windows.Controls.Panel row, string word, double size, double spacing, FontWeight weight, Color? ink = null)
    {
        row.Children.Clear();
        for (var i = 0; i < word.Length; i++)
        {
            var letter = new System.Windows.Controls.TextBlock
            {
                Text = word[i].ToString(),
                FontSize = size,
                FontWeight = weight,
                FontFamily = UiFont,
                Margin = new Thickness(0, 0, i == word.Length - 1 ? 0 : spacing, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // With no ink, the letter inherits its foreground from the panel.
            if (ink is { } colour)
            {
                letter.Foreground = new SolidColorBrush(colour);
            }
            // This must run after the font properties above are set, because CentreCaps reads them
            // from the letter.
            CentreCaps(letter);
            row.Children.Add(letter);
        }
    }

    /// Recolours every letter of a spaced word.
    public static void Repaint(System.Windows.Controls.Panel word, Color ink)
    {
        // One brush is shared by every letter.
        var brush = new SolidColorBrush(ink);
        // Only TextBlock children are recoloured. Other children are skipped.
        foreach (var letter in System.Linq.Enumerable.OfType<System.Windows.Controls.TextBlock>(word.Children))
        {
            letter.Foreground = brush;
        }
    }

    /// <summary>
    /// Settable at run time. MinZoneWidth reads the current value for the title column.
    /// </summary>
    public static double TitleMinimum { get; set; } = 72;

    public static string TitleMinimumKey { get; set; } = "";

    /// The bundled Inter face, with Segoe UI as the fallback.
    public static readonly FontFamily UiFont = new(new Uri("pack://application:,,,/"), "./Resources/Fonts/#Inter, Segoe UI");

    /// <summary>
    /// The same family as UiFont. Digits become fixed-width through TabularDigits.
    /// </summary>
    public static readonly FontFamily DigitFont = UiFont;
}
