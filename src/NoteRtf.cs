using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Documents;

namespace VelteVo;

/// <summary>
/// A note cell's text as the row draws it: one alignment for the whole note and its styled runs.
/// A line break is a run of its own that holds only "\n".
/// </summary>
public sealed record NoteText(TextAlignment Alignment, IReadOnlyList<NoteRun> Runs)
{
    /// <summary>The note has no text at all.</summary>
    public bool IsEmpty => Runs.Count == 0;
}

/// <summary>
/// A run of note text with its look. Foreground is null when the run has no colour of its own
/// and takes the row's ink.
/// </summary>
public sealed record NoteRun(string Text, Color? Foreground, double FontSize, bool Bold, bool Italic, bool Underline);

/// <summary>
/// Reading and writing the RTF of note cells.
///
/// Notes are written by the note editor, a WPF RichTextBox, so WPF's own RTF reader and writer
/// handle the styled form. The plain paths (a note made from plain text, and a note with its
/// formatting reset) are written here and read through <see cref="LyricsRtf"/>, so they never
/// touch a WPF type.
/// </summary>
public static class NoteRtf
{
    /// <summary>
    /// The size plain notes are written at, in half points: the nearest to the 11 pixels the
    /// note editor types in.
    /// </summary>
    private const int PlainHalfPoints = 17;

    /// <summary>Any paragraph alignment control word (\ql, \qc, \qr, \qj) not escaped as text.</summary>
    private static readonly Regex AlignmentWord = new(@"(?<!\\)\\q[lcrj](?![a-zA-Z])", RegexOptions.CultureInvariant);

    /// <summary>
    /// The note's runs and alignment. Empty, plain or unreadable data gives an empty note.
    /// A note that names no alignment is centred, the way the editor opens it.
    /// </summary>
    public static NoteText Get(byte[]? data)
    {
        var empty = new NoteText(TextAlignment.Center, Array.Empty<NoteRun>());
        if (data is not { Length: > 0 } || !LyricsRtf.IsRtf(data))
            return empty;
        var document = new FlowDocument();
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.Rtf);
        }
        catch
        {
            return empty;
        }

        var runs = new List<NoteRun>();
        var paragraphs = document.Blocks.OfType<Paragraph>().ToList();
        foreach (var paragraph in paragraphs)
        {
            // Paragraphs are separated by a line break; the last one ends without one.
            if (paragraph != paragraphs[0])
                runs.Add(new NoteRun("\n", null, paragraph.FontSize, false, false, false));
            Collect(paragraph.Inlines, runs);
        }
        // A note of empty paragraphs has nothing to draw.
        if (runs.All(r => r.Text == "\n"))
            return empty;
        var alignment = HasAlignmentWord(data) && paragraphs.Count > 0
            ? paragraphs[0].TextAlignment
            : TextAlignment.Center;
        return new NoteText(alignment, runs);
    }

    /// <summary>Adds the runs of a paragraph or span, walking into nested spans.</summary>
    private static void Collect(InlineCollection inlines, List<NoteRun> runs)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run when run.Text.Length > 0:
                    runs.Add(new NoteRun(
                        run.Text,
                        OwnColor(run),
                        run.FontSize,
                        run.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight(),
                        run.FontStyle != FontStyles.Normal,
                        Underlined(run)));
                    break;
                case LineBreak:
                    runs.Add(new NoteRun("\n", null, inline.FontSize, false, false, false));
                    break;
                case Span span:
                    Collect(span.Inlines, runs);
                    break;
            }
        }
    }

    /// <summary>
    /// The colour the run or a span around it sets. A colour it only inherits from the document
    /// is the editor's default ink, which is no colour of the run's own.
    /// </summary>
    private static Color? OwnColor(Inline inline)
    {
        for (DependencyObject? at = inline; at is TextElement element and not Paragraph; at = element.Parent)
        {
            if (element.ReadLocalValue(TextElement.ForegroundProperty) is SolidColorBrush brush)
                return brush.Color;
        }
        return null;
    }

    /// <summary>
    /// Whether the run is underlined. Text decorations are not inherited, so the spans around
    /// the run are asked too.
    /// </summary>
    private static bool Underlined(Inline inline)
    {
        for (DependencyObject? at = inline; at is Inline element; at = element.Parent)
        {
            if (element.TextDecorations is { Count: > 0 } decorations &&
                decorations.Any(d => d.Location == TextDecorationLocation.Underline))
                return true;
        }
        return false;
    }

    /// <summary>The editor's document as RTF.</summary>
    public static byte[] Save(FlowDocument document)
    {
        using var stream = new MemoryStream();
        new TextRange(document.ContentStart, document.ContentEnd).Save(stream, DataFormats.Rtf);
        return stream.ToArray();
    }

    /// <summary>
    /// Whether a colour stays on the row when it is lit. Greys are the theme's inks (the
    /// editor's "Default" swatch and the ink WPF writes for runs with no colour), which the row
    /// draws in its own ink instead; a hue, or white, was picked by hand.
    /// </summary>
    public static bool IsManualColor(Color color)
    {
        if (color.A == 0)
            return false;
        var high = Math.Max(color.R, Math.Max(color.G, color.B));
        var low = Math.Min(color.R, Math.Min(color.G, color.B));
        return high - low > 8 || low >= 250;
    }

    /// <summary>
    /// Whether the RTF sets a paragraph alignment. Without one the editor centres the note.
    /// </summary>
    public static bool HasAlignmentWord(byte[] rtf) =>
        AlignmentWord.IsMatch(Encoding.ASCII.GetString(rtf));

    /// <summary>
    /// The same words with every look taken off: no colours, sizes, weights or alignment.
    /// Empty data stays empty.
    /// </summary>
    public static byte[] ResetFormatting(byte[]? data)
    {
        if (data is not { Length: > 0 })
            return Array.Empty<byte>();
        // The last paragraph's closing \par is no line of its own.
        return FromPlainText(LyricsRtf.PlainText(data).TrimEnd('\n'));
    }

    /// <summary>
    /// A note holding the given plain text with no look of its own, so it is centred and drawn
    /// in the row's ink.
    /// </summary>
    public static byte[] FromPlainText(string text)
    {
        var rtf = new StringBuilder();
        rtf.Append(CultureInfo.InvariantCulture,
            $"{{\\rtf1\\ansi\\ansicpg1252\\uc0\\deff0{{\\fonttbl\\f0\\fnil\\fcharset0 Segoe UI;}}\n\\pard\\f0\\fs{PlainHalfPoints} ");
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '\r':
                    break; // a CRLF pair is one line break
                case '\\' or '{' or '}':
                    rtf.Append('\\').Append(ch);
                    break;
                case '\n':
                    rtf.Append("\\par\n");
                    break;
                case '\t':
                    rtf.Append("\\tab ");
                    break;
                default:
                    if (ch < 128)
                        rtf.Append(ch);
                    else
                        // \uc0 said no ASCII fallback follows a \u escape.
                        rtf.Append(CultureInfo.InvariantCulture, $"\\u{(short)ch} ");
                    break;
            }
        }
        rtf.Append('}');
        // Every character from 128 up was escaped, so ASCII loses nothing.
        return Encoding.ASCII.GetBytes(rtf.ToString());
    }
}
