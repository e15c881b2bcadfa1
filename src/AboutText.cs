/*
 * Holds the About window's fixed strings and builds its version line. Version reads the build's
 * version through reflection, and ReleaseLine joins it with the edition wording and the release
 * date.
 */
namespace VelteVo;

// The About window's text, in one place.
internal static class AboutText
{
    /// <summary>App version, read from the assembly's
    /// <c>AssemblyInformationalVersionAttribute</c>, else the assembly version.</summary>
    public static string Version
    {
        get
        {
            // Nothing is cached, so every read of Version or ReleaseLine repeats this reflection
            // lookup.
            var asm = typeof(AboutText).Assembly;
            var info = (System.Reflection.AssemblyInformationalVersionAttribute?)
                Attribute.GetCustomAttribute(asm,
                    typeof(System.Reflection.AssemblyInformationalVersionAttribute));
            // Everything after a '+' is dropped, so "2.3.1+build7" shows as "2.3.1". A missing
            // attribute leaves null here.
            var version = info?.InformationalVersion.Split('+')[0];
            if (string.IsNullOrWhiteSpace(version))
                version = asm.GetName().Version?.ToString(2) ?? "1.0";
            return version;
        }
    }

    /// <summary>Release date shown in the About window's version line.</summary>
    public const string ReleaseDate = "2 November 2026";

    /// <summary>Version line including edition and release date.</summary>
    public static string ReleaseLine =>
        $"Version {Version} · Windows edition · Released {ReleaseDate}";

    public const string Copyright = "© 2026 VelteVo. All rights reserved.";
    public const string Website = "veltevo.example";
    public const string Email = "info@veltevo.example";

    public const string Strapline =
        "DAW setlist editor and controller.";

        /// <summary>
        /// Paragraphs are split by blank lines, and each credit section starts with an upper-case
        /// heading on its own line.
        /// </summary>
        public const string Body =
        "Jalmetec and Jalmetec Live are trademarks of Jalmetec AG. REAPER is a trademark of " +
        "Cockos Incorporated. Windows is a trademark of Microsoft Corporation.\n\n" +

        "VelteVo is an independent app, not endorsed by Jalmetec AG or " +
        "Cockos Incorporated.\n\n" +

        "ICONS\nSome icons are from Fluent UI System Icons — Copyright (c) " +
        "Microsoft Corporation, licensed under the MIT License.\n\n" +
        "FONT\nThe font is Inter — Copyright (c) 2016 The Inter Project Authors, " +
        "licensed under the SIL Open Font License 1.1.\n\n" +
        
        "Thank You for using VelteVo!";

    private const string FontNotice =
        "FONT\nThe font is Inter — Copyright (c) 2016 The Inter Project Authors, " +
        "licensed under the SIL Open Font License 1.1.";
}
