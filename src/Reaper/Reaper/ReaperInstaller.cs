using System.IO;
using System.Reflection;

namespace VelteVo.Reaper.Reaper;

/// <summary>
/// Puts VelteVo's side into REAPER and checks it: the Publisher Script in REAPER's resource
/// folder, the line in <c>Scripts/__startup.lua</c> that starts it with REAPER, and the
/// <c>veltevo</c> OSC control surface in reaper.ini that <see cref="ReaperLink.ConfiguredSurface"/>
/// reads back.
/// </summary>
public static class ReaperInstaller
{
    public const string ScriptName = "VelteVoPublisher.lua";
    private const string ChosenFolderKey = "ReaperResourceFolder";

    /// <summary>Where REAPER keeps its settings when it is installed normally.</summary>
    public static string DefaultResourceFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "REAPER");

    /// <summary>
    /// A resource folder chosen in place of the default, for a portable REAPER. Null or empty
    /// clears the choice.
    /// </summary>
    public static string? ChosenResourceFolder
    {
        get => Defaults.String(ChosenFolderKey) is { Length: > 0 } chosen ? chosen : null;
        set
        {
            if (string.IsNullOrEmpty(value)) Defaults.Remove(ChosenFolderKey);
            else Defaults.Set(ChosenFolderKey, value);
        }
    }

    public static string ResourceFolder => ChosenResourceFolder ?? DefaultResourceFolder;
    public static string ReaperIni => Path.Combine(ResourceFolder, "reaper.ini");
    public static string ScriptFile => Path.Combine(ResourceFolder, "Scripts", "VelteVo", ScriptName);
    public static string StartupFile => Path.Combine(ResourceFolder, "Scripts", "__startup.lua");

    /// <summary>
    /// The startup line. REAPER runs __startup.lua at launch; dofile runs the script in the same
    /// session, so its deferred loop keeps going.
    /// </summary>
    private const string HookLine =
        "dofile(reaper.GetResourcePath() .. \"/Scripts/VelteVo/" + ScriptName + "\") -- VelteVo";

    /// <summary>The Publisher Script embedded at build time, or null when it is missing.</summary>
    public static byte[]? BundledScript()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(ScriptName, StringComparison.OrdinalIgnoreCase));
            if (name is null) return null;
            using var stream = asm.GetManifestResourceStream(name);
            if (stream is null) return null;
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
        catch { return null; }
    }

    public static bool IsInstalled => File.Exists(ScriptFile);

    /// <summary>The installed script is byte for byte the bundled one.</summary>
    public static bool IsUpToDate
    {
        get
        {
            try
            {
                return BundledScript() is { } want && File.Exists(ScriptFile)
                    && ((ReadOnlySpan<byte>)want).SequenceEqual(File.ReadAllBytes(ScriptFile));
            }
            catch { return false; }
        }
    }

    /// <summary>A line of __startup.lua that is not a comment runs the Publisher Script.</summary>
    public static bool IsHooked
    {
        get
        {
            try
            {
                return File.Exists(StartupFile) && File.ReadLines(StartupFile).Any(line =>
                    !line.TrimStart().StartsWith("--", StringComparison.Ordinal)
                    && line.Contains("VelteVo/" + ScriptName, StringComparison.Ordinal));
            }
            catch { return false; }
        }
    }

    /// <summary>Why the install could not be done, in words for the operator.</summary>
    public sealed class InstallException : Exception
    {
        public InstallException(string message) : base(message) { }
    }

    /// <summary>
    /// Writes the Publisher Script, hooks it into REAPER's startup and adds the veltevo OSC
    /// surface unless one is already configured (its ports are then kept). REAPER reads
    /// reaper.ini only when it starts and writes it back when it quits, so the surface takes
    /// effect once REAPER is closed and started again.
    /// </summary>
    public static void Install()
    {
        byte[] script = BundledScript()
            ?? throw new InstallException("The Publisher Script is missing from the app. Reinstall VelteVo.");
        if (!Directory.Exists(ResourceFolder))
            throw new InstallException($"Couldn’t find REAPER’s resource folder at {ResourceFolder}. "
                + "Start REAPER once to create it, or choose the folder if your REAPER is portable.");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ScriptFile)!);
            WriteAtomically(ScriptFile, script);
            if (!IsHooked)
            {
                var startup = File.Exists(StartupFile) ? File.ReadAllText(StartupFile) : "";
                var gap = startup.Length == 0 || startup.EndsWith('\n') ? "" : "\n";
                WriteAtomically(StartupFile, System.Text.Encoding.UTF8.GetBytes(startup + gap + HookLine + "\n"));
            }
            if (ReaperLink.ConfiguredSurface() is null) AddSurface();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new InstallException("Couldn’t install into REAPER: " + e.Message);
        }
    }

    /// <summary>
    /// Takes the next control-surface slot in reaper.ini's [REAPER] section: REAPER listens on
    /// DefaultReaperPort and sends to the app on DefaultAppPort, both on loopback. Every other
    /// line, and the file's line ends, stay as they were.
    /// </summary>
    private static void AddSurface()
    {
        var text = File.Exists(ReaperIni) ? File.ReadAllText(ReaperIni) : "";
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Length == 0 ? new List<string>() : text.Split(newline).ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        int slot = ReaperLink.SurfaceCount(text);
        int section = lines.FindIndex(l => l.Trim().Equals("[REAPER]", StringComparison.OrdinalIgnoreCase));
        if (section < 0) { lines.Insert(0, "[REAPER]"); section = 0; }
        int end = lines.FindIndex(section + 1, l => l.StartsWith('['));
        if (end < 0) end = lines.Count;
        // A leftover line in the slot being taken, and the old count, give way to the new ones.
        for (int i = end - 1; i > section; i--)
            if (lines[i].StartsWith($"csurf_{slot}=", StringComparison.Ordinal)
                || lines[i].StartsWith("csurf_cnt=", StringComparison.Ordinal))
                lines.RemoveAt(i);
        lines.InsertRange(section + 1, new[]
        {
            FormattableString.Invariant($"csurf_cnt={slot + 1}"),
            FormattableString.Invariant($"csurf_{slot}=OSC \"{ReaperLink.SurfaceName}\" 3 {ReaperLink.DefaultReaperPort} \"127.0.0.1\" {ReaperLink.DefaultAppPort} 1024 10 \"\""),
        });
        WriteAtomically(ReaperIni, System.Text.Encoding.UTF8.GetBytes(string.Join(newline, lines) + newline));
    }

    /// <summary>Written beside the target and moved over it, so REAPER never reads half a file.</summary>
    private static void WriteAtomically(string path, byte[] contents)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, contents);
        File.Move(temp, path, overwrite: true);
    }
}
