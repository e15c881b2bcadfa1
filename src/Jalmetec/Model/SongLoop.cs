using System;
using System.Text.Json.Serialization;

namespace VelteVo.Jalmetec.Model;

/// <summary>
/// A song's loop and/or punch-in markers. <see cref="Start"/> and <see cref="End"/> are locator markers, and
/// <c>0</c> means no marker.
/// </summary>
public struct SongLoop : IEquatable<SongLoop>
{
    /// <summary>No marker set for an end.</summary>
    public const int Unset = 0;

    [JsonPropertyName("id")]     public Guid Id { get; set; }
    /// <summary>
    /// Both constructors default to Locator, so a new loop counts toward Song.HeldLocators.
    /// </summary>
    [JsonPropertyName("bounds")] public LoopBounds Bounds { get; set; }
    [JsonPropertyName("start")]  public int Start { get; set; }
    [JsonPropertyName("end")]    public int End { get; set; }

    /// <summary>
    /// default(SongLoop) skips this constructor and leaves Id as Guid.Empty.
    /// </summary>
    public SongLoop()
    {
        Id = Guid.NewGuid();
        Bounds = LoopBounds.Locator;
        Start = Unset;
        End = Unset;
    }

    public SongLoop(int start, int end, LoopBounds bounds = LoopBounds.Locator, Guid? id = null)
    {
        // Pass the existing id to keep identity when rebuilding a loop, because Equals compares
        // Id.
        Id = id ?? Guid.NewGuid();
        Bounds = bounds;
        Start = start;
        End = end;
    }

    /// <summary>True when both ends have a marker; a loop needs both, a punch-in can be one sided.</summary>
    [JsonIgnore]
    public readonly bool IsSet => Start != Unset && End != Unset;

    /// <summary>Id, bounds and both ends.</summary>
    public readonly bool Equals(SongLoop other) => Id == other.Id && Bounds == other.Bounds && Start == other.Start && End == other.End;

    public override readonly bool Equals(object? obj) => obj is SongLoop s && Equals(s);

    /// <summary>
    /// Combines exactly the fields Equals compares.
    /// </summary>
    public override readonly int GetHashCode() => HashCode.Combine(Id, Bounds, Start, End);

    public static bool operator ==(SongLoop a, SongLoop b) => a.Equals(b);

    public static bool operator !=(SongLoop a, SongLoop b) => !a.Equals(b);
}
