namespace VelteVo.Jalmetec.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using VelteVo.Jalmetec.Core;

/// <summary>The row layouts shared by the Songs rows and the Plan: cell padding, trailing widths, the panel card,
/// dividers, lamps, the show light and the text helpers. Every number that must read the same in both lives
/// here, where they cannot drift apart.</summary>
public static class RowMetrics
{
    /// <summary>Text on a row runs at 85% ink.</summary>
    public const double MacInk = 0.847;
    /// <summary>A divider's stroke.</summary>
    public const double DividerThickness = 2;
    /// <summary>Where a panel card meets its content column.</summary>
    public const double PanelInset = 10;
    /// <summary>The vertical gap between consecutive panel cards.</summary>
    public const double PanelGap = 8;
    public static Color DividerColor(bool light) =>
        light ? Colors.Black : AppTheme.WithOpacity(Colors.White, 0.21175);
    /// <summary>A line between two zones or between one row and the next.</summary>
    public static Color RowSeparatorColor(bool light)
    {
        return AppTheme.WithOpacity(light ? Colors.Black : Colors.White, 0.10164);
    }
    /// <summary>The lane a vertical scrollbar takes out of a row's trailing inset.</summary>
    public static double ListGutter => System.Windows.SystemParameters.VerticalScrollBarWidth;
    /// <summary>A content zone's minimum width: Title's text floor, Length's fixed width, else the show light's reach.</summary>
    public static double MinZoneWidth(SongColumn column) => column switch
    {
        SongColumn.Title => TitleMinimum,
        SongColumn.Length => LengthZoneWidth(1),
        _ => ShowLightReach,
    };
    /// <summary>The Length zone's width at a given scale.</summary>
    public static double LengthZoneWidth(double scale) => Math.Max(64, 12.5 * Math.Max(scale, 0.1) * 2.9 + 14);
    /// <summary>Whether a zone keeps a fixed width: only Length does.</summary>
    public static bool IsFixedZone(SongColumn column) => column == SongColumn.Length;
    /// <summary>The fixed width a zone keeps; null for one that flexes.</summary>
    public static double? FixedZoneWidth(SongColumn column, double scale)
    => IsFixedZone(column) ? LengthZoneWidth(scale) : null;
    /// <summary>Whether a divider is held still: one outside the columns, or one beside a fixed zone.</summary>
    public static bool DividerLocked(IReadOnlyList<SongColumn> columns, int index) =>
        index <= 0 || index >= columns.Count
        || IsFixedZone(columns[index - 1]) || IsFixedZone(columns[index]);
    /// <summary>The panel's corner radius.</summary>
    public const double PanelRadius = 10;
    /// <summary>The show light's reach below a row.</summary>
    public const double ShowLightReach = 48;
    /// <summary>The show light's reach above a row.</summary>
    public const double ShowLightTopReach = 88;
    /// <summary>The largest share of the window the show light may cover.</summary>
    public const double ShowLightMaxShare = 0.18;
    /// <summary>The number column's width.</summary>
    public const double NumberColumnWidth = 24;
    /// <summary>Between the number column and the status.</summary>
    public const double NumberColumnTrailing = 8;
    /// <summary>Where the lamp cluster starts on every row.</summary>
    public const double StripOrigin = 32;
    /// <summary>Between one lamp and the next, and between the lamps and a row's controls.</summary>
    public const double ClusterGap = 12;
    /// <summary>One lamp's width.</summary>
    public const double LampSize = 17;
    /// <summary>Between lamps in one zone.</summary>
    public const double LampGap = 4;
    /// <summary>The marker cell's width.</summary>
    public const double MarkerCellWidth = 12;
    /// <summary>The lamps cell's width.</summary>
    public const double LampsCellWidth = 50;
    /// <summary>The controls cell's width.</summary>
    public const double ControlsWidth = 17;
    /// <summary>The switch cell's width.</summary>
    public const double SwitchWidth = 17;
    /// <summary>The status column's width.</summary>
    public const double TrailingWidth = 79;
    /// <summary>The status column's width on a locked row.</summary>
    public const double LockedTrailingWidth = TrailingWidth - 29;
    /// <summary>The extra width the show zone gets.</summary>
    public const double ShowZoneBonus = 29;
    public const double ShowGutter = 0;
    public const double RowPadding = 16;
    public const double RowTrailingPadding = 26;
    /// <summary>The vertical padding inside a row.</summary>
    public const double RowVerticalPadding = 5;
    /// <summary>The Title zone's internal padding.</summary>
    public const double TitleZonePadding = 8;
    /// <summary>Six, the inset inside the Length zone.</summary>
    public const double LengthInset = 6;
    /// <summary>Six each side: leaves a song-length clock room for every glyph.</summary>
    public const double ZoneInset = 6;
    /// <summary>The header label's size.</summary>
    public const double HeadingSize = 9.5;
    /// <summary>The header label's letter spacing.</summary>
    public const double HeadingSpacing = 1.1;
    /// <summary>The header row's height.</summary>
    public const double HeaderHeight = 24;
    /// <summary>The smallest width the Title zone may shrink to.</summary>
    public static double TitleMinimum { get; set; } = 72;
    public static string TitleMinimumKey { get; set; } = "";
    /// <summary>The font family: the embedded Inter, falling back to Segoe UI.</summary>
    public static readonly FontFamily UiFont =
        new(new Uri("pack://application:,,,/"), "./Resources/Fonts/#Inter, Segoe UI");
    public static readonly FontFamily DigitFont = UiFont;
    /// <summary>The header label's weight.</summary>
    public static FontWeight HeadingWeight => FontWeights.SemiBold;
    /// <summary>The header label's ink: black on light, a faint white laid over the ground on dark.</summary>
    public static Color HeadingInk(bool light, Color ground) =>
        light ? Colors.Black : Solid(AppTheme.WithOpacity(Colors.White, 0.27104), ground);
    /// <summary>Secondary text's ink, laid over the ground.</summary>
    public static Color SecondaryInk(bool light, Color ground) =>
        Solid(light ? AppTheme.WithOpacity(Colors.Black, 0.5) : AppTheme.WithOpacity(Colors.White, 0.55), ground);
    /// <summary>An ink composited over its ground into one opaque colour.</summary>
    public static Color Solid(Color ink, Color ground) => AppTheme.Solid(ink, ground);
    /// <summary>A colour turned to its grey by luminance, keeping its alpha.</summary>
    public static Color Drained(Color c)
    {
        // The weights sum to 1, so white stays 255 and black stays 0. Pure red (255, 0, 0) gives
        // round(54.2) = 54.
        byte grey = (byte)Math.Clamp(Math.Round(0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B), 0, 255);
        return Color.FromArgb(c.A, grey, grey, grey);
    }
    /// <summary>A tag's height at a title size: the semibold face's caps plus its descent.</summary>
    public static double TagHeight(double titleSize)
    {
        var typeface = new Typeface(UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        if (!typeface.TryGetGlyphTypeface(out var face))
        {
            // Used when the font yields no glyph typeface, so a tag still gets a height close to
            // the title size.
            return titleSize * 0.95;
        }
        // GlyphTypeface metrics are fractions of the em. Height minus Baseline is the descent, so
        // the sum is scaled by titleSize into device-independent units.
        return (face.CapsHeight + Math.Abs(face.Baseline - face.Height)) * titleSize;
    }
    /// <summary>One line's height, rounded up to the pixel.</summary>
    public static double LineHeight(double size) => Math.Ceiling(UiFont.LineSpacing * size);
    /// <summary>Sets a TextBlock's numerals to tabular.</summary>
    public static void TabularDigits(TextBlock text) =>
        Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
    /// <summary>Clamps a TextBlock to a number of lines, with an ellipsis where it overflows.</summary>
    public static void LimitLines(TextBlock text, int lines, double lineHeight)
    {
        text.LineHeight = lineHeight;
        // The cap is a whole number of lines: 2 lines at 16 gives a MaxHeight of 32.
        text.MaxHeight = lines * lineHeight;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
    }
    /// <summary>Centres a TextBlock's caps on its box.</summary>
    public static void CentreCaps(TextBlock text) => CentreCaps(text, text.FontSize);
    public static void CentreCaps(TextBlock text, double size)
    {
        // A zero or negative size leaves the text exactly as it was.
        if (size <= 0)
        {
            return;
        }
        if (new Typeface(
            text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch).TryGetGlyphTypeface(out var face))
        {
            // This is the distance between the centre of the caps and the centre of the line box,
            // in ems, scaled by size. The text is moved up by that amount.
            double displacement = (text.FontFamily.Baseline
                - face.CapsHeight / 2 - text.FontFamily.LineSpacing / 2) * size;
            // Vertical margins are cleared so that only the transform sets the vertical offset. A
            // render transform doesn't move the layout box.
            text.Margin = new Thickness(text.Margin.Left, 0, text.Margin.Right, 0);
            text.RenderTransform = new TranslateTransform(0, -displacement);
        }
    }
    /// <summary>Advance and height of a text in the UiFont.</summary>
    public static Size MeasureText(string text, double size, FontWeight weight)
    {
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(UiFont, FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, 1);
        // FormattedText.Width leaves out trailing spaces, so a word ending in a space measures as
        // if it had none.
        return new Size(formatted.Width, formatted.Height);
    }
    /// <summary>A text's advance in a given typeface and size, at the screen's pixels per dip.</summary>
    public static double MeasureText(string text, Typeface typeface, double fontSize, double pixelsPerDip) =>
        new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, fontSize, Brushes.Black, pixelsPerDip).Width;
    /// <summary>A word set out letter by letter, one TextBlock per letter.</summary>
    public static StackPanel Spaced(string word, double size, double spacing, FontWeight weight, Color? ink = null)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetSpaced(row, word, size, spacing, weight, ink);
        return row;
    }
    /// <summary>Fills a panel with a word's letters, so references to the panel hold.</summary>
    public static void SetSpaced(Panel row, string word, double size, double spacing,
        FontWeight weight, Color? ink = null)
    {
        // Clearing first makes a repeat call replace the letters instead of appending them. An
        // empty word leaves the panel empty.
        row.Children.Clear();
        for (int i = 0; i < word.Length; i++)
        {
            var letter = new TextBlock
            {
                Text = word[i].ToString(), FontSize = size, FontWeight = weight,
                FontFamily = UiFont, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, i == word.Length - 1 ? 0 : spacing, 0)
            };
            // Without an ink the letters inherit their Foreground from their parents.
            if (ink is { } paint)
            {
                letter.Foreground = new SolidColorBrush(paint);
            }
            CentreCaps(letter);
            row.Children.Add(letter);
        }
    }
    /// <summary>Repaints every letter of a spaced word together.</summary>
    public static void Repaint(Panel word, Color ink)
    {
        // One brush is shared by every letter.
        var brush = new SolidColorBrush(ink);
        // Children that aren't TextBlocks are left untouched.
        foreach (var letter in word.Children.OfType<TextBlock>())
        {
            letter.Foreground = brush;
        }
    }
}

/// <summary>The links a row has to its neighbours.</summary>
/// <param name="From">The link from the row above, if any.</param>
/// <param name="Into">The link into the row below, if any.</param>
public readonly record struct SegueLinks(SegueLink? From, SegueLink? Into);

/// <summary>A vertical bracket drawn beside a row: a line from the row above, a line into the row below,
/// and an arm where only one of them is present.</summary>
public sealed class SegueBracket : FrameworkElement
{
    public const double Thickness = 2;
    public const double Arm = 8;
    public const double Inset = 5;

    /// <summary>A smooth link's ink.</summary>
    public static System.Windows.Media.Color LineColor(bool light) => AppTheme.WithOpacity(
        light ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White,
        0.4235);

    /// <summary>The line's ink composited over a ground.</summary>
    public static System.Windows.Media.Color SolidColor(bool light, System.Windows.Media.Color ground)
        => AppTheme.Over(LineColor(light), ground);

    /// <summary>An off-grid link's ink.</summary>
    public static System.Windows.Media.Color OffGridColor(bool light) => AppTheme.WithOpacity(
        AppTheme.Red(light), 0.71995);

    /// <summary>
    /// By default both links are Smooth, so a fresh bracket draws a continuous line with no arm.
    /// </summary>
    public static readonly DependencyProperty LinksProperty =
        DependencyProperty.Register(nameof(Links), typeof(SegueLinks), typeof(SegueBracket),
            new FrameworkPropertyMetadata(new SegueLinks(SegueLink.Smooth, SegueLink.Smooth),
                FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty IsLightProperty =
        DependencyProperty.Register(nameof(IsLight), typeof(bool), typeof(SegueBracket),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// A Transparent default leaves the line inks uncomposited until a ground is set.
    /// </summary>
    public static readonly DependencyProperty GroundProperty =
        DependencyProperty.Register(nameof(Ground), typeof(System.Windows.Media.Color), typeof(SegueBracket),
            new FrameworkPropertyMetadata(System.Windows.Media.Colors.Transparent,
                FrameworkPropertyMetadataOptions.AffectsRender));
    public System.Windows.Media.Color Ground
    {
        get => (System.Windows.Media.Color)GetValue(GroundProperty);
        set => SetValue(GroundProperty, value);
    }
    public SegueLinks Links
    {
        get => (SegueLinks)GetValue(LinksProperty);
        set => SetValue(LinksProperty, value);
    }
    public bool IsLight
    {
        get => (bool)GetValue(IsLightProperty);
        set => SetValue(IsLightProperty, value);
    }

    public SegueBracket()
    {
        // The bracket is decoration only; clicks pass through to the row under it.
        IsHitTestVisible = false;
        // 2 + 8 = 10: room for the stroke plus the arm.
        Width = Thickness + Arm;
        HorizontalAlignment = HorizontalAlignment.Left;
    }

    protected override void OnRender(DrawingContext context)
    {
        var ground = Ground;
        // A fully transparent ground means nothing to composite over, so the translucent ink is
        // drawn as it is.
        Color Solid(Color l) => ground.A != 0 ? AppTheme.Over(l, ground) : l;
        Color Of(SegueLink link) => Solid(link == SegueLink.Smooth
            ? LineColor(IsLight) : OffGridColor(IsLight));
        void Line(SegueLink link, Point from, Point to,
                  PenLineCap startCap, PenLineCap endCap)
        {
            var pen = new Pen(new SolidColorBrush(Of(link)), Thickness)
            {
                StartLineCap = startCap, EndLineCap = endCap,
            };
            // Each pen is built per draw and never changed afterwards, so it is frozen.
            pen.Freeze();
            context.DrawLine(pen, from, to);
        }

        // The 2-wide stroke is centred on x = 1, so it covers 0 to 2 and sits flush with the
        // element's left edge.
        double x = Thickness / 2;
        double h = ActualHeight;
        // Rounding the midpoint makes both halves meet on a whole pixel, so the joint and the arm
        // don't blur across two rows of pixels.
        double mid = Math.Round(h / 2);
        var links = Links;
        if (links.From is { } fromAbove)
        {
            // The square cap at the top carries the line half its thickness past the row's edge,
            // so it meets the bracket in the row above without a gap. The flat cap at mid stops
            // exactly where the lower half starts.
            Line(fromAbove, new Point(x, 0), new Point(x, mid),
                PenLineCap.Square, PenLineCap.Flat);
        }
        if (links.Into is { } into)
        {
            // Flat at mid and square at the bottom, mirroring the upper half.
            Line(into, new Point(x, mid), new Point(x, h),
                PenLineCap.Flat, PenLineCap.Square);
        }
        // The arm is drawn only when exactly one link exists: a row joined on both sides shows a
        // straight run, a row with no links shows nothing.
        if ((links.From is null) != (links.Into is null))
        {
            var single = links.From ?? links.Into!.Value;
            // The arm starts at x - 1 = 0, so it covers the full stroke width, and it runs to x +
            // Arm = 9, inside the 10-wide element.
            Line(single, new Point(x - 1, mid), new Point(x + Arm, mid),
                PenLineCap.Flat, PenLineCap.Flat);
        }
    }
}
/// <summary>
/// Shared dressing for pop-up sheets: borderless windows over their owner, with themed ground and
/// ink, kept inside the work area.
/// </summary>
public static class SheetChrome
{
    /// <summary>The margin a sheet keeps from the work area's edges.</summary>
    private const double ScreenInset = 20;

    /// <summary>Dresses a window as a borderless, unresizable sheet over its owner, kept on screen.</summary>
    /// <param name="width">The sheet's width.</param>
    /// <param name="height">The sheet's height; null sizes it to its content.</param>
    /// <param name="cornerRadius">A radius above zero makes the window transparent so its frame can round.</param>
    public static void Dress(System.Windows.Window window, AppSettings settings,
        double width, double? height = null, double cornerRadius = 0, bool centreOnScreen = false, bool showColour = false)
    {
        // Only a close that wasn't cancelled, from the active sheet, hands activation back to a
        // visible owner.
        window.Closing += (_, e) =>
        {
            bool ended = !e.Cancel;
            var owner = window.Owner;
            if (ended && owner is not null && owner.IsVisible && window.IsActive)
            {
                owner.Activate();
            }
        };
        window.WindowStyle = System.Windows.WindowStyle.None;
        if (cornerRadius > 0)
        {
            // AllowsTransparency needs WindowStyle None and can't change once the window is shown,
            // so Dress must run before Show.
            window.AllowsTransparency = true;
        }
        window.ResizeMode = System.Windows.ResizeMode.NoResize;
        window.Width = width;
        if (height is double dh)
        {
            window.Height = dh;
            // The work area is read once the window handle exists. MaxHeight keeps 20 clear above
            // and below, with a floor of 200: a 1040-high work area allows 1000.
            window.SourceInitialized += (_, _) =>
            {
                var work = WindowLayout.WorkArea(window.Owner ?? window);
                if (work.Height > 0)
                {
                    window.MaxHeight = Math.Max(200, work.Height - 2 * ScreenInset);
                }
            };
        }
        else
        {
            // The width stays fixed and the height follows the content, still capped by MaxHeight.
            window.SizeToContent = System.Windows.SizeToContent.Height;
            window.SourceInitialized += (_, _) =>
            {
                var work = WindowLayout.WorkArea(window.Owner ?? window);
                if (work.Height > 0)
                {
                    window.MaxHeight = Math.Max(200, work.Height - 2 * ScreenInset);
                }
            };
        }
        window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        // Actual sizes are known only after load. Centring comes first, then the clamp.
        window.Loaded += (_, _) =>
        {
            if (centreOnScreen)
            {
                CentreOnScreen(window);
            }
            KeepOnScreen(window);
        };
        // After load, a size change can push the bottom off screen, so the clamp runs again.
        window.SizeChanged += (_, _) =>
        {
            if (window.IsLoaded)
            {
                KeepOnScreen(window);
            }
        };
        window.ShowInTaskbar = false;
        // A rounded sheet leaves its window clear so the rounded Border from Frame paints the
        // ground.
        window.Background = cornerRadius > 0
            ? System.Windows.Media.Brushes.Transparent : new SolidColorBrush(Ground(settings, showColour));
        window.Foreground = new SolidColorBrush(Ink(settings, showColour));
        window.FontFamily = RowMetrics.UiFont;
        // Tabular figures are set here once and inherited by every text inside the sheet.
        Typography.SetNumeralAlignment(window, FontNumeralAlignment.Tabular);
        BodyDrag.Attach(window);
    }

    /// <summary>Centres a window on the work area of its owner's screen.</summary>
    private static void CentreOnScreen(System.Windows.Window window)
    {
        var work = WindowLayout.WorkArea(window.Owner ?? window);
        // An empty work area leaves WPF's own placement in place.
        if (work.Width <= 0 || work.Height <= 0)
        {
            return;
        }
        window.Left = work.Left + (work.Width - window.ActualWidth) / 2;
        window.Top = work.Top + (work.Height - window.ActualHeight) / 2;
    }

    /// <summary>Moves a window back inside its screen's work area.</summary>
    public static void KeepOnScreen(System.Windows.Window window)
    {
        var work = WindowLayout.WorkArea(window);
        if (work.Width <= 0 || work.Height <= 0)
        {
            return;
        }
        // Left or Top is NaN when the window hasn't been placed yet. Math.Min and Math.Max would
        // carry that NaN through.
        if (double.IsNaN(window.Left) || double.IsNaN(window.Top))
        {
            return;
        }
        // Max is applied after Min, so a window larger than the work area keeps its left and top
        // edges visible. With a work area of 0 to 1920, a width of 600 and Left 1500, Left becomes
        // 1320.
        double left = Math.Max(work.Left, Math.Min(window.Left, work.Right - window.ActualWidth));
        double top = Math.Max(work.Top, Math.Min(window.Top, work.Bottom - window.ActualHeight));
        // Only a changed value is written, so a window already in place isn't moved.
        if (left != window.Left)
        {
            window.Left = left;
        }
        if (top != window.Top)
        {
            window.Top = top;
        }
    }

    /// <summary>Wraps a sheet's content in its hairline frame, scrolling vertically when asked.</summary>
    public static FrameworkElement Frame(
        FrameworkElement content, AppSettings settings, bool scrolls = true, double cornerRadius = 0,
        bool showColour = false)
    {
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Hairline(settings)),
            CornerRadius = new CornerRadius(cornerRadius),
            Background = new SolidColorBrush(
                Ground(settings, showColour)),
            ClipToBounds = cornerRadius > 0,
        };
        // With horizontal scrolling disabled, the content is held to the sheet's width. Vertical
        // scrolling appears once the content passes the window's MaxHeight.
        frame.Child = scrolls
            ? new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content,
            }
            : content;
        return frame;
    }

    /// <summary>The sheet's ground: the chosen window colour, or a light or dark grey.</summary>
    public static System.Windows.Media.Color Ground(AppSettings settings, bool showColour = false)
        => showColour ? settings.Background.WindowColor()
            : (settings.Background.IsLight() ? AppTheme.White(0.925) : AppTheme.White(0.196));

    /// <summary>The sheet's ink: the chosen text colour, or 85% black or white laid over the ground.</summary>
    public static System.Windows.Media.Color Ink(
        AppSettings settings, bool showColour = false) => showColour ? settings.TextColor
        : RowMetrics.Solid(AppTheme.WithOpacity(
            settings.Background.IsLight() ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White,
            RowMetrics.MacInk), Ground(settings));

    /// <summary>The frame's hairline.</summary>
    public static System.Windows.Media.Color Hairline(AppSettings settings)
        => AppTheme.WithOpacity(settings.Background.IsLight()
            ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White,
            0.21175);

    /// <summary>A sheet's heading, selectable prose in the SheetProse style.</summary>
    public static System.Windows.Controls.TextBox Heading(string text) => new()
    {
        Style = (Style)System.Windows.Application.Current.Resources["SheetProse"],
        Text = text,
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 16),
    };
}
