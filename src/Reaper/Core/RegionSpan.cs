/*
 * Holds a start and end position that serialize as "start" and "end", and compares spans by those
 * two values rather than by reference.
 */
using System;
using System.Text.Json.Serialization;

namespace VelteVo.Reaper.Core
{
    /// <summary>
    /// One playable span between a start and an end position.
    /// </summary>
    public sealed class RegionSpan : IEquatable<RegionSpan>
    {
        [JsonPropertyName("start")] public int Start { get; set; }
        [JsonPropertyName("end")] public int End { get; set; }

        public RegionSpan() { }
        public RegionSpan(int start, int end) { Start = start; End = end; }

        public bool Equals(RegionSpan? other) => other is not null && Start == other.Start && End == other.End;
        public override bool Equals(object? obj) => obj is RegionSpan r && Equals(r);
        /// <summary>
        /// Hashes the same two fields that Equals compares; changing Start or End while a span is a
        /// hash key hides it from lookup.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Start, End);
    }
}
