/*
 * Records each page as a WPF drawing, using the same page interface that the PDF output draws
 * through. BeginPage opens a page with a white background of the given size, Text and Rule draw
 * into it, and EndPage closes it and adds it to Pages. Text and Rule calls are ignored while no
 * page is open. The last page is only added once EndPage is called.
 */
using System.Collections.Generic;
using System.Globalization;
using PdfSharp.Drawing;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Views;

// One WPF rendering of the exact composition the PDF paginator measures: it
// satisfies the same draw surface, so the preview and the saved sheet cannot
// drift. Text is drawn as real WPF text runs in black; colors are not used.
public sealed class PagePreview : IPageSink
{
    private static readonly System.Windows.Media.FontFamily Face = new("Segoe UI, Arial");

    private readonly List<System.Windows.Media.DrawingGroup> pages = new();

    private System.Windows.Media.DrawingGroup? page;
    private System.Windows.Media.DrawingContext? ink;

    public IReadOnlyList<System.Windows.Media.DrawingGroup> Pages => pages;

    public void BeginPage(XSize size)
    {
        // Closing any open page first lets a caller start pages back to back without calling
        // EndPage in between.
        EndPage();
        page = new System.Windows.Media.DrawingGroup();
        ink = page.Open();
        ink.DrawRectangle(
            System.Windows.Media.Brushes.White,
            null,
            new System.Windows.Rect(0, 0, size.Width, size.Height));
    }

    public void Text(string line, XFont font, double x, double y, double width, double height)
    {
        // Empty lines are skipped, as are text calls made while no page is open.
        if (ink is null || line.Length == 0)
        {
            return;
        }

        var typeface = new System.Windows.Media.Typeface(
            Face,
            font.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
            font.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            System.Windows.FontStretches.Normal);
        var formatted = new System.Windows.Media.FormattedText(
            line,
            CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight,
            typeface,
            font.Size,
            System.Windows.Media.Brushes.Black,
            1.0)
        {
            MaxTextWidth = System.Math.Max(1, width),
            MaxLineCount = 1,
            Trimming = System.Windows.TextTrimming.None,
        };
        ink.DrawText(formatted, new System.Windows.Point(x, y));
    }

    public void Rule(double x, double y, double width, double height)
    {
        ink?.DrawRectangle(
            System.Windows.Media.Brushes.Black,
            null,
            new System.Windows.Rect(x, y, width, System.Math.Max(0.5, height)));
    }

    public void EndPage()
    {
        // With no page open this does nothing, so the call from BeginPage is harmless before the
        // first page.
        if (page is null)
        {
            return;
        }
        ink?.Close();
        ink = null;
        // Pages only ever receives groups whose context has been closed.
        pages.Add(page);
        page = null;
    }
}
