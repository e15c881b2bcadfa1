using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VelteVo;

/// <summary>
/// Where a show came apart, without a debugger attached.
/// <para>
/// One place for it, beside the folder the show's own files belong to, and a
/// file that is cut back past a cap rather than growing under a band using
/// the show for weeks.
/// </para>
/// </summary>
static class ShowLog
{
    static readonly object Gate = new();
    static readonly object FileGate = new();
    static readonly List<string> Pending = new();
    static bool _flushScheduled;

    /*
     * The same line many times a second buries everything else under it.
     * The first of any run of identical consecutive lines stands, and how
     * many more followed it comes next to it when something else finally
     * breaks the run.
     */
    static string? _lastText;
    static int _repeats;

    /*
     * Bytes, deliberately rather than characters: the cap is a property of
     * the file on the volume. Past it the file is cut back to the newest
     * part.
     */
    const int MaximumBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The log is cut back to 1,572,864 bytes once it passes 2,097,152. That leaves about 512 KiB
    /// of room, so a trim does not follow every flush.
    /// </summary>
    const int TrimTo = 3 * 1024 * 1024 / 2;

    /// <param name="creating">
    /// Whether the support folder is created when it does not exist yet.
    /// </param>
    internal static string? FilePath(bool creating = false)
    {
        var support = AppPaths.SupportFolder(creating);

        return support is null ? null : Path.Combine(support, "VelteVo.log");
    }

    /// <summary>Hours, minutes, seconds and milliseconds of the local time.</summary>
    static string Stamp()
    {
        return DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Closes the run at hand behind what it reached, which must hold the
    /// gate: the marker goes out with the next line rather than on its own.
    /// </summary>
    static void CloseRun()
    {
        if (_repeats > 0 && _lastText is not null)
            Pending.Add($"{Stamp()}  {_lastText}   ×{_repeats} more");
        _repeats = 0;
    }

    internal static void Line(string text)
    {
        bool schedule;
        lock (Gate)
        {
            // Flush clears the last line, so a run never spans two flushes. A line repeated after
            // a flush is written out in full again.
            if (text == _lastText)
            {
                _repeats++;
            }
            else
            {
                CloseRun();
                _lastText = text;
                Pending.Add($"{Stamp()}  {text}");
            }

            // Only the first line of a burst schedules a flush. Flush clears the flag so the next
            // burst schedules again.
            schedule = !_flushScheduled;
            _flushScheduled = true;
        }

        /*
         * Once per burst rather than once per line, and never from here:
         * this is called from whichever thread had something to say,
         * including the audio thread, which must not wait on a disc.
         */
        if (!schedule)
            return;

        // Lines wait about 2 s before they are written. Any still waiting when the process ends
        // are lost unless Flush is called.
        Task.Delay(2_000).ContinueWith(_ => Flush());
    }

    internal static void Flush()
    {
        List<string> batch;
        lock (Gate)
        {
            /*
             * A run still open is written out now, so a flush at the end of
             * the process keeps its count.
             */
            CloseRun();
            _lastText = null;

            if (Pending.Count == 0)
            {
                _flushScheduled = false;
                return;
            }

            // The batch is copied and cleared under the gate, so the slow write happens outside
            // it.
            batch = Pending.ToList();
            Pending.Clear();
            _flushScheduled = false;
        }

        /*
         * Its own gate around only the write and the trim, so callers that
         * add lines never wait on a stalling volume.
         */
        lock (FileGate)
        {
            try
            {
                var path = FilePath(creating: true);
                if (path is null)
                    return;

                File.AppendAllText(path, string.Join("\n", batch) + "\n", Encoding.UTF8);
                TrimIfNeeded(path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Keeps the newest <see cref="TrimTo"/> bytes once the file passes
    /// <see cref="MaximumBytes"/>, cut at a line rather than in its middle.
    /// The kept part is written to a staging file and moved over the log, so
    /// a process killed during the write cannot leave a short file behind.
    /// </summary>
    static void TrimIfNeeded(string path)
    {
        try
        {
            if (new FileInfo(path).Length <= MaximumBytes)
                return;

            var bytes = File.ReadAllBytes(path);
            var tail = bytes[^Math.Min(TrimTo, bytes.Length)..];

            // Cutting just after a newline byte drops the partial first line. It also never splits
            // a UTF-8 character, because that byte never occurs inside one.
            var start = Array.IndexOf(tail, (byte)'\n');
            // With no line break in the tail, the file is left as it is, still over the cap.
            if (start < 0)
                return;

            var staging = path + ".tmp";
            File.WriteAllBytes(staging, tail[(start + 1)..]);
            File.Move(staging, path, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>What every run opens with, so a file reads per run.</summary>
    internal static void StartBanner(Edition edition, params string[] extra)
    {
        Line(
            $"── VelteVo {AboutText.Version} for {Editions.DawName(edition)} started " +
            $"{DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture)}");
        Line($"   {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        foreach (var line in extra)
            Line($"   {line}");
    }

    /*
     * How a song index reads in the log, counted from one.
     */
    internal static string Name(int? index) =>
        index is { } value ? $"Song {value + 1}" : "no Song";
}
