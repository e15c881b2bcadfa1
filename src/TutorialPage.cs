/*
 * Builds a two-pane help page from plain text. Blocks separated by a blank line become chapters
 * whose first line is the heading; lines starting with "• " become bulleted rows and other lines
 * become wrapped paragraphs. Each chapter also gets a label in a left-hand list, and clicking a
 * label scrolls the right-hand page to its chapter. On scroll, Follow finds the chapter at the top
 * and Light highlights its label, while Room pads the page bottom so the last chapter can reach
 * the top.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Documents;

namespace VelteVo;

public sealed class TutorialPage : Grid
{
    /// <summary>
    /// LineHeight is 1.35 times Body (13 × 1.35 = 17.55); PageTop is the page's top margin, and
    /// JumpLead is the space left above a heading after a jump.
    /// </summary>
    const double ListWidth = 180, Body = 13, LineHeight = 17.55;
    const double ChapterGap = 36, PageTop = 18, JumpLead = 18;

    /// <summary>
    /// One entry per chapter, in page order. Follow and Light work by index into it, and Room reads
    /// the last entry.
    /// </summary>
    readonly List<(TextBlock Label, Border Box, FrameworkElement Chapter)> _chapters = new();
    readonly ScrollViewer _scroller = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Background = Brushes.Transparent
    };
    readonly Color _ink, _ground;
    /// <summary>
    /// -1 means no label has been lit yet, so the first Light(0) always paints.
    /// </summary>
    int _current = -1;

    public TutorialPage(string text, Color ink, Color accent, FontFamily font,
        Brush hairline, Color ground)
    {
        _ink = ink;
        _ground = ground;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ListWidth) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var list = new StackPanel { Margin = new Thickness(10) };
        var page = new StackPanel { Margin = new Thickness(24, PageTop, 24, 32) };
        var chapterCount = 0;
        foreach (var block in text.Split("\n\n"))
        {
            var lines = block.Split('\n').Where(l => l.Length > 0).ToList();
            // Blocks made only of empty lines produce no chapter.
            if (lines.Count == 0) continue;
            var heading = TitleCase(lines[0]);
            // The first chapter has no top gap; each later one is set ChapterGap below the
            // previous one.
            var chapter = new StackPanel { Margin = new Thickness(0, chapterCount == 0 ? 0 : ChapterGap, 0, 0) };
            chapter.Children.Add(new TextBlock
            {
                Text = heading, FontFamily = font, FontSize = 15,
                FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(ink),
                Margin = new Thickness(0, 0, 0, 8)
            });
            foreach (var line in lines.Skip(1))
            {
                if (line.StartsWith("• "))
                {
                    var row = new Grid { Margin = new Thickness(4, 0, 0, 8) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    var dot = new TextBlock
                    {
                        Text = "•", FontFamily = font, FontSize = Body,
                        LineHeight = LineHeight, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                        Foreground = new SolidColorBrush(accent), Margin = new Thickness(0, 0, 8, 0)
                    };
                    // The "• " prefix is dropped from the text, and the dot is drawn in its own
                    // column in the accent colour with the same line height, so it lines up with
                    // the first text line.
                    var bullet = Prose(line[2..], font);
                    Grid.SetColumn(bullet, 1);
                    row.Children.Add(dot);
                    row.Children.Add(bullet);
                    chapter.Children.Add(row);
                }
                else
                {
                    var prose = Prose(line, font);
                    prose.Margin = new Thickness(0, 0, 0, 8);
                    chapter.Children.Add(prose);
                }
            }
            page.Children.Add(chapter);

            var label = new TextBlock
            {
                Text = heading, FontFamily = font, FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(10, 5, 10, 5)
            };
            var box = new Border
            {
                CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 2),
                Cursor = Cursors.Hand, Background = Brushes.Transparent, Child = label
            };
            // Going through PressRelease means the jump fires only when both the press and the
            // release happen on the label.
            PressRelease.OnClick(box, (_, e) => { Jump(chapter); e.Handled = true; });
            list.Children.Add(box);
            _chapters.Add((label, box, chapter));
            chapterCount++;
        }
        _scroller.Content = page;
        // The scroll position drives the highlight, and the bottom margin is recomputed on resize
        // and on first load, because the viewport and chapter heights are known only after layout.
        _scroller.ScrollChanged += (_, _) => Follow();
        _scroller.SizeChanged += (_, _) => Room(page);
        page.Loaded += (_, _) => Room(page);
        var divider = new Border { Width = 1, Background = hairline };
        Grid.SetColumn(list, 0);
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(_scroller, 2);
        Children.Add(list);
        Children.Add(divider);
        Children.Add(_scroller);
        Light(0);
    }

    TextBlock Prose(string line, FontFamily font)
    {
        var flow = new TextBlock
        {
            FontFamily = font, FontSize = Body, LineHeight = LineHeight,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(AppTheme.Solid(AppTheme.WithOpacity(_ink, 0.85), _ground))
        };
        var position = 0;
        // Text between menu-path matches goes through AddLinked, and each match becomes a semibold
        // run. Example: "Open File ▸ Save As now" gives "Open " plain, "File ▸ Save As" bold, "
        // now" plain.
        foreach (Match path in MenuPath.Matches(line))
        {
            if (path.Index > position)
                AddLinked(flow.Inlines, line[position..path.Index],
                    AppTheme.Solid(AppTheme.WithOpacity(_ink, 0.85), _ground));
            flow.Inlines.Add(new Run(path.Value) { FontWeight = FontWeights.SemiBold });
            position = path.Index + path.Length;
        }
        if (position < line.Length)
            AddLinked(flow.Inlines, line[position..],
                AppTheme.Solid(AppTheme.WithOpacity(_ink, 0.85), _ground));
        return flow;
    }

    /// <summary>
    /// Matches one domain with optional path segments, optionally preceded by a mail local part and
    /// "@"; the lookbehind stops a match that would start in the middle of a word or address.
    /// </summary>
    static readonly Regex Address = new(
        @"(?<![\w.+@-])(?:[\w.+-]+@)?veltevo\.com(?:/[\w-]+)*",
        RegexOptions.Compiled);
    /// <summary>
    /// A menu path is a capitalised word followed by one or more " ▸ " steps. Each step is a
    /// capitalised word that may continue with more capitalised words, with small linking words
    /// such as "to" or "of" allowed between them, and each word may end in a comma or ampersand.
    /// </summary>
    static readonly Regex MenuPath = new(
        @"[A-Z][\w’]*(?: ▸ [A-Z][\w’]*[,&]?(?:(?: (?:to|of|the|a|an|for|in|on|and|&))* [A-Z][\w’]*[,&]?)*)+",
        RegexOptions.Compiled);

    /// <summary>
    /// Text around each address match becomes a plain run and each match becomes a hyperlink in the
    /// given colour.
    /// </summary>
    static void AddLinked(InlineCollection inlines, string text, Color ink)
    {
        var from = 0;
        foreach (Match match in Address.Matches(text))
        {
            if (match.Index > from) inlines.Add(new Run(text[from..match.Index]));
            inlines.Add(Link(match.Value, ink));
            from = match.Index + match.Length;
        }
        if (from < text.Length) inlines.Add(new Run(text[from..]));
    }

    public static Hyperlink Link(string address, Color ink)
    {
        var hyperlink = new Hyperlink(new Run(address)) {
            Foreground = new SolidColorBrush(ink)
        };
        // Addresses containing "@" are opened as mail and all others as https pages through the
        // shell; any exception from starting the process is ignored.
        var uri = (address.Contains('@') ? "mailto:" : "https://") + address;
        hyperlink.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
        };
        return hyperlink;
    }

    void Jump(FrameworkElement chapter)
    {
        // y is the chapter's top within the page panel. The page's top margin lies outside those
        // coordinates, so PageTop is added, and JumpLead is subtracted to leave space above the
        // heading.
        var y = chapter.TransformToAncestor((Visual)_scroller.Content)
            .Transform(new Point(0, 0)).Y;
        _scroller.ScrollToVerticalOffset(y + PageTop - JumpLead);
    }

    void Room(StackPanel page)
    {
        if (_chapters.Count == 0) return;
        var last = _chapters[^1].Chapter;
        var lastHeight = last.ActualHeight;
        // Example: a viewport of 600 and a last chapter 250 high give 600 − 250 − 18 = 332, enough
        // for that chapter to scroll to the top; the margin never drops below 32.
        var needed = Math.Max(32, _scroller.ViewportHeight - lastHeight - PageTop);
        page.Margin = new Thickness(24, PageTop, 24, needed);
    }

    void Follow()
    {
        // Skipped until the page is loaded, since the transforms below need it in the visual tree.
        if (_scroller.Content is not FrameworkElement column || !column.IsLoaded) return;
        // The probe is JumpLead + 6 below the offset. After Jump the offset equals the chapter's
        // y, so the chapter just jumped to always passes.
        var top = _scroller.VerticalOffset + JumpLead + 6;
        var index = 0;
        for (var i = 0; i < _chapters.Count; i++)
        {
            var y = _chapters[i].Chapter.TransformToAncestor(column).Transform(new Point(0, 0)).Y;
            // Chapters are checked in order, so the last one above the probe wins; if none passes,
            // the first stays lit.
            if (y <= top) index = i;
        }
        // Near the very bottom the last chapter is lit even if its top never reached the probe;
        // ScrollableHeight > 0 stops this when nothing scrolls.
        if (_scroller.VerticalOffset >= _scroller.ScrollableHeight - 1 && _scroller.ScrollableHeight > 0)
            index = _chapters.Count - 1;
        Light(index);
    }

    void Light(int index)
    {
        // Repaints only when the lit index changes, so scroll events that keep the same chapter
        // create no brushes.
        if (index == _current) return;
        _current = index;
        for (var i = 0; i < _chapters.Count; i++)
        {
            var current = i == index;
            _chapters[i].Label.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            _chapters[i].Label.Foreground = new SolidColorBrush(
                AppTheme.Solid(AppTheme.WithOpacity(_ink, current ? 1 : 0.65), _ground));
            // The lit label gets a 10% ink wash behind it; all other labels are transparent.
            _chapters[i].Box.Background = current
                ? new SolidColorBrush(AppTheme.WithOpacity(_ink, 0.10))
                : Brushes.Transparent;
        }
    }

    /// <summary>
    /// Turns an all-capitals heading into title case. A few listed words and any word containing
    /// "/" are kept as they are. Small linking words after the first word become lower case, and
    /// every other word keeps its first character and lowercases the rest: "SAVING AND LOADING"
    /// becomes "Saving and Loading".
    /// </summary>
    public static string TitleCase(string heading) {
      var words = heading.Split(' ');
      for (var i = 0; i < words.Length; i++) {
        var word = words[i];
        if (word is "VelteVo" or "SHOW" or "REAPER" || word.Contains('/')) continue;
        // The "or" patterns bind to "word is", so i > 0 applies to all six words; a linking word
        // in first position is capitalised instead.
        var minor = i > 0 && word is "AND" or "OR" or "OF" or "THE" or "TO" or "FOR";
        words[i] = minor
          ? word.ToLowerInvariant()
          : word.Length <= 1
            ? word
            : word[..1] + word[1..].ToLowerInvariant();
      }
      return string.Join(' ', words);
    }
}
