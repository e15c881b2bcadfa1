using System.IO;

namespace VelteVo;

/// <summary>What an edition's name is where it is written out in full.</summary>
public static class Editions
{
    /// <summary>Order as it is shown — what the picker draws and the menu lists.</summary>
    public static readonly IReadOnlyList<Edition> All = Enum.GetValues<Edition>();

    /// <summary>
    /// Throws for a value outside the enum, such as an int cast to Edition.
    /// </summary>
    public static string DawName(this Edition edition) => edition switch
    {
        Edition.Jalmetec => "Jalmetec Live",
        Edition.Reaper => "REAPER",
        _ => throw new ArgumentOutOfRangeException(nameof(edition)),
    };

    /// <summary>
    /// The edition's name on the wire — the <c>daw</c> field of a Pairing request.
    /// The lower-case form, so it cannot drift from the protocol.
    /// </summary>
    public static string ShowIdentifier(this Edition edition) => edition switch
    {
        Edition.Jalmetec => "jalmetec",
        Edition.Reaper => "reaper",
        _ => throw new ArgumentOutOfRangeException(nameof(edition)),
    };

    /// <summary>The edition a Show named on the wire belongs to, or null.</summary>
    public static Edition? ForShowIdentifier(string? daw)
    {
        // The match is exact and case-sensitive: "jalmetec" matches, "Jalmetec" does not.
        if (daw is null) return null;
        foreach (var edition in All)
            if (edition.ShowIdentifier() == daw) return edition;
        return null;
    }

    public static string FileExtension(this Edition edition) => edition switch
    {
        Edition.Jalmetec => "xdal",
        Edition.Reaper => "xdrp",
        _ => throw new ArgumentOutOfRangeException(nameof(edition)),
    };

    /// <summary>The edition a show file belongs to, by its extension.</summary>
    public static Edition? ForFile(string path)
    {
        string ext;
        // Lower-cased so "Show.XDAL" matches. Any failure while reading the extension counts as no
        // edition, and a file with no extension matches none.
        try { ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant(); }
        catch { return null; }
        foreach (var edition in All)
            if (edition.FileExtension() == ext) return edition;
        return null;
    }
}

/// <summary>
/// The DAW the window was last showing, remembered so the next launch opens on
/// it. Stored in the app's <see cref="Defaults"/>, not inside either edition's
/// settings — the choice is the app's, not either DAW's.
/// </summary>
public static class LastEdition
{
    /// <summary>
    /// Changing this key loses every stored choice, and the next launch falls back to the chooser.
    /// </summary>
    private const string Key = "veltevo.edition.v1";

    public static Edition? Stored
    {
        get
        {
            var raw = Defaults.String(Key);
            // A missing, unknown or unparsable value reads as null. The match ignores case.
            return raw is not null && Enum.TryParse<Edition>(raw, ignoreCase: true, out var e) ? e : null;
        }
        set
        {
            // Stored as the lower-case enum name, e.g. "reaper"; null removes the key.
            if (value is { } e) Defaults.Set(Key, e.ToString().ToLowerInvariant());
            else Defaults.Remove(Key);
        }
    }
}
