using System.IO;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using VelteVo.Jalmetec.Model;

namespace VelteVo.Jalmetec.Core
{
    /// <summary>
    /// A recent copy of the show, written in the background while the user is working.
    /// It exists for one purpose: a crash or a yanked power cable can come after the last explicit
    /// save, and this is the difference between losing a detail and losing half an hour.
    ///
    /// It is a copy, not the show. If it is still on disk when the app starts, it is offered once.
    /// </summary>
    internal static class ShowRecovery
    {
        /// <summary>The single recovery copy, wherever the app keeps its working files.</summary>
        private static string? FilePath(bool creating = false)
        {
            // Only Write asks for the folder to be created. Reading and discarding never create
            // it.
            var folder = AppPaths.SupportFolder(creating);
            return folder == null ? null : Path.Combine(folder, "recovery-jalmetec.json");
        }

        /// <summary>
        /// The newest serialisation request, last in line. Writes run one at a time and in order:
        /// a slower disk can never leave an older snapshot sitting on top of a newer one.
        /// </summary>
        private static Task _writes = Task.CompletedTask;
        private static readonly object WriteGate = new();

        /// <summary>Hands the copy to the writer and returns at once.</summary>
        private static void Serialise(System.Action work)
        {
            // The lock makes reading and replacing the tail one step, so two callers can't chain
            // onto the same task and run side by side. TaskScheduler.Default keeps the write off
            // the UI thread. With TaskContinuationOptions.None, a link runs even if the one before
            // it failed.
            lock (WriteGate)
                _writes = _writes.ContinueWith(_ => work(), default,
                                               TaskContinuationOptions.None, TaskScheduler.Default);
        }

        /// <summary>Writes the copy in the background. Leaves any previous copy intact on failure.</summary>
        internal static void Write(Envelope envelope)
        {
            Serialise(() =>
            {
                var path = FilePath(creating: true);
                if (path == null) return;

                // The copy is written beside the real one and then moved over it. A crash part-way
                // through leaves the previous copy whole.
                var temp = path + ".tmp";
                try
                {
                    File.WriteAllBytes(temp, ShowJson.Write(envelope));
                    File.Move(temp, path, overwrite: true);                    // atomic swap
                }
                catch
                {
                    // Only the temp file is removed, so the last good copy stays. Any failure here
                    // is ignored.
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            });
        }

        /// <summary>
        /// Writes this copy after whatever is still being written, and waits for it. Used only where
        /// writing later would be too late: just before the app gives up and lets go.
        /// </summary>
        internal static void WriteNow(Envelope envelope)
        {
            Write(envelope);
            Task pending;
            // The snapshot includes the write queued just above, because Write appends it before
            // returning. Writes queued after this point are not waited for.
            lock (WriteGate) pending = _writes;
            // After five seconds the wait returns and the write keeps running in the background.
            try { pending.Wait(System.TimeSpan.FromSeconds(5)); } catch { /* best-effort */ }
        }

        private static bool _taken;

        /// <summary>
        /// Reads the copy exactly once per run. A second call returns null and logs why.
        /// </summary>
        internal static Envelope? TakeAtLaunch()
        {
            if (_taken)
            {
                ShowLog.Line("·  recovery: already taken this run — not read again");
                return null;
            }
            // This is set before reading. Read may call Discard, and Discard does nothing until
            // this flag is set.
            _taken = true;

            var envelope = Read();
            if (envelope != null) ShowLog.Line("·  recovery: copy taken — offering it");

            return envelope;
        }

        /// <summary>
        /// The copy on disk, or null if there is no usable copy. A copy older than the show it
        /// belongs to is discarded and says so.
        /// </summary>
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
                // A copy with no show in it is treated the same as unreadable JSON.
                if (envelope == null || envelope.Show == null)
                {
                    ShowLog.Line($"!  recovery: copy on disk could not be read ({bytes.Length} bytes)");
                    return null;
                }

                var origin = envelope.Origin;
                // A show file written at or after SavedAt means the copy is stale, and equal times
                // count as stale too. For example, a show saved at 10:05 UTC with a copy taken at
                // 10:04 UTC is discarded. If the origin file is gone, the copy is kept.
                if (origin != null && File.Exists(origin) &&
                    File.GetLastWriteTimeUtc(origin) >= envelope.SavedAt.ToUniversalTime())
                {
                    ShowLog.Line("·  recovery: copy is older than the Show it belongs to — discarded unread");
                    Discard();
                    return null;
                }

                return envelope;
            }
            catch (System.Exception e)
            {
                ShowLog.Line($"!  recovery: copy on disk could not be read — {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Discards the copy. Ignored until this run has taken its copy.
        /// </summary>
        internal static void Discard()
        {
            // This keeps the copy from being deleted before this run has had the chance to offer
            // it.
            if (!_taken)
            {
                ShowLog.Line("·  recovery: discard ignored — this run has not taken its copy yet");
                return;
            }

            ShowLog.Line("·  recovery: copy discarded");
            SettleWrites();          // a write still in flight must not re-create what we delete
            try
            {
                var path = FilePath();
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch { /* best-effort */ }
        }

        /// <summary>Waits for any serialisation still in flight. Best-effort, bounded.</summary>
        private static void SettleWrites()
        {
            Task pending;
            lock (WriteGate) pending = _writes;
            try { pending.Wait(System.TimeSpan.FromSeconds(2)); } catch { /* best-effort */ }
        }

        /// <summary>The name a person recognises: the file's name, or "Untitled" for an unsaved Show.</summary>
        internal static string DisplayName(Envelope envelope)
        {
            var origin = envelope.Origin;
            return origin == null ? "Untitled" : Path.GetFileName(origin);
        }

        /// <summary>
        /// A Show plus the path it came from and when it was taken.
        /// </summary>
        internal sealed class Envelope
        {
            [JsonPropertyName("origin")]  public string? Origin { get; set; }
            [JsonPropertyName("savedAt")] public System.DateTime SavedAt { get; set; }
            [JsonPropertyName("show")]    public ShowFile? Show { get; set; }
        }
    }
}
