using System.Text;

namespace VelteVo.Tests;

/// <summary>The note codec's plain paths, which load no WPF type.</summary>
public class NoteRtfTests
{
    [Fact]
    public void PlainTextMakesRtfThatReadsBackAsTheSameWords()
    {
        var rtf = NoteRtf.FromPlainText("Intro – {soft}\\ drums\r\n\tGo");

        Assert.True(LyricsRtf.IsRtf(rtf));
        // CRLF is one line break; braces, backslashes, tabs and non-ASCII come back unchanged.
        Assert.Equal("Intro – {soft}\\ drums\n\tGo", LyricsRtf.PlainText(rtf));
        // No alignment is written, so the note opens centred.
        Assert.False(NoteRtf.HasAlignmentWord(rtf));
    }

    [Fact]
    public void ResetFormattingKeepsTheWordsAndDropsEveryLook()
    {
        var styled = Encoding.ASCII.GetBytes(
            "{\\rtf1\\ansi{\\colortbl;\\red255\\green0\\blue0;}\\pard\\qr\\fs40 \\b\\cf1 Loud\\b0\\cf0  then \\i soft\\i0\\par\n}");

        var reset = NoteRtf.ResetFormatting(styled);

        Assert.Equal("Loud then soft", LyricsRtf.PlainText(reset));
        Assert.All(LyricsRtf.Parse(reset), run => Assert.True(run is { Bold: false, Italic: false, Color: null }));
        Assert.False(NoteRtf.HasAlignmentWord(reset));
        Assert.Empty(NoteRtf.ResetFormatting(null));
    }

    [Theory]
    [InlineData("{\\rtf1\\pard\\qr Right}", true)]
    [InlineData("{\\rtf1\\pard Text about \\\\qr, escaped}", false)]
    [InlineData("{\\rtf1\\pard\\qrx Not a word}", false)]
    public void AlignmentWordIsFoundOnlyAsAControlWord(string rtf, bool expected) =>
        Assert.Equal(expected, NoteRtf.HasAlignmentWord(Encoding.ASCII.GetBytes(rtf)));
}
