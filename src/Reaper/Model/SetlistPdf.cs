using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace VelteVo.Reaper.Model;

/// <summary>
/// Everything tunable about the exported setlist. All of it travels in the
/// show file, so the PDF of a show can be reproduced from the document alone.
/// </summary>
/// <remarks>
/// The settings are a mutable class, which compares by identity, so the
/// places that need "is this the same configuration?" go through
/// <see cref="Matches"/> instead.
/// </remarks>
public sealed class SetlistPdfSettings
{
    /// <summary>
    /// Stored as the Raw string rather than the enum name, so renaming a PageFormat member leaves
    /// saved files readable; FromRaw turns an unknown value back into A4.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("format")]
    public string Format { get; set; } = PageFormatExtensions.Raw(PageFormat.A4);
    [System.Text.Json.Serialization.JsonPropertyName("landscape")]
    public bool Landscape { get; set; }

    /// <summary>What goes at the top of the page.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("title")]
    public string? Title { get; set; }

    // Which details of each song the list shows.
    [System.Text.Json.Serialization.JsonPropertyName("includeTags")]
    public bool IncludeTags { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("includeCues")]
    public bool IncludeCues { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("includeNotes")]
    public bool IncludeNotes { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("includeNoteRows")]
    public bool IncludeNoteRows { get; set; } = true;

    /// <summary>
    /// Relative sizes. The exporter picks the largest common font that fits
    /// the page, so these bias that search rather than fixing a point size.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("titleSize")]
    public double TitleSize { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("notesSize")]
    public double NotesSize { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("noteRowSize")]
    public double NoteRowSize { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("lineSpacing")]
    public double LineSpacing { get; set; } = 1;

    /// <summary>Where the PDF was last written.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("folder")]
    public string? Folder { get; set; }

    /// <summary>Value comparison over every property.</summary>
    public bool Matches(SetlistPdfSettings other)
        => Format == other.Format &&
           Landscape == other.Landscape &&
           Title == other.Title &&
           IncludeTags == other.IncludeTags &&
           IncludeCues == other.IncludeCues &&
           IncludeNotes == other.IncludeNotes &&
           IncludeNoteRows == other.IncludeNoteRows &&
           TitleSize.Equals(other.TitleSize) &&
           NotesSize.Equals(other.NotesSize) &&
           NoteRowSize.Equals(other.NoteRowSize) &&
           LineSpacing.Equals(other.LineSpacing) &&
           Folder == other.Folder;
}

/// <summary>
/// The page sizes offered by the setlist export settings, with their PDF
/// units (one point is 1/72 inch).
/// </summary>
public static class PageFormatExtensions
{
    /// <summary>The label the settings window shows.</summary>
    public static string Label(this PageFormat f) => f switch
    {
        PageFormat.A4 => "A4",
        PageFormat.A3 => "A3",
        PageFormat.A5 => "A5",
        PageFormat.Letter => "US Letter",
        PageFormat.Legal => "US Legal",
        PageFormat.Tabloid => "Tabloid (11×17)",
        PageFormat.Widescreen => "16:9",
        PageFormat.FourFive => "4:5",
        _ => "2:3",
    };

    /// <summary>Portrait page size in points.</summary>
    public static XSize Size(this PageFormat f) => f switch
    {
        PageFormat.A4 => new XSize(595, 842),
        PageFormat.A3 => new XSize(842, 1191),
        PageFormat.A5 => new XSize(420, 595),
        PageFormat.Letter => new XSize(612, 792),
        PageFormat.Legal => new XSize(612, 1008),
        PageFormat.Tabloid => new XSize(792, 1224),
        PageFormat.Widescreen => new XSize(720, 1280),
        PageFormat.FourFive => new XSize(720, 900),
        _ => new XSize(720, 1080),
    };

    /// <summary>The page size, swapped when <paramref name="landscape"/>.</summary>
    public static XSize Size(this PageFormat f, bool landscape)
    {
        // Sizes are portrait, so Widescreen is 720 × 1280 (9:16 upright).
        XSize size = f.Size();
        // Landscape only swaps the sides: A4 becomes 842 × 595.
        return landscape ? new XSize(size.Height, size.Width) : size;
    }

    /// <summary>
    /// The value persisted in the show file and the settings — stable and
    /// independent of <see cref="Enum.ToString()"/>.
    /// </summary>
    public static string Raw(this PageFormat f) => f switch
    {
        PageFormat.A4 => "a4",
        PageFormat.A3 => "a3",
        PageFormat.A5 => "a5",
        PageFormat.Letter => "letter",
        PageFormat.Legal => "legal",
        PageFormat.Tabloid => "tabloid",
        PageFormat.Widescreen => "widescreen",
        PageFormat.FourFive => "fourFive",
        _ => "twoThree",
    };

    /// <summary>
    /// The format for a raw value, compared case-insensitively, falling back
    /// to <see cref="PageFormat.A4"/> for anything unknown, including empty.
    /// </summary>
    public static PageFormat FromRaw(string? raw) => Enum
        .GetValues<PageFormat>()
        .FirstOrDefault(f => string.Equals(f.Raw(), raw, StringComparison.OrdinalIgnoreCase), PageFormat.A4);
}

/// <summary>
/// Renders the show's setlist as a PDF document.
/// </summary>
public static class SetlistPdf
{
    /// <summary>
    /// One line of content in the printed order: a playback number followed by
    /// the song name, with any saved note under it.
    /// </summary>
    public readonly record struct Item(int Number, string Text, string? Note, bool IsNoteRow);

    /// <summary>
    /// Playback items for <paramref name="songs"/> in their order, disabled
    /// songs excluded, note rows kept in place and songs numbered in turn.
    /// </summary>
    public static List<Item> Items(IReadOnlyList<Song> songs, bool includeTags, bool includeCues, bool includeNotes, bool includeNoteRows)
    {
        var items = new List<Item>();
        int number = 0;
        foreach (Song song in songs)
        {
            // Disabled songs are skipped before numbering, so the printed numbers run on without
            // gaps.
            if (!song.Enabled) continue;
            // Note rows get number 0 and never advance the count. Their text is their first note,
            // and a row whose text is empty is left out entirely.
            if (song.IsNoteRow)
            {
                if (!includeNoteRows) continue;
                string plain = Plain(song.NoteData(0));
                if (plain.Length > 0) items.Add(new Item(0, plain, null, true));
                continue;
            }
            number++;

            // The tag is trimmed, so a whitespace-only tag prints nothing rather than "[ ]".
            string tag = song.Tag.Trim();
            var parts = new List<string>();
            if (includeTags && tag.Length > 0) parts.Add("[" + tag + "]");
            if (includeCues) parts.Add(Plain(song.NoteData(0)));
            if (includeNotes) parts.Add(Plain(song.NoteData(1)));
            // Empty parts are removed before joining, so the separator never doubles or dangles.
            // With no parts left, the note is null and no note lines are laid out.
            parts.RemoveAll(part => part.Length == 0);

            string? note = parts.Count == 0 ? null : string.Join("  —  ", parts);
            items.Add(new Item(number, song.Name, note, false));
        }
        return items;
    }

    /// <summary>A note's text, with styling and colour dropped.</summary>
    private static string Plain(byte[] data)
    {
        NoteText note = NoteRtf.Get(data);
        if (note.IsEmpty) return string.Empty;
        // Run texts are joined with nothing between them, so any spacing must already be in the
        // runs.
        return string.Concat(note.Runs.Select(run => run.Text)).Trim();
    }

    /// <summary>
    /// Renders the setlist as PDF bytes, laid out by <see cref="Draw"/>.
    /// </summary>
    public static byte[] Render(IReadOnlyList<Item> items, string title, string subtitle, PageFormat format, bool landscape, Style style)
    {
        // The document must stay alive until Save, because the sink adds its pages during Draw.
        using var output = new PdfDocument();
        Draw(items, title, subtitle, format, landscape, style, new PdfPageSink(output));
        using var buffer = new MemoryStream();
        // Layout's final EndPage has already released the last page's drawing context by this
        // point. closeStream: false keeps the buffer open for ToArray.
        output.Save(buffer, closeStream: false);
        return buffer.ToArray();
    }

    /// <summary>
    /// Lays the setlist out at the largest font size <see cref="AutoFit"/>
    /// finds, handing every page it makes to <paramref name="sink"/>.
    /// </summary>
    public static void Draw(IReadOnlyList<Item> items, string title, string subtitle, PageFormat format, bool landscape, Style style, IPageSink sink)
    {
        // Runs before any XFont is created, because fonts are resolved through the installed
        // resolver.
        WindowsFonts.Install();
        XSize page = format.Size(landscape);
        using XGraphics measure = XGraphics.CreateMeasureContext(page, XGraphicsUnit.Point, XPageDirection.Downwards);
        // The fitting passes and the final pass share one measure context, so the size AutoFit
        // accepts produces the same one-page layout when drawn.
        Layout(items, page, title, subtitle, AutoFit(items, page, title, subtitle, style, measure), style, measure, sink);
    }

    /// <summary>
    /// Binary-searches the largest body size, from 7 pt up to 40 pt in
    /// 0.5 pt steps, at which the setlist fits on a single page. When none
    /// fits, the minimum of 7 pt is used.
    /// </summary>
    private static double AutoFit(IReadOnlyList<Item> items, XSize page, string title, string subtitle, Style style, XGraphics measure)
    {
        const double minimumFont = 7;
        // 66 half-point steps: 7 + 66 × 0.5 = 40 pt at the top of the range.
        const int steps = 66;
        double best = minimumFont;
        int lo = 0;
        int hi = steps;
        // Assumes fit is monotonic: if a size overflows, every larger size overflows too.
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            double candidate = minimumFont + mid * 0.5;
            // With no sink, Layout only counts pages; exactly one page means the size fits.
            if (Layout(items, page, title, subtitle, candidate, style, measure, null) == 1)
            {
                best = candidate;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return best;
    }

    private static int Layout(IReadOnlyList<Item> items, XSize page, string title, string subtitle, double baseFont, Style style, XGraphics measure, IPageSink? sink)
    {
        const double marginFraction = 0.08;
        // The margin is 8% of the shorter side. On A4 portrait that is 595 × 0.08 = 47.6 pt,
        // leaving 499.8 pt of width and a bottom at 794.4 pt.
        double margin = Math.Min(page.Width, page.Height) * marginFraction;
        double contentWidth = page.Width - margin * 2;
        double pageBottom = page.Height - margin;

        double titlePoints = baseFont * style.TitleScale;
        var titleFont = new XFont(WindowsFonts.Family, titlePoints, XFontStyleEx.Bold);
        // Song names use the title size so they line up with the bold playback number beside them.
        var songFont = new XFont(WindowsFonts.Family, titlePoints, XFontStyleEx.Regular);
        var noteFont = new XFont(WindowsFonts.Family, baseFont * 0.62 * style.NotesScale, XFontStyleEx.Regular);
        var rowFont = new XFont(WindowsFonts.Family, baseFont * 0.62 * style.NoteRowScale, XFontStyleEx.Italic);

        // The heading and the subtitle under it are capped in size.
        var heading = new XFont(WindowsFonts.Family, Math.Min(baseFont * 1.5, 26), XFontStyleEx.Bold);
        // The heading stops growing above a base of about 17.3 pt (26 / 1.5), and the caption
        // above 17.5 pt (14 / 0.8).
        var caption = new XFont(WindowsFonts.Family, Math.Min(baseFont * 0.8, 14), XFontStyleEx.Regular);

        // The playback column is wide enough for a two-digit number.
        double numberWidth = measure.MeasureString("00.", titleFont).Width + baseFont * 0.5;
        // The gap is added after each item but is not counted in the block height, so a trailing
        // gap may pass the page bottom.
        double gap = baseFont * 0.55 * style.LineSpacing;

        int pages = 0;
        double cursor = 0;

        void Begin()
        {
            // Pages are counted even without a sink; AutoFit depends on that count.
            sink?.BeginPage(page);
            pages++;
            cursor = margin;
            // Wrap always returns at least one line, so an empty title still takes one heading
            // line of height.
            cursor += DrawLines(Wrap(measure, title, heading, contentWidth), heading, margin, contentWidth);
            string subtitleText = subtitle.Trim();
            if (subtitleText.Length > 0)
            {
                cursor += baseFont * 0.25;
                cursor += DrawLines(Wrap(measure, subtitleText, caption, contentWidth), caption, margin, contentWidth);
            }
            cursor += baseFont * 0.4;
            // The rule under the header is a 1 pt filled bar across the content width.
            sink?.Rule(margin, cursor, contentWidth, 1);
            cursor += baseFont * 0.7;
        }

        // Draws the lines one font height apart from the cursor down and
        // returns the height they occupy.
        double DrawLines(IReadOnlyList<string> lines, XFont font, double x, double width)
        {
            // One pitch per line, and no extra leading. An empty list occupies 0.
            double pitch = font.GetHeight();
            for (int i = 0; i < lines.Count; i++)
            {
                sink?.Text(lines[i], font, x, cursor + i * pitch, width, pitch);
            }
            return lines.Count * pitch;
        }

        Begin();

        foreach (Item item in items)
        {
            // Note rows use the full width; songs are indented past the number column.
            double width = item.IsNoteRow ? contentWidth : contentWidth - numberWidth;
            XFont font = item.IsNoteRow ? rowFont : songFont;

            List<string> textLines = Wrap(measure, item.Text, font, width);
            double blockHeight = textLines.Count * font.GetHeight();
            List<string>? noteLines = null;
            if (item.Note is { } note)
            {
                noteLines = Wrap(measure, note, noteFont, width);
                // The 0.15 × base gap here must match the one added before drawing the note, or
                // fitting and drawing disagree.
                blockHeight += noteLines.Count * noteFont.GetHeight() + baseFont * 0.15;
            }

            // Never orphan a song from its note across a page break: the note
            // exists to be read next to the song.
            if (cursor + blockHeight > pageBottom) Begin();

            if (item.IsNoteRow)
            {
                cursor += DrawLines(textLines, rowFont, margin, contentWidth);
            }
            else
            {
                // The number is drawn at the block's top, level with the first line of the name.
                sink?.Text($"{item.Number}.", titleFont, margin, cursor, numberWidth, titleFont.GetHeight());
                cursor += DrawLines(textLines, songFont, margin + numberWidth, width);
                if (noteLines is not null)
                {
                    cursor += baseFont * 0.15;
                    cursor += DrawLines(noteLines, noteFont, margin + numberWidth, width);
                }
            }
            cursor += gap;
        }

        // Closes the last page; earlier pages are closed when BeginPage is called for the next.
        sink?.EndPage();
        return pages;
    }

    /// <summary>
    /// Word-wraps <paramref name="text"/> against <paramref name="width"/> with
    /// the same font metrics the page is drawn in, so nothing overruns the
    /// margin. A word wider than the content area is left to run over rather
    /// than split mid-word.
    /// </summary>
    private static List<string> Wrap(XGraphics measure, string text, XFont font, double width)
    {
        var lines = new List<string>();
        // CRLF must be replaced before lone CR. Otherwise each CRLF would become two breaks and
        // add a blank line.
        string[] paragraphs = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (string paragraph in paragraphs)
        {
            // Only spaces separate words, and runs of them collapse. A blank paragraph still
            // yields one empty line.
            string[] words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                lines.Add(string.Empty);
                continue;
            }
            // The first word of a line is placed without measuring, so a word wider than the width
            // overruns instead of looping.
            string current = words[0];
            for (int i = 1; i < words.Length; i++)
            {
                string candidate = current + " " + words[i];
                // Greedy fill: words are added while the joined text still fits.
                if (measure.MeasureString(candidate, font).Width <= width)
                {
                    current = candidate;
                }
                else
                {
                    lines.Add(current);
                    current = words[i];
                }
            }
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>The type the exported setlist is laid out in.</summary>
    public sealed class Style
    {
        /// <summary>
        /// Multipliers on the auto-fitted base size, not point sizes.
        /// </summary>
        public double TitleScale { get; set; } = 1;
        public double NotesScale { get; set; } = 1;
        public double NoteRowScale { get; set; } = 1;
        public double LineSpacing { get; set; } = 1;
    }
}

/// <summary>Draws each laid-out page into a PDF document.</summary>
internal sealed class PdfPageSink : IPageSink
{
    private PdfDocument _document;
    private XGraphics? _ink;

    public PdfPageSink(PdfDocument document)
    {
        _document = document;
    }

    public void BeginPage(XSize size)
    {
        // Only one drawing context is open at a time; the previous page is finished first.
        EndPage();
        PdfPage pdfPage = _document.AddPage();
        pdfPage.Width = XUnit.FromPoint(size.Width);
        pdfPage.Height = XUnit.FromPoint(size.Height);
        _ink = XGraphics.FromPdfPage(pdfPage);
    }

    public void Text(string line, XFont font, double x, double y, double width, double height)
    {
        // Text arriving before BeginPage or after EndPage is dropped. TopLeft places y at the top
        // of the line, which matches the layout's cursor.
        _ink?.DrawString(line, font, XBrushes.Black, new XRect(x, y, width, height), XStringFormats.TopLeft);
    }

    public void Rule(double x, double y, double width, double height)
    {
        _ink?.DrawRectangle(XBrushes.Black, x, y, width, height);
    }

    public void EndPage()
    {
        // Safe to call twice; the second call does nothing.
        _ink?.Dispose();
        _ink = null;
    }
}
