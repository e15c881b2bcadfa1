using System;
using System.IO;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using VelteVo.Reaper.Model;

namespace VelteVo.Reaper.Core;

/// <summary>
/// The safety net: a copy of the open Show the app keeps writing for itself, so a crash, a cable
/// pulled, or a power cut has somewhere to come back from.
/// </summary>
/// <remarks>
/// Deliberately decoupled from the Save menu. Autosave writes only the recovery copy; the choice
/// to write the real <c>.sdaw</c> belongs to the person. The recovery copy is local and is never
/// the <c>.sdaw</c> itself: nothing reads it except the launch prompt.
///
/// The one link between the copy and the Show it belongs to is <see cref="Envelope.Origin"/>,
/// checked against that file's modified time: a copy older than the Show it came from is thrown
/// away unread.
/// </remarks>
internal static class ShowRecovery
{
    /// <summary>
    /// These JSON names fix the keys on disk. A copy whose "show" key no longer matches reads back
    /// without a Show and is not offered.
    /// </summary>
    internal sealed class Envelope
    {
        [JsonPropertyName("origin")] public string? Origin { get; set; }
        [JsonPropertyName("savedAt")] public DateTime SavedAt { get; set; }
        [JsonPropertyName("show")] public ShowFile Show { get; set; } = null!;
    }

    /// <summary>
    /// Set once and never cleared. It gates both TakeAtLaunch and Discard for the rest of the
    /// process.
    /// </summary>
    private static bool _taken;

    private static string? FilePath(bool creating = false)
    {
        var folder = AppPaths.SupportFolder(creating: creating);
        return folder == null ? null : Path.Combine(folder, "recovery-reaper.json");
    }

    // ---- Writing ----------------------------------------------------------------------------
    //
    // Serialised, not fire-and-forget-concurrent. Every write goes to the same two paths, and two
    // writers on the one <c>.tmp</c> would let the second truncate the first mid-write and the
    // rename publish half a file. So every write is chained onto the write before it.

    private static Task _writes = Task.CompletedTask; // nothing has ever been written
    private static readonly object WriteGate = new();

    /// <summary>Queues <paramref name="work"/> behind every write queued before it.</summary>
    private static void Serialise(Action work)
    {
        // Reading and replacing the tail under one lock keeps two callers from chaining onto the
        // same task, which would run their writes side by side. With TaskContinuationOptions.None
        // a continuation runs even after a faulted one, so a failed write does not stall the
        // writes behind it.
        lock (WriteGate)
            _writes = _writes.ContinueWith(_ => work(), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>Replaces the safety-net copy with <paramref name="envelope"/> — written off the UI
    /// thread, through a chain of its own that keeps the writes that came before it. Replaces;
    /// does not accumulate — the recovery copy is always exactly one Show.</summary>
    internal static void Write(Envelope envelope)
    {
        Serialise(() =>
        {
            // Only writing asks for the support folder to be created; reading never does.
            var path = FilePath(creating: true);
            if (path == null)
                return;

            // The temporary file sits beside the target, so the move is a rename within one
            // folder.
            var temporary = path + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, ShowJson.Write(envelope));
                File.Move(temporary, path, overwrite: true); // publish complete-or-not-at-all
            }
            catch
            {
                // The recovery copy is an extra; never let it raise into the edit the person was just
                // making.
                try
                {
                    if (File.Exists(temporary))
                        File.Delete(temporary);
                }
                catch { /* nothing left to clean up */ }
            }
        });
    }

    /// <summary>Writes and waits for it — the one caller that cannot lose the copy to a quit racing
    /// its own write.</summary>
    internal static void WriteNow(Envelope envelope)
    {
        Write(envelope);

        // Taken after Write, the tail covers this write and every write queued ahead of it.
        Task quiet; // the whole line, not just the write queued a moment ago
        lock (WriteGate)
            quiet = _writes;
        try
        {
            // A timeout returns false rather than throwing. The catch covers a chained task that
            // faulted.
            quiet.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Best effort. If it has not landed by now it never will.
        }
    }

    // ---- The launch prompt ------------------------------------------------------------------

    /// <summary>
    /// Reads the copy left behind by an earlier run, once per process. A second call returns
    /// nothing.
    /// </summary>
    internal static Envelope? TakeAtLaunch()
    {
        if (_taken)
        {
            ShowLog.Line("·  recovery: already taken this run — not read again");
            return null;
        }

        _taken = true;
        var envelope = Read();
        if (envelope != null)
            ShowLog.Line("·  recovery: copy taken — offering it");
        return envelope;
    }

    private static Envelope? Read()
    {
        try
        {
            var path = FilePath();
            if (path == null)
            {
                ShowLog.Line("!  recovery: no app data folder to read from");
                return null;
            }

            if (!File.Exists(path))
            {
                ShowLog.Line("·  recovery: no copy on disk — nothing to offer");
                return null;
            }

            var bytes = File.ReadAllBytes(path);
            var envelope = ShowJson.Read<Envelope>(bytes);
            // Show is declared non-null, but a file without a "show" key leaves it null.
            if (envelope == null || envelope.Show == null)
            {
                ShowLog.Line($"!  recovery: copy on disk could not be read ({bytes.Length} bytes)");
                return null;
            }

            // A Show saved after the copy was written already holds everything the copy does.
            var origin = envelope.Origin;
            // A copy with no Origin, or whose Show file no longer exists, is always offered.
            if (origin != null && File.Exists(origin)
                && File.GetLastWriteTimeUtc(origin) >= envelope.SavedAt.ToUniversalTime())
            {
                ShowLog.Line("·  recovery: copy is older than the Show it belongs to — discarded unread");
                // This Discard only takes effect because _taken was set before Read ran. Reading
                // first would leave the stale copy on disk.
                Discard();
                return null;
            }

            return envelope;
        }
        catch (Exception ex)
        {
            ShowLog.Line("!  recovery: copy on disk could not be read — " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Throws the copy away. Ignored until <see cref="TakeAtLaunch"/> has run, so a copy from an
    /// earlier run is never lost before it has been offered.
    /// </summary>
    internal static void Discard()
    {
        if (!_taken)
        {
            ShowLog.Line("·  recovery: discard ignored — this run has not taken its copy yet");
            return;
        }

        ShowLog.Line("·  recovery: copy discarded");

        // The copy could be being written at this very moment, and a delete that lands first would be
        // undone by the write that follows it — from the next run's point of view the copy would
        // simply come back. So whatever is queued is waited out first.
        SettleWrites();

        try
        {
            var path = FilePath();
            if (path != null && File.Exists(path))
                File.Delete(path);
        }
        catch { /* a leftover recovery copy is cleaned up on the next launch */ }
    }

    private static void SettleWrites()
    {
        Task quiet;
        lock (WriteGate)
            quiet = _writes;

        try
        {
            // Long enough for a queued write to land, short enough that a disk that never will cannot
            // block the delete behind it.
            quiet.Wait(TimeSpan.FromSeconds(2));
        }
        catch { /* best effort — a failed write has nothing of this run's left to resurrect */ }
    }

    /// <summary>
    /// A copy with no Origin is shown as "Untitled".
    /// </summary>
    internal static string DisplayName(Envelope envelope) =>
        envelope.Origin == null ? "Untitled" : Path.GetFileName(envelope.Origin);
}
