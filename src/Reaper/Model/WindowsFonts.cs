using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace VelteVo.Reaper.Model;

/// <summary>
/// Hands PdfSharp font files from the Windows font folder, so a setlist
/// rendered on a show-control machine embeds the same face every time.
/// </summary>
/// <remarks>
/// PdfSharp keeps exactly one resolver, on <see cref="GlobalFontSettings"/>,
/// process-wide. <c>Install</c> runs at every entry point so a render never
/// depends on another caller having run first.
/// </remarks>
internal sealed class WindowsFonts : IFontResolver
{
    /// <summary>
    /// Only a label: ResolveTypeface ignores the family name, so every family maps to the files
    /// below.
    /// </summary>
    public const string Family = "VelteVo UI";

    private static readonly object Gate = new();
    /// <summary>
    /// Only successful reads are cached; a missing file is looked up again on every request.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Loaded = [];
    private static bool _installed;

    /// <summary>
    /// Makes this the font resolver PdfSharp uses. Safe to call repeatedly:
    /// only the first call installs it.
    /// </summary>
    public static void Install()
    {
        lock (Gate)
        {
            // The check and the set happen under the same lock, so concurrent first calls install
            // only one resolver.
            if (_installed) return;
            // PDFsharp keeps one resolver a process and refuses a second once fonts were read;
            // the Jalmetec edition's reads the same Windows faces, so one already there is kept.
            GlobalFontSettings.FontResolver ??= new WindowsFonts();
            _installed = true;
        }
    }

    /// <summary>
    /// The font files tried for a style, in order: Segoe UI, then Arial, then
    /// Verdana, each in the matching bold and italic cut.
    /// </summary>
    private static string[] Candidates(bool bold, bool italic)
        => bold && italic
            ? ["segoeuiz.ttf", "arialbi.ttf", "verdanaz.ttf"]
            : bold
                ? ["segoeuib.ttf", "arialbd.ttf", "verdanab.ttf"]
                : italic
                    ? ["segoeuii.ttf", "ariali.ttf", "verdanai.ttf"]
                    : ["segoeui.ttf", "arial.ttf", "verdana.ttf"];

    /// <summary>
    /// The first candidate that loads wins. Its file name becomes the face name that GetFont later
    /// receives.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        foreach (string candidate in Candidates(isBold, isItalic))
            if (Read(candidate) is not null) return new FontResolverInfo(candidate);
        return null;
    }

    public byte[]? GetFont(string faceName) => Read(faceName);

    /// <summary>
    /// Loads each system font file once per process. The export asks for the
    /// same faces for every song on the page.
    /// </summary>
    private static byte[]? Read(string file)
    {
        lock (Gate)
        {
            if (Loaded.TryGetValue(file, out byte[]? cached)) return cached;
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", file);
                if (!File.Exists(path)) return null;
                byte[] bytes = File.ReadAllBytes(path);
                Loaded[file] = bytes;
                return bytes;
            }
            catch
            {
                // Any read failure counts as a missing file, so the next candidate gets tried.
                return null;
            }
        }
    }
}
