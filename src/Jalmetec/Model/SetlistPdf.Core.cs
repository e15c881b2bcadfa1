/*
 * Turns a show's songs into a numbered setlist and draws it as PDF pages. Items filters and
 * numbers the songs and joins each song's tag, cue and note text. Draw then calls Layout twice
 * through a measure context. First, AutoFit bisects the type size by calling Layout with no sink,
 * only counting pages. Then Layout runs with the real sink. Render supplies a PdfPageSink, which
 * opens one XGraphics per page and disposes it when the next page begins or the layout ends.
 */
using System.IO;
using PdfSharp.Drawing;

namespace VelteVo.Jalmetec.Model;

/// <summary>
/// Renders the setlist into a printable PDF. The layout is drawn through an <see cref="IPageSink"/>,
/// so the same page layout can be sent to any destination.
/// </summary>
public static class SetlistPdf
{
    /// <summary>
    /// One line of the setlist: a numbered song with its optional note, or an unnumbered note row.
    /// </summary>
    public readonly record struct Item(int Number, string Text, string Note, bool IsNoteRow);

    public static List<Item> Items(IReadOnlyList<Song> songs, bool includeTags, bool includeCues, bool includeNotes, bool includeNoteRows)
    {
        var items = new List<Item>();
        var number = 0;
        foreach (var song in songs)
        {
            if (!song.Enabled) continue;

            if (song.IsNoteRow)
            {
                if (includeNoteRows)
                {
                    var row = Plain(song.NoteData(NoteField.Lyrics));
                    // Note rows whose text is empty after trimming are dropped; kept rows carry
                    // number 0 and no note.
                    if (row.Length > 0) items.Add(new Item(0, row, null, true));
                }
                continue;
            }

            // Only enabled songs that are not note rows advance the counter, so the printed
            // numbers stay consecutive across skipped songs and note rows.
            number++;
            var tag = song.Tag.Trim();
            var parts = new List<string>();
            if (includeTags && tag.Length > 0) parts.Add($"[{tag}]");
            if (includeCues) parts.Add(Plain(song.NoteData(NoteField.Lyrics)));
            if (includeNotes) parts.Add(Plain(song.NoteData(NoteField.Notes)));
            // Dropping empty parts keeps the separator from doubling: tag "A", an empty cue and
            // note "x" join to "[A]  —  x".
            parts.RemoveAll(part => part.Length == 0);

            // A null note makes Layout skip both the note lines and the small gap above them.
            var note = parts.Count == 0 ? null : string.Join("  —  ", parts);
            items.Add(new Item(number, song.Name, note, false));
        }
        return items;
    }

    /// <summary>The note's plain text, taken from the runs of its RTF.</summary>
    private static string Plain(byte[] data)
    {
        var note = NoteRtf.Get(data);
        if (note.IsEmpty) return string.Empty;
        // The text of all runs is concatenated with no separator and then trimmed, so a note made
        // only of whitespace counts as empty.
        return string.Concat(note.Runs.Select(run => run.Text)).Trim();
    }

    /// <summary>The PDF as bytes.</summary>
    public static byte[] Render(IReadOnlyList<Item> items, string title, string subtitle,
                                PageFormat format, bool landscape, Style style)
    {
        using var document = new PdfSharp.Pdf.PdfDocument();
        Draw(items, title, subtitle, format, landscape, style, new PdfPageSink(document));
        using var stream = new MemoryStream();
        // closeStream: false leaves the MemoryStream open so ToArray can still read it after
        // saving.
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }
    public static void Draw(IReadOnlyList<Item> items, string title, string subtitle,
                            PageFormat format, bool landscape, Style style, IPageSink sink)
    {
        // The font resolver has to be in place before the first XFont is built in Layout.
        WindowsFonts.Install();
        var page = format.Size(landscape);

        // Measuring happens against a measure context, which needs no page, so the document ends up
        // with exactly the pages that carry content.
        using var measure = XGraphics.CreateMeasureContext(page, XGraphicsUnit.Point, XPageDirection.Downwards);
        var baseFont = AutoFit(items, page, title, subtitle, style, measure);
        Layout(items, page, title, subtitle, baseFont, style, measure, sink);
    }

    /// <summary>
    /// The largest type size, in half-point steps, at which the whole set still fits on one page.
    /// Found by bisecting; when nothing fits, the smallest size is used.
    /// </summary>
    private static double AutoFit(IReadOnlyList<Item> items, XSize page, string title, string subtitle,
                                  Style style, XGraphics measure)
    {
        // With these bounds, high is (40 − 7) / 0.5 = 66, so 67 sizes from 7 to 40 are tried. The
        // first probe is mid 33, which is 7 + 16.5 = 23.5 pt.
        const double small = 7, large = 40, accuracy = 0.5;

        double best = small;
        int low = 0, high = (int)((large - small) / accuracy);
        while (low <= high)
        {
            var mid = (low + high) / 2;
            var candidate = small + mid * accuracy;

            // A layout with a null sink draws nothing but still counts pages. Layout always opens
            // at least one page, so an empty list fits at every size and yields 40.
            if (Layout(items, page, title, subtitle, candidate, style, measure, sink: null) == 1)
            {
                best = candidate;
                low = mid + 1;
            }
            else high = mid - 1;
        }
        return best;
    }

    private static int Layout(IReadOnlyList<Item> items, XSize page, string title, string subtitle,
                              double baseFont, Style style, XGraphics measure, IPageSink sink)
    {
        // On A4 portrait the margin is 595 × 0.08 = 47.6 pt, giving a content width of 499.8 pt
        // and a bottom edge at 794.4 pt.
        var margin = Math.Min(page.Width, page.Height) * 0.08;
        var contentWidth = page.Width - margin * 2;
        var bottom = page.Height - margin;

        var titleSize = baseFont * style.TitleScale;
        var numberFont = new XFont(WindowsFonts.Family, titleSize, XFontStyleEx.Bold);
        var itemFont = new XFont(WindowsFonts.Family, titleSize, XFontStyleEx.Regular);
        var noteFont = new XFont(WindowsFonts.Family, baseFont * 0.62 * style.NotesScale, XFontStyleEx.Regular);
        var rowFont = new XFont(WindowsFonts.Family, baseFont * 0.62 * style.NoteRowScale, XFontStyleEx.Italic);
        // The heading sizes follow the base size but are capped at 26 pt and 14 pt, so large
        // autofit sizes do not blow up the heading.
        var titleFont = new XFont(WindowsFonts.Family, Math.Min(baseFont * 1.5, 26), XFontStyleEx.Bold);
        var subtitleFont = new XFont(WindowsFonts.Family, Math.Min(baseFont * 0.8, 14), XFontStyleEx.Regular);

        // Numbers get a fixed column, so the song names line up down the page.
        var numberWidth = measure.MeasureString("00.", numberFont).Width + baseFont * 0.5;
        var spacing = baseFont * 0.55 * style.LineSpacing;

        var pages = 0;
        var cursor = 0.0;
        BeginPage();

        foreach (var item in items)
        {
            // Note rows span the full content width, because they have no number column.
            var width = item.IsNoteRow ? contentWidth : contentWidth - numberWidth;
            var font = item.IsNoteRow ? rowFont : itemFont;
            var lines = Wrap(measure, item.Text, font, width);
            var need = lines.Count * font.GetHeight();

            List<string> noteLines = null;
            if (item.Note is { } note)
            {
                noteLines = Wrap(measure, note, noteFont, width);
                // The extra 0.15 × baseFont matches the gap added before the note lines are drawn,
                // so the fit check and the drawing agree.
                need += noteLines.Count * noteFont.GetHeight() + baseFont * 0.15;
            }

            if (cursor + need > bottom) BeginPage();

            if (item.IsNoteRow)
            {
                cursor += Draw(lines, rowFont, margin, contentWidth);
            }
            else
            {
                // The number shares its top edge with the first line of the song name.
                sink?.Text($"{item.Number}.", numberFont, margin, cursor, numberWidth, numberFont.GetHeight());
                cursor += Draw(lines, itemFont, margin + numberWidth, width);

                if (noteLines is not null)
                {
                    cursor += baseFont * 0.15;
                    cursor += Draw(noteLines, noteFont, margin + numberWidth, width);
                }
            }
            cursor += spacing;
        }

        // Closes the last page's graphics; PdfPageSink.BeginPage closes every earlier page itself.
        sink?.EndPage();
        return pages;

        // Draws each line one leading below the last, starting at the shared cursor, but does not
        // move the cursor. Callers add the returned height, which is also returned when sink is
        // null, so measuring passes advance the same way.
        double Draw(IReadOnlyList<string> lines, XFont font, double x, double width)
        {
            var leading = font.GetHeight();
            for (var i = 0; i < lines.Count; i++)
                sink?.Text(lines[i], font, x, cursor + i * leading, width, leading);
            return lines.Count * leading;
        }

        void BeginPage()
        {
            sink?.BeginPage(page);
            pages++;
            // Every page starts its content at the top margin, below which the heading block is
            // rebuilt.
            cursor = margin;

            // The title repeats on every page so a printed sheet still says what it belongs to.
            cursor += Draw(Wrap(measure, title, titleFont, contentWidth), titleFont, margin, contentWidth);
            if (subtitle.Trim() is { Length: > 0 } sub)
            {
                cursor += baseFont * 0.25;
                cursor += Draw(Wrap(measure, sub, subtitleFont, contentWidth), subtitleFont, margin, contentWidth);
            }
            // At baseFont 10 this leaves 4 pt above the 1 pt rule and 7 pt below it before the
            // first item.
            cursor += baseFont * 0.4;
            sink?.Rule(margin, cursor, contentWidth, 1);
            cursor += baseFont * 0.7;
        }
    }

    /// <summary>
    /// Greedy word wrap on spaces, keeping the text's own line breaks.
    /// </summary>
    private static List<string> Wrap(XGraphics measure, string text, XFont font, double width)
    {
        var lines = new List<string>();
        // CRLF and lone CR are normalised to LF first, so each kind of hard break splits the text
        // into lines.
        foreach (var hard in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Removing empty entries collapses runs of spaces. A hard line that is blank or holds
            // only spaces still emits an empty line, which takes up one line height.
            var words = hard.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { lines.Add(""); continue; }

            var current = words[0];
            for (var i = 1; i < words.Length; i++)
            {
                var joined = current + " " + words[i];
                // A single word wider than the width is never split; it stays alone on its line.
                if (measure.MeasureString(joined, font).Width <= width) current = joined;
                else { lines.Add(current); current = words[i]; }
            }
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>
    /// These values multiply the derived sizes in Layout; 1 keeps the base proportions.
    /// </summary>
    public sealed class Style
    {
        public double TitleScale { get; set; } = 1;
        public double NotesScale { get; set; } = 1;
        public double NoteRowScale { get; set; } = 1;
        public double LineSpacing { get; set; } = 1;
    }
}

/// <summary>
/// Text and Rule do nothing while no page is open, because they go through the nullable page
/// graphics.
/// </summary>
internal sealed class PdfPageSink : IPageSink
{
    private readonly PdfSharp.Pdf.PdfDocument _document;
    private XGraphics _ink;

    public PdfPageSink(PdfSharp.Pdf.PdfDocument document) => _document = document;

    public void BeginPage(XSize size)
    {
        // The previous page's graphics are disposed before the next page is added.
        EndPage();
        var page = _document.AddPage();
        // Layout works in points, so the page size is set in points to match.
        page.Width = XUnit.FromPoint(size.Width);
        page.Height = XUnit.FromPoint(size.Height);
        _ink = XGraphics.FromPdfPage(page);
    }

    public void Text(string line, XFont font, double x, double y, double width, double height) =>
        _ink?.DrawString(line, font, XBrushes.Black, new XRect(x, y, width, height), XStringFormats.TopLeft);

    public void Rule(double x, double y, double width, double height) =>
        _ink?.DrawRectangle(XBrushes.Black, x, y, width, height);

    public void EndPage()
    {
        _ink?.Dispose();
        _ink = null;
    }
}
