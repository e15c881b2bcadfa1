using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace VelteVo.Jalmetec.Model;

public static class PageFormatExtensions
{
    /// <summary>
    /// Label is for display only. Any value not listed, including 2:3, falls to the last arm.
    /// </summary>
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
        _ => "2:3"
    };

    // Portrait sizes in points (1 pt = 1/72 inch) — PDF's native unit.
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
        _ => new XSize(720, 1080)
    };

    /// <summary>
    /// Landscape swaps the portrait sides, so A4 landscape is 842 × 595 points.
    /// </summary>
    public static XSize Size(this PageFormat f, bool landscape)
    {
        var size = Size(f);
        return landscape ? new XSize(size.Height, size.Width) : size;
    }

    /// <summary>
    /// This is the stored name, written to the settings' format field and read back by FromRaw.
    /// Changing a string here leaves files saved with the old one reading as A4.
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
        _ => "twoThree"
    };

    /// <summary>
    /// Matching ignores case. A null or unknown name yields A4.
    /// </summary>
    public static PageFormat FromRaw(string raw) =>
        Enum.GetValues<PageFormat>().FirstOrDefault(
            f => string.Equals(f.Raw(), raw, StringComparison.OrdinalIgnoreCase), PageFormat.A4);
}

// =============================================================================
// Setlist PDF settings
// =============================================================================

/// <summary>
/// The choices made for a setlist PDF export: page format, orientation, which song details are
/// printed, the type scales, and the title and folder of the export.
/// </summary>
public sealed class SetlistPdfSettings
{
    /// <summary>
    /// Holds the Raw name rather than the enum, so unknown names read back as A4 through FromRaw.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("format")]
    public string Format { get; set; } = PageFormatExtensions.Raw(PageFormat.A4);

    [System.Text.Json.Serialization.JsonPropertyName("landscape")]
    public bool Landscape { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("includeTags")]
    public bool IncludeTags { get; set; } = true;

    [System.Text.Json.Serialization.JsonPropertyName("includeCues")]
    public bool IncludeCues { get; set; } = true;

    [System.Text.Json.Serialization.JsonPropertyName("includeNotes")]
    public bool IncludeNotes { get; set; } = true;

    [System.Text.Json.Serialization.JsonPropertyName("includeNoteRows")]
    public bool IncludeNoteRows { get; set; } = true;

    /// <summary>
    /// Multipliers on the computed type sizes, with 1 meaning unscaled.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("titleSize")]
    public double TitleSize { get; set; } = 1;

    [System.Text.Json.Serialization.JsonPropertyName("notesSize")]
    public double NotesSize { get; set; } = 1;

    [System.Text.Json.Serialization.JsonPropertyName("noteRowSize")]
    public double NoteRowSize { get; set; } = 1;

    [System.Text.Json.Serialization.JsonPropertyName("lineSpacing")]
    public double LineSpacing { get; set; } = 1;

    /// <summary>
    /// There is no default, so a fresh instance has null here. Matches treats two nulls as equal.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("title")]
    public string Title { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("folder")]
    public string Folder { get; set; }

    /// <summary>True when every setting equals the other's.</summary>
    public bool Matches(SetlistPdfSettings other) =>
        Format == other.Format
        && Landscape == other.Landscape
        && IncludeTags == other.IncludeTags
        && IncludeCues == other.IncludeCues
        && IncludeNotes == other.IncludeNotes
        && IncludeNoteRows == other.IncludeNoteRows
        && TitleSize.Equals(other.TitleSize)
        && NotesSize.Equals(other.NotesSize)
        && NoteRowSize.Equals(other.NoteRowSize)
        && LineSpacing.Equals(other.LineSpacing)
        && Title == other.Title
        && Folder == other.Folder;
}

// =============================================================================
// Fonts
// =============================================================================

/// <summary>
/// Resolves the PDF's font family to a font file in the Windows font folder, so nothing has to be
/// bundled with the app. Loaded files are cached.
/// </summary>
internal sealed class WindowsFonts : IFontResolver
{
    /// <summary>
    /// Only a key for the fonts. ResolveTypeface ignores the requested family and picks by bold and
    /// italic alone.
    /// </summary>
    public const string Family = "VelteVo UI";

    /// <summary>
    /// One lock guards both the install flag and the file cache.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, byte[]> Loaded = new();
    private static bool _installed;

    public static void Install()
    {
        lock (Gate)
        {
            // Repeated exports keep the resolver installed the first time instead of replacing it.
            if (_installed) return;
            // PDFsharp keeps one resolver a process and refuses a second once fonts were read;
            // the REAPER edition's reads the same Windows faces, so one already there is kept.
            GlobalFontSettings.FontResolver ??= new WindowsFonts();
            _installed = true;
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Reading here also fills the cache, so the later GetFont call for the chosen face is
        // served from memory. The result is null when none of the three files is readable.
        foreach (var candidate in Candidates(isBold, isItalic))
            if (Read(candidate) is not null)
                return new FontResolverInfo(candidate);
        return null;
    }

    /// <summary>
    /// The face name is the file name handed out by ResolveTypeface.
    /// </summary>
    public byte[] GetFont(string faceName) => Read(faceName);

    // Segoe UI first, then Arial and Verdana, so the PDF still renders when the Segoe files are
    // missing.
    private static string[] Candidates(bool bold, bool italic)
    {
        if (bold && italic) return ["segoeuiz.ttf", "arialbi.ttf", "verdanaz.ttf"];
        if (bold) return ["segoeuib.ttf", "arialbd.ttf", "verdanab.ttf"];
        if (italic) return ["segoeuii.ttf", "ariali.ttf", "verdanai.ttf"];
        return ["segoeui.ttf", "arial.ttf", "verdana.ttf"];
    }

    private static byte[] Read(string file)
    {
        lock (Gate)
        {
            // Only successful reads are cached. A missing or unreadable file is checked on disk
            // again on every call.
            if (Loaded.TryGetValue(file, out var cached)) return cached;
            // Any failure to reach or read the file counts as absent rather than aborting the
            // export.
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", file);
                if (!File.Exists(path)) return null;
                var data = File.ReadAllBytes(path);
                Loaded[file] = data;
                return data;
            }
            catch { return null; }
        }
    }
}
