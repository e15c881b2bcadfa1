/*
 * Describes one loop on a song, bounded either by a project region number or by a start and end
 * marker number, with zero meaning unset. SongLoopConverter handles the JSON form. It always
 * writes the region, but writes the bounds tag and the markers only for marker loops. On read, it
 * ignores values it can't use and keeps the defaults from new(). IsSet is the test
 * Song.HeldMarkers and HeldRegions use to pick which loops count.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteVo.Reaper.Model;

// One loop declaration on a song. Bounds are either a project region,
// or a pair of marker numbers.

[JsonConverter(typeof(SongLoopConverter))]
public struct SongLoop : IEquatable<SongLoop>
{
    /// <summary>
    /// Zero in a bounding field means "unset, not a real marker or
    /// region number".
    /// </summary>
    public const int Unset = 0;

    public Guid Id { get; set; }
    public LoopBounds Bounds { get; set; }
    public int Region { get; set; }
    public int StartMarker { get; set; }
    public int EndMarker { get; set; }

    /// <summary>
    /// Region stays at Unset, so a freshly built loop is not IsSet until a region is assigned.
    /// </summary>
    public SongLoop() { Id = Guid.NewGuid(); Bounds = LoopBounds.Region; }

    public SongLoop(int region, Guid? id = null) { Id = id ?? Guid.NewGuid(); Bounds = LoopBounds.Region; Region = region; }

    /// <summary>
    /// Region is left at 0 here, since only Bounds decides which fields matter.
    /// </summary>
    public static SongLoop Markers(int startMarker, int endMarker, Guid? id = null) =>
        new() { Id = id ?? Guid.NewGuid(), Bounds = LoopBounds.Marker, StartMarker = startMarker, EndMarker = endMarker };

    /// <summary>
    /// For example, a marker loop with StartMarker 3 and EndMarker 0 is unset, and its Region is
    /// not looked at.
    /// </summary>
    [JsonIgnore] public readonly bool IsSet => Bounds == LoopBounds.Region ? Region != Unset : StartMarker != Unset && EndMarker != Unset;

    /// <summary>
    /// Every field is compared, including Id, so loops with equal bounds but different ids are
    /// unequal; Song.Equals depends on this through Loops.SequenceEqual.
    /// </summary>
    public readonly bool Equals(SongLoop other) =>
        Id == other.Id && Bounds == other.Bounds && Region == other.Region &&
        StartMarker == other.StartMarker && EndMarker == other.EndMarker;

    public override readonly bool Equals(object? obj) => obj is SongLoop o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(Id, Bounds, Region, StartMarker, EndMarker);
    public static bool operator ==(SongLoop a, SongLoop b) => a.Equals(b);
    public static bool operator !=(SongLoop a, SongLoop b) => !a.Equals(b);
}

internal sealed class SongLoopConverter : JsonConverter<SongLoop>
{
    public override SongLoop Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected a loop object.");
        // Starting from new() means a payload without "id" gets a fresh Guid and one without
        // "bounds" is a region loop.
        SongLoop loop = new();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType != JsonTokenType.PropertyName) continue;
            string name = reader.GetString()!;
            if (!reader.Read()) break;
            switch (name)
            {
                // An id string that doesn't parse keeps the fresh Guid.
                case "id": if (Guid.TryParse(reader.GetString(), out Guid id)) loop.Id = id; break;
                // A number that doesn't fit an int leaves the field at its current value rather
                // than throwing.
                case "region": if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int r)) loop.Region = r; break;
                // Any bounds string other than the exact lowercase marker name falls back to
                // Region.
                case "bounds": loop.Bounds = reader.TokenType == JsonTokenType.String && reader.GetString() == LoopBounds.Marker.ToString().ToLowerInvariant() ? LoopBounds.Marker : LoopBounds.Region; break;
                case "startMarker": if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int sm)) loop.StartMarker = sm; break;
                case "endMarker": if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int em)) loop.EndMarker = em; break;
                default: reader.Skip(); break;
            }
        }
        return loop;
    }

    public override void Write(Utf8JsonWriter writer, SongLoop loop, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", loop.Id.ToString("D").ToUpperInvariant());
        writer.WriteNumber("region", loop.Region);
        // A region loop omits "bounds", because Read already defaults to Region.
        if (loop.Bounds == LoopBounds.Marker)
        {
            writer.WriteString("bounds", LoopBounds.Marker.ToString().ToLowerInvariant());
            writer.WriteNumber("startMarker", loop.StartMarker);
            writer.WriteNumber("endMarker", loop.EndMarker);
        }
        writer.WriteEndObject();
    }
}
