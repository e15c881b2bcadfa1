using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VelteVo.Jalmetec.Live;

/// <summary>
/// Detects the user's Jalmetec Live installation and installs VelteVo's
/// Control Script into it.
///
/// <list type="bullet">
///   <item>Read the User Library path out of <c>Library.cfg</c>. Read-only.</item>
///   <item>Write <c>Remote Scripts/VelteVo/__init__.py</c>, and the same
///         file into every application bundle that reads only its own
///         scripts.</item>
/// </list>
/// </summary>
public static class LiveScriptInstaller
{
    /// <summary>
    /// The Control Script's folder name under <c>Remote Scripts</c>.
    /// </summary>
    public const string ScriptName = "VelteVo";

    public const string UserLibraryFolderName = "User Library";
    public const string ScriptsFolderName = "Remote Scripts";

    /// <summary>
    /// The folder a previous release installed under. Removed after a
    /// successful install.
    /// </summary>
    public const string LegacyFolderName = "JalmetecLiveController";

    // MARK: - The folder Live actually reads

    /// <summary>
    /// The key under which the user's chosen User Library is stored.
    /// </summary>
    private const string ChosenLibraryKey = "veltevo.jalmetec.userLibrary.v1";

    /// <summary>
    /// The scripts folder inside an application bundle's <c>Resources</c>.
    /// </summary>
    public const string AppScriptsFolderName = "MIDI Remote Scripts";

    /// <summary>
    /// The newest Live major version that reads only its own bundle's
    /// <c>MIDI Remote Scripts</c> and never the User Library's Remote Scripts.
    /// </summary>
    public const int LastBundleOnlyMajor = 10;

    /// <summary>
    /// Jalmetec's own fallback - what Live creates for a user who has never set
    /// one.
    /// </summary>
    public static string DefaultUserLibrary =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Jalmetec", UserLibraryFolderName);

    /// <summary>
    /// The User Library VelteVo writes to, overriding every detection.
    /// <see cref="RememberChoice"/> sets it only when
    /// it differs from the detected value.
    /// </summary>
    public static string? ChosenUserLibrary
    {
        get
        {
            // An empty stored string reads as no choice.
            var chosen = Defaults.String(ChosenLibraryKey, null);
            return string.IsNullOrEmpty(chosen) ? null : chosen;
        }
        set
        {
            // Null or empty clears the key rather than storing an empty override.
            if (string.IsNullOrEmpty(value))
                Defaults.Remove(ChosenLibraryKey);
            else
                Defaults.Set(ChosenLibraryKey, value!);
        }
    }

    /// <summary>Where Live's preference folders live - the parent of each
    /// <c>Live &lt;version&gt;</c>.</summary>
    public static string PreferencesRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalmetec");

    /// <summary>
    /// Every User Library recorded in a Live preference folder that has one,
    /// newest Live first, each existing folder once.
    /// </summary>
    public static IReadOnlyList<string> DetectedUserLibraries()
    {
        var found = new List<string>();
        foreach (var folder in LivePreferenceFolders())
        {
            var library = UserLibraryIn(Path.Combine(folder, "Preferences", "Library.cfg"));
            // The newest Live recording a folder keeps its place. The same folder recorded by an
            // older version, in any letter case, is skipped.
            if (library is not null && !found.Any(f => string.Equals(f, library, StringComparison.OrdinalIgnoreCase)))
                found.Add(library);
        }
        return found;
    }

    /// <summary>Live's preference folders, newest version first.</summary>
    private static IEnumerable<string> LivePreferenceFolders()
    {
        static int[] Version(string folder)
        {
            var name = Path.GetFileName(folder);
            // The "Live *" pattern guarantees the prefix. "Live 11.3.13" gives [11, 3, 13]. A part
            // that isn't a whole number counts as 0, so "Live 11.3b" gives [11, 0].
            var rest = name["Live ".Length..];
            return rest.Split('.').Select(part => int.TryParse(part, out var p) ? p : 0).ToArray();
        }

        if (!Directory.Exists(PreferencesRoot))
            return Array.Empty<string>();

        IEnumerable<string> folders;
        try
        {
            // Materialised inside the try so a listing error is caught here rather than during the
            // sort.
            folders = Directory.EnumerateDirectories(PreferencesRoot, "Live *").ToList();
        }
        catch { return Array.Empty<string>(); }

        return folders.OrderByDescending(Version, Comparer<int[]>.Create((a, b) =>
        {
            // A missing part counts as 0, so "Live 11" and "Live 11.0" compare equal. Sorting
            // descending puts "Live 12.1" ahead of "Live 11.3.13".
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int c = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
                if (c != 0) return c;
            }
            return 0;
        }));
    }

    /// <summary>
    /// Reads the recorded User Library out of one <c>Library.cfg</c> -
    /// <c>ProjectPath</c> joined to <c>ProjectName</c>.
    /// Read-only.
    /// </summary>
    private static string? UserLibraryIn(string cfg)
    {
        string text;
        try
        {
            if (!File.Exists(cfg)) return null;
            text = File.ReadAllText(cfg);
        }
        catch { return null; }

        // Only fields inside the first UserLibrary element count. The same tags elsewhere in the
        // file are ignored.
        int start = text.IndexOf("<UserLibrary>", StringComparison.Ordinal);
        if (start < 0) return null;
        int end = text.IndexOf("</UserLibrary>", start, StringComparison.Ordinal);
        if (end < 0) return null;
        string block = text[start..end];

        string? Field(string tag)
        {
            var match = Regex.Match(block, "<" + tag + " Value=\"([^\"]*)\"");
            // Values are stored XML-escaped, so "&amp;" in a path becomes "&".
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        if (Field("ProjectPath") is not { Length: > 0 } path) return null;
        try
        {
            // The joined path is preferred. ProjectPath alone is accepted only when it holds a
            // User Library's own folders.
            if (Field("ProjectName") is { Length: > 0 } name)
            {
                string joined = Path.Combine(path, name);
                if (Directory.Exists(joined)) return joined;
            }
            // A ProjectPath recorded without its name stays accepted when it is
            // itself a library.
            if (Directory.Exists(path) && LooksLikeUserLibrary(path))
                return path;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The User Library chosen by detection alone, if one is recorded and still
    /// exists; otherwise Jalmetec's <see cref="DefaultUserLibrary"/>.
    /// </summary>
    public static string DetectedUserLibrary =>
        DetectedUserLibraries().FirstOrDefault() ?? DefaultUserLibrary;

    /// <summary>The User Library VelteVo writes to and offers to reveal: the
    /// user's stored folder when set, otherwise the detected one.</summary>
    public static string LibraryLocation => ChosenUserLibrary ?? DetectedUserLibrary;

    /// <summary>The User Library, or <c>null</c> when the folder does not
    /// exist.</summary>
    public static string? UserLibrary =>
        Directory.Exists(LibraryLocation) ? LibraryLocation : null;

    /// <summary>
    /// The <c>Remote Scripts</c> folder of the User Library in use.
    /// </summary>
    public static string ScriptsFolder => ScriptsFolderIn(LibraryLocation);

    /// <summary>
    /// The scripts folder for <paramref name="library"/>: the folder itself
    /// when it already is a <c>Remote Scripts</c> or <c>MIDI Remote Scripts</c>
    /// folder (after stepping out of a <c>VelteVo</c> folder), otherwise its
    /// <c>Remote Scripts</c> child.
    /// </summary>
    public static string ScriptsFolderIn(string library)
    {
        // Trailing separators are trimmed so GetFileName returns the last folder's name instead of
        // an empty string.
        string folder = library.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Steps out of at most four nested VelteVo folders. "C:\Lib\Remote Scripts\VelteVo"
        // gives "C:\Lib\Remote Scripts", and "C:\Lib" gives "C:\Lib\Remote Scripts". Past four
        // levels the folder is returned as it stands, without a Remote Scripts child.
        for (int level = 0; level < 4; level++)
        {
            string name = Path.GetFileName(folder);
            if (string.Equals(name, ScriptName, StringComparison.OrdinalIgnoreCase))
            { folder = Path.GetDirectoryName(folder) ?? folder; continue; }
            if (string.Equals(name, AppScriptsFolderName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, ScriptsFolderName, StringComparison.OrdinalIgnoreCase))
                return folder;
            return Path.Combine(folder, ScriptsFolderName);
        }
        return folder;
    }

    /// <summary>Every folder that gets the Control Script: the user's
    /// chosen or detected library, any other detected one, and each application
    /// bundle's <c>Resources/MIDI Remote Scripts</c> - in that order.</summary>
    public static IReadOnlyList<string> DestinationFolders()
    {
        var folders = new List<string>();
        void Add(string scripts)
        {
            string folder = Path.Combine(scripts, ScriptName);
            // Compared case-insensitively with the first occurrence kept, so a detected library
            // equal to the chosen one is written once.
            if (!folders.Any(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)))
                folders.Add(folder);
        }

        // The folder in use goes first, so InstalledFile finds its copy ahead of other libraries
        // and bundles.
        Add(ScriptsFolder);
        foreach (string library in DetectedUserLibraries())
            Add(ScriptsFolderIn(library));
        foreach (string scripts in ApplicationScriptFolders())
            Add(scripts);
        return folders;
    }

    /// <summary>The folder VelteVo writes into - inside the library's own <c>Remote
    /// Scripts</c> folder, which <c>ScriptsFolder</c> finds whatever level was picked.</summary>
    public static string DestinationFolder => Path.Combine(ScriptsFolder, ScriptName);

    /// <summary><see cref="DestinationFolder"/>'s <c>__init__.py</c>.</summary>
    public static string DestinationFile => Path.Combine(DestinationFolder, "__init__.py");

    /// <summary>The folder a previous release installed under.</summary>
    public static string LegacyFolder => Path.Combine(ScriptsFolder, LegacyFolderName);

    /// <summary>Whether such a previous release is still installed.</summary>
    public static bool HasLegacyInstall => File.Exists(Path.Combine(LegacyFolder, "__init__.py"));

    /// <summary>Contracts the user's profile folder to <c>%USERPROFILE%</c> for
    /// display.</summary>
    public static string DisplayPath(string path)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // "C:\Users\x\Documents\Jalmetec" shows as "%USERPROFILE%\Documents\Jalmetec".
        return !string.IsNullOrEmpty(home) && path.StartsWith(home, StringComparison.OrdinalIgnoreCase)
            ? "%USERPROFILE%" + path[home.Length..]
            : path;
    }

    /// <summary>The Control Script's bytes, embedded at build time, or
    /// <c>null</c> when the resource is missing.</summary>
    public static byte[]? BundledScript()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            string? name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("VelteVoRemoteScript.py", StringComparison.OrdinalIgnoreCase));
            if (name is null) return null;
            using var stream = asm.GetManifestResourceStream(name);
            if (stream is null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    // MARK: - The user's choice

    /// <summary>Accepts the User Library, its <c>Remote Scripts</c> child,
    /// or a folder holding a <c>User Library</c>.</summary>
    public static string Resolved(string picked)
    {
        string trimmed = picked.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // "...\User Library\Remote Scripts" resolves to "...\User Library". A folder with a "User
        // Library" child, such as "Documents\Jalmetec", resolves to that child, and anything else
        // is taken as picked.
        if (string.Equals(Path.GetFileName(trimmed), ScriptsFolderName, StringComparison.OrdinalIgnoreCase))
        {
            string? up = Path.GetDirectoryName(trimmed);
            if (!string.IsNullOrEmpty(up)) return up!;
        }

        string child = Path.Combine(trimmed, UserLibraryFolderName);
        return Directory.Exists(child) ? child : trimmed;
    }

    /// <summary>Remembers a chosen folder - but only a real difference from
    /// detection: the same folder, written through a different spelling, must
    /// read as detection rather than an override.</summary>
    public static void RememberChoice(string resolved)
    {
        // Compares full paths without a trailing separator, so "C:\Lib\" and "C:\Lib\..\Lib" both
        // equal "C:\Lib". A path GetFullPath rejects is stored as picked.
        string Full(string p) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
        try
        {
            // Storing null keeps following detection if Live later records a different library.
            ChosenUserLibrary = string.Equals(Full(resolved), Full(DetectedUserLibrary), StringComparison.OrdinalIgnoreCase)
                ? null
                : resolved;
        }
        catch { ChosenUserLibrary = resolved; }
    }

    /// <summary>Whether this application version reads only its own bundle, and
    /// so needs the bundle copy. A name
    /// without a readable version counts as reading only its bundle.</summary>
    public static bool ReadsOnlyItsBundle(string liveName)
    {
        // "Live 10 Suite" gives 10 and reads only its bundle, while "Live 11 Suite" gives 11 and
        // does not. A name without "Live ", or without digits right after it, counts as
        // bundle-only.
        int at = liveName.IndexOf("Live ", StringComparison.Ordinal);
        if (at < 0) return true;
        return !int.TryParse(new string(liveName[(at + 5)..].TakeWhile(char.IsDigit).ToArray()), out int major)
            || major <= LastBundleOnlyMajor;
    }

    /// <summary>Finds the bundled scripts folders of Live versions that read
    /// only their bundle, sorted by path.
    /// A root that can't be listed is skipped.</summary>
    public static IReadOnlyList<string> ApplicationScriptFolders()
    {
        string[] roots =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalmetec"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Jalmetec"),
        };
        var result = new List<string>();
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            IEnumerable<string> versions;
            try { versions = Directory.EnumerateDirectories(root, "Live *"); }
            catch { continue; }
            foreach (string version in versions)
            {
                if (!ReadsOnlyItsBundle(Path.GetFileName(version))) continue;
                string scripts = Path.Combine(version, "Resources", AppScriptsFolderName);
                if (Directory.Exists(scripts)) result.Add(scripts);
            }
        }
        // Sorted so the order does not depend on enumeration order within or across the two roots.
        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>True when the target is Live's application folder - which is
    /// not a user library.</summary>
    public static bool UsingApplicationFolder =>
        string.Equals(Path.GetFileName(ScriptsFolder), AppScriptsFolderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Recognises a User Library by the folders Jalmetec keeps at the
    /// first level below <paramref name="path"/>.</summary>
    public static bool LooksLikeUserLibrary(string path)
    {
        string[] markers = { "Jalmetec Folder Info", ScriptsFolderName, "Presets", "Samples", "Defaults", "Templates", "Clips", "Grooves" };
        // Any single marker folder is enough.
        return markers.Any(name => Directory.Exists(Path.Combine(path, name)));
    }

    // MARK: - Install state

    /// <summary>True when any destination holds a file - being present is not
    /// being current.</summary>
    public static bool IsInstalled =>
        DestinationFolders().Any(folder => File.Exists(Path.Combine(folder, "__init__.py")));

    /// <summary>How many destinations hold byte-identical copies.</summary>
    public static int CurrentCopies
    {
        get
        {
            try
            {
                var want = BundledScript();
                if (want is null) return 0;
                return DestinationFolders().Count(folder =>
                {
                    string path = Path.Combine(folder, "__init__.py");
                    // Compares whole files byte for byte. A read error on any destination drops
                    // the count to 0 for all of them.
                    return File.Exists(path) && ((ReadOnlySpan<byte>)want).SequenceEqual(File.ReadAllBytes(path));
                });
            }
            catch { return 0; }
        }
    }

    /// <summary>True when at least one destination is present and every
    /// destination present is byte-identical to the bundled script.
    /// One stale copy makes this false.</summary>
    public static bool IsUpToDate
    {
        get
        {
            try
            {
                var want = BundledScript();
                if (want is null) return false;
                bool any = false;
                foreach (string folder in DestinationFolders())
                {
                    string path = Path.Combine(folder, "__init__.py");
                    // Destinations never written are skipped, so only copies that exist can make
                    // this stale.
                    if (!File.Exists(path)) continue;
                    any = true;
                    if (!((ReadOnlySpan<byte>)want).SequenceEqual(File.ReadAllBytes(path))) return false;
                }
                // False when no copy exists at all.
                return any;
            }
            catch { return false; }
        }
    }

    /// <summary>How the installed scripts compare with the bundled one.</summary>
    public enum Staleness
    {
        Fine,
        NeedsInstall,
        NeedsRestart,
    }

    /// <summary>How far Live's copy of the scripts is behind the bundled one.
    /// <see cref="Staleness.NeedsInstall"/> takes
    /// precedence: an installed-but-stale copy needs the script installed.
    /// <paramref name="runningIsCurrent"/> is <c>null</c> when this build
    /// cannot tell.</summary>
    public static Staleness GetStaleness(bool? runningIsCurrent)
    {
        if (IsInstalled && !IsUpToDate) return Staleness.NeedsInstall;
        // An unknown running state (null) counts as Fine.
        return runningIsCurrent == false ? Staleness.NeedsRestart : Staleness.Fine;
    }

    /// <summary>Why no folder was found.</summary>
    public static string MissingLibraryMessage()
    {
        if (ChosenUserLibrary is null)
            return $"Couldn’t find your Jalmetec User Library at {DisplayPath(DetectedUserLibrary)}. " +
                   "Launch Jalmetec Live once to create it, or choose the folder if your User Library is elsewhere.";

        return $"The User Library folder you chose no longer exists: {DisplayPath(ChosenUserLibrary!)}. Choose it again.";
    }

    // MARK: - The install

    /// <summary>Thrown when the Control Script can't be installed.</summary>
    public sealed class InstallException : Exception
    {
        public InstallException(string message) : base(message) { }
    }

    /// <summary>Writes the bundled script into the User Library and every
    /// application bundle Live reads, and removes a previous release's
    /// <c>JalmetecLiveController</c> once the write succeeded.</summary>
    /// <returns><c>true</c> when a previous release's folder was removed.</returns>
    public static bool Install()
    {
        byte[] contents = BundledScript()
            ?? throw new InstallException("The Control Script is missing from the app. Reinstall VelteVo.");

        var destinations = DestinationFolders();
        // Refuses only when there is nowhere else to write. If the User Library is missing but
        // another detected library or an application bundle exists, the install goes ahead, and
        // WriteScript then creates the missing library's Remote Scripts\VelteVo chain.
        if (UserLibrary is null && !UsingApplicationFolder && destinations.Count <= 1)
            throw new InstallException(MissingLibraryMessage());

        Exception? lastError = null;
        int written = 0;
        foreach (string folder in destinations)
        {
            // One failing destination does not stop the others. Only the last error is kept, for
            // the message below, and a partial write counts as success.
            try { WriteScript(folder, contents); written++; }
            catch (Exception ex) { lastError = ex; }
        }
        if (written == 0)
            throw new InstallException("Couldn’t write the Control Script: " + (lastError?.Message ?? "no folder to write to."));

        bool legacyRemoved = false;
        // Looks for the previous release beside every destination, bundles included, not only in
        // the User Library. A folder is removed only while it still holds its __init__.py, and
        // removal failures are swallowed so they never fail a write that worked.
        foreach (string? root in DestinationFolders().Select(Path.GetDirectoryName))
        {
            if (root is null) continue;
            string legacy = Path.Combine(root, LegacyFolderName);
            if (!File.Exists(Path.Combine(legacy, "__init__.py"))) continue;
            try { Directory.Delete(legacy, recursive: true); legacyRemoved = !Directory.Exists(legacy); }
            catch { }
        }
        return legacyRemoved;
    }

    /// <summary>Writes one destination: contents first, bytecode after - a
    /// stale compiled copy must never win over fresh source.</summary>
    private static void WriteScript(string folder, byte[] contents)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "__init__.py");
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, contents);
        // The script is written beside its target and then moved over it, so Live never reads a
        // half-written __init__.py. The move replaces any existing copy.
        File.Move(temp, path, overwrite: true);

        // Bytecode is cleared only after the new source is in place. Failures here are ignored
        // because the source write has already succeeded.
        string cache = Path.Combine(folder, "__pycache__");
        if (Directory.Exists(cache)) { try { Directory.Delete(cache, true); } catch { } }
        string pyc = Path.Combine(folder, "__init__.pyc");
        if (File.Exists(pyc)) { try { File.Delete(pyc); } catch { } }
    }

    /// <summary>The destination that is present, if any.</summary>
    public static string? InstalledFile =>
        DestinationFolders().Select(f => Path.Combine(f, "__init__.py")).FirstOrDefault(File.Exists);

    /// <summary>Opens Explorer with the installed script selected - or, when
    /// there is none, the folder the install would create.</summary>
    public static void RevealInExplorer()
    {
        try
        {
            // Prefers the first present copy in DestinationFolders order. With none, it falls back
            // to the folder the install would write.
            string target = InstalledFile ?? DestinationFolder;
            // Nothing opens when neither exists yet, for example before the first install.
            if (!File.Exists(target) && !Directory.Exists(target)) return;

            // The path is quoted so spaces, as in "Remote Scripts", survive inside the /select
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{target}\"") { UseShellExecute = true });
        }
        catch { }
    }
}
