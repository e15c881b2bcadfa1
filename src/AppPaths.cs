using System.IO;

namespace VelteVo;

/// <summary>
/// The well-known folders: the support folder for the app's own working files (preferences, log,
/// recovery copy, licence record, background picture) and the folder Shows are kept in by default.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The app's support folder in the user's application data, or null when there is none to be
    /// had. A folder that doesn't exist yet is made only when creating is asked for, so reads never
    /// leave an empty folder behind.
    /// </summary>
    public static string? SupportFolder(bool creating) =>
        Folder(Environment.SpecialFolder.ApplicationData, "VelteVo", creating);

    /// <summary>The folder Shows are saved to by default: VelteVo in the user's documents.</summary>
    public static string? ShowFolder(bool creating) =>
        Folder(Environment.SpecialFolder.MyDocuments, "VelteVo", creating);

    /// <summary>
    /// Where an open or save dialog starts: the current Show's own folder while it still exists,
    /// else the Show folder, which a save may create.
    /// </summary>
    public static string? DialogDirectory(string? currentFile, bool saving = false)
    {
        var folder = string.IsNullOrEmpty(currentFile) ? null : Path.GetDirectoryName(currentFile);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) return folder;
        return ShowFolder(saving);
    }

    /// <summary>The named folder under a special folder; null when it doesn't exist and isn't made.</summary>
    private static string? Folder(Environment.SpecialFolder root, string name, bool creating)
    {
        var parent = Environment.GetFolderPath(root);
        // Some accounts (a service, a bare container) have no such folder at all.
        if (string.IsNullOrEmpty(parent)) return null;
        var folder = Path.Combine(parent, name);
        if (Directory.Exists(folder)) return folder;
        if (!creating) return null;
        try
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
