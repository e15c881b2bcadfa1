using System;

namespace Licensing
{
    internal static class ServerSync
    {
        /// <summary>
        /// The hash of the user id the trial server answers for. No trial server is in the code,
        /// so there is never an answer and the hash stays null.
        /// </summary>
        public static string? UserIdHash => null;

        /// <summary>
        /// Asks the trial server when this computer's trial started. That server is not in the
        /// code, so no server is reached and the answer is always SyncFailure; the caller then
        /// starts the trial locally, unverified.
        /// </summary>
        public static Task<Stamp> FetchSyncResultAsync() => Task.FromResult<Stamp>(new Stamp.SyncFailure());

        public abstract record Stamp
        {
            /// <summary>
            /// Record equality compares Time and Flag, and DateTime equality compares ticks only,
            /// ignoring Kind.
            /// </summary>
            public sealed record TimestampFlag(DateTime Time, bool Flag) : Stamp;

            /// <summary>No usable answer came from the trial server.</summary>
            public sealed record SyncFailure : Stamp;
        }
    }
}
