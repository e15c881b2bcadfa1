using System;

namespace Licensing
{
    internal static class ServerSync
    {
        public abstract record Stamp
        {
            /// <summary>
            /// Record equality compares Time and Flag, and DateTime equality compares ticks only,
            /// ignoring Kind.
            /// </summary>
            public sealed record TimestampFlag(DateTime Time, bool Flag) : Stamp;
        }
    }
}
