using System;
using System.Collections.Generic;
using System.IO;
using VelteVo;

namespace Licensing;

/// <summary>
/// The second store of trial start times, in a file of its own apart from the licence record, so
/// that deleting the record doesn't reset the trial. It is sealed like the record, so a file that
/// was edited reads as holding no times.
/// </summary>
internal static class LayoutStorage
{
    // Named like a window-layout file rather than after the licence it serves.
    internal const string FileName = "layout.bin";

    /// <summary>
    /// Adds the time to the store unless it is already there. Failures are swallowed, because the
    /// licence record still holds the time.
    /// </summary>
    public static void SaveTimestamp(DateTime time)
    {
        try
        {
            string? folder = AppPaths.SupportFolder(true);
            if (folder == null)
                return;
            List<DateTime> times = Read(folder);
            if (times.Contains(time))
                return;
            times.Add(time);
            byte[]? data = PayloadProtector.Seal(times);
            if (data != null)
                File.WriteAllBytes(Path.Combine(folder, FileName), data);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The stored times, with the record's own trial start added when it has one.
    /// </summary>
    public static List<DateTime> LoadTimestamps(DateTime? trialStartedOn)
    {
        List<DateTime> times;
        try
        {
            string? folder = AppPaths.SupportFolder(false);
            times = folder != null ? Read(folder) : new List<DateTime>();
        }
        catch
        {
            times = new List<DateTime>();
        }
        if (trialStartedOn is DateTime started)
            times.Add(started);
        return times;
    }

    private static List<DateTime> Read(string folder)
    {
        string path = Path.Combine(folder, FileName);
        return File.Exists(path)
            ? PayloadProtector.Open<List<DateTime>>(File.ReadAllBytes(path)) ?? new List<DateTime>()
            : new List<DateTime>();
    }
}
