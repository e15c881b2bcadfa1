using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;

namespace VelteVo.Reaper.Model;

/// <summary>
/// One song off the songs list — a value type.
/// </summary>
[JsonConverter(typeof(SongConverter))]
public struct Song : IEquatable<Song>
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    /// <summary>The anchor project marker number.</summary>
    public int Marker { get; set; }
    public SongKind Kind { get; set; }
    public bool Enabled { get; set; }
    public bool Autoplay { get; set; }
    /// <summary>Slot 1 rich text (RTF).</summary>
    public byte[] Note1 { get; set; }
    /// <summary>Slot 2 rich text (RTF).</summary>
    public byte[] Note2 { get; set; }
    /// <summary>Slot 3 rich text (RTF).</summary>
    public byte[] Note3 { get; set; }
    public string Tag { get; set; }
    public bool IsNoteRow { get; set; }
    public double NoteRowScale { get; set; }
    public bool NoPlayback { get; set; }
    /// <summary>Loop declarations on this song.</summary>
    public List<SongLoop> Loops { get; set; }
    /// <summary>
    /// The marker where this song's length span ends; null when the song
    /// has none.
    /// </summary>
    public int? LengthMarker { get; set; }
    /// <summary>A fixed song length in seconds, or null.</summary>
    public int? LengthSeconds { get; set; }
    /// <summary>
    /// When set, playback runs into the next song only if that song is
    /// autoplay and plays back (see <see cref="RunsInto"/>).
    /// </summary>
    public bool StopAtEnd { get; set; }

    /// <summary>
    /// Only a constructor runs these assignments. default(Song), or an element of a new Song array,
    /// leaves Name, the note arrays and Loops null and Id all zeros, and Equals and HeldMarkers
    /// dereference them.
    /// </summary>
    public Song()
    {
        // Every constructed song gets its own id, because GetHashCode and copying rely on Id to
        // tell songs apart.
        Id = Guid.NewGuid();
        Name = string.Empty;
        Marker = 1;
        Kind = SongKind.Marker;
        Enabled = true;
        Autoplay = false;
        Note1 = Array.Empty<byte>();
        Note2 = Array.Empty<byte>();
        Note3 = Array.Empty<byte>();
        Tag = string.Empty;
        IsNoteRow = false;
        NoteRowScale = 1.0;
        NoPlayback = false;
        Loops = new List<SongLoop>();
        LengthMarker = null;
        LengthSeconds = null;
        StopAtEnd = false;
    }

    /// <summary>
    /// Chains to the parameterless constructor so every field not passed here still gets its
    /// default.
    /// </summary>
    public Song(string name, int marker, SongKind kind = SongKind.Marker) : this()
    {
        Name = name;
        Marker = marker;
        Kind = kind;
    }

    /// <summary>
    /// The marker number where the song's length span ends, for a
    /// marker-kind song that plays back and has a LengthMarker other than
    /// its own start marker; null otherwise.
    /// </summary>
    [JsonIgnore]
    public readonly int? LengthEndMarker =>
        Kind == SongKind.Marker && !NoPlayback && LengthMarker is int m && m != Marker ? m : null;

    /// <summary>
    /// Whether the song has an end to stop at: a region ends with itself, a marker song needs a
    /// length marker or a fixed length.
    /// </summary>
    [JsonIgnore]
    public readonly bool HasDuration =>
        Kind == SongKind.Region || LengthEndMarker is not null || LengthSeconds is not null;

    /// <summary>
    /// Marker numbers that hold this song when they play — its
    /// <see cref="LengthEndMarker"/> and every set marker-bounded loop's
    /// endpoints. Region numbers are <see cref="HeldRegions"/>.
    /// </summary>
    [JsonIgnore]
    public readonly IReadOnlyList<int> HeldMarkers
    {
        get
        {
            List<int> held = new();
            // Contributes at most one number, and nothing when LengthEndMarker is null.
            held.AddRange(LengthEndMarker is int m ? new[] { m } : Array.Empty<int>());
            // Each set marker loop adds both endpoints, and duplicates are kept. A length end of
            // 12 with a loop from 5 to 8 gives [12, 5, 8].
            held.AddRange(Loops.Where(l => l.Bounds == LoopBounds.Marker && l.IsSet)
                               .SelectMany(l => new[] { l.StartMarker, l.EndMarker }));
            return new ColorChoiceList<int>(held);
        }
    }

    /// <summary>
    /// Project region numbers that hold this song when they play — the
    /// region of every set region-bounded loop.
    /// </summary>
    [JsonIgnore]
    public readonly IReadOnlyList<int> HeldRegions
    {
        get
        {
            List<int> held = new();
            held.AddRange(Loops.Where(l => l.Bounds == LoopBounds.Region && l.IsSet)
                               .Select(l => l.Region));
            return new ColorChoiceList<int>(held);
        }
    }

    /// <summary>
    /// Whether playback runs straight from this song into
    /// <paramref name="next"/>: both are marker-kind songs that aren't
    /// note rows, this song's length span ends at the next song's marker,
    /// and either <see cref="StopAtEnd"/> is off or the next song is
    /// autoplay and plays back.
    /// </summary>
    public readonly bool RunsInto(Song next)
    {
        // A note row never runs into anything, and nothing runs into a note row.
        if (IsNoteRow || next.IsNoteRow) return false;
        if (Kind != SongKind.Marker || next.Kind != SongKind.Marker) return false;
        // A null LengthEndMarker makes the comparison null, which is not true, so a song without a
        // length end returns false. A LengthMarker of 7 against a next Marker of 7 passes.
        if (LengthEndMarker?.Equals(next.Marker) != true) return false;
        if (!StopAtEnd) return true;
        return next.Autoplay && !next.NoPlayback;
    }

    /// <summary>
    /// Index 0 is slot 1 and index 1 is slot 2. Every other index, negative ones included, is slot
    /// 3, so NoteData(5) returns Note3. SetNoteData uses the same mapping.
    /// </summary>
    public readonly byte[] NoteData(int index) => index switch
    {
        0 => Note1,
        1 => Note2,
        _ => Note3
    };

    public void SetNoteData(int index, byte[] value)
    {
        switch (index)
        {
            case 0: Note1 = value; break;
            case 1: Note2 = value; break;
            default: Note3 = value; break;
        }
    }

    /// <summary>Wire format m:ss, or h:mm:ss past an hour.</summary>
    public static string FormatLength(int seconds)
    {
        // Negative input clamps to zero, giving "0:00". For example, 75 gives "1:15" and 3725
        // gives "1:02:05".
        int s = Math.Max(0, seconds);
        return s < 3600
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", s / 60, s % 60)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", s / 3600, s % 3600 / 60, s % 60);
    }

    /// <summary>
    /// Parses m:ss, h:mm:ss or a bare minute count into seconds; null
    /// when unreadable or out of range. Digits only: an explicit sign
    /// isn't a valid element of either form, so int.TryParse's
    /// permission for a leading +/- stays excluded here too.
    /// </summary>
    public static int? ParseLength(string? text)
    {
        // Null, empty and all-whitespace text all return null.
        string t = (text ?? string.Empty).Trim();
        if (t.Length == 0) return null;
        string[] p = t.Split(':');
        // Minutes have no upper bound and seconds may be a single digit. "90:00" gives 5400 and
        // "3:5" gives 185.
        if (p.Length == 2 && TryParseDigits(p[0], out int m) && TryParseDigits(p[1], out int s) && m >= 0 && s >= 0 && s < 60)
            return m * 60 + s;
        // A bare number is minutes, so "5" gives 300.
        if (p.Length == 1 && TryParseDigits(p[0], out int bare) && bare >= 0) return bare * 60;
        // Hours are unbounded, but minutes and seconds must each be below 60. "1:02:05" gives
        // 3725.
        if (p.Length == 3 && TryParseDigits(p[0], out int h) && TryParseDigits(p[1], out int mm) && TryParseDigits(p[2], out int ss) &&
            h >= 0 && mm >= 0 && mm < 60 && ss >= 0 && ss < 60) return (h * 60 + mm) * 60 + ss;
        return null;
    }

    /// <summary>
    /// Notes and loops are compared by content, not by reference. NoteRowScale uses double.Equals,
    /// so two NaN scales count as equal.
    /// </summary>
    public readonly bool Equals(Song other) =>
        Id == other.Id && Name == other.Name && Marker == other.Marker && Kind == other.Kind &&
        Enabled == other.Enabled && Autoplay == other.Autoplay &&
        Note1.AsSpan().SequenceEqual(other.Note1) && Note2.AsSpan().SequenceEqual(other.Note2) && Note3.AsSpan().SequenceEqual(other.Note3) &&
        Tag == other.Tag && IsNoteRow == other.IsNoteRow && NoteRowScale.Equals(other.NoteRowScale) &&
        NoPlayback == other.NoPlayback && Loops.SequenceEqual(other.Loops) && LengthMarker == other.LengthMarker &&
        LengthSeconds == other.LengthSeconds && StopAtEnd == other.StopAtEnd;

    public override readonly bool Equals(object? obj) => obj is Song o && Equals(o);
    /// <summary>
    /// Hashing on Id alone stays consistent with Equals, because equal songs always share an Id.
    /// </summary>
    public override readonly int GetHashCode() => Id.GetHashCode();
    public static bool operator ==(Song a, Song b) => a.Equals(b);
    public static bool operator !=(Song a, Song b) => !a.Equals(b);

    /// <summary>A copy with a fresh identity.</summary>
    public readonly Song CopyWithNewId() =>
        this with
        {
            Id = Guid.NewGuid(),
            Note1 = (byte[])Note1.Clone(),
            Note2 = (byte[])Note2.Clone(),
            Note3 = (byte[])Note3.Clone(),
            Loops = new List<SongLoop>(Loops)
        };

    // Empty fails under NumberStyles.None itself, so no separate test
    // needed.
    internal static bool TryParseDigits(string s, out int v) =>
        int.TryParse(s.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out v);
}

/// <summary>
/// Reads and writes a Song, translating the legacy "notes" and
/// "lengthMode" keys on the way in.
/// </summary>
internal sealed class SongConverter : JsonConverter<Song>
{
    public override Song Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected a Song object.");

        // Starting from the constructor means any key absent from the object keeps its default.
        Song song = new();
        string? legacyNotes = null;
        LengthMode? legacyMode = null;
        bool hasId = false;

        // Legacy keys are only collected inside this loop and applied after it, so they win over
        // the new keys whatever order the keys appear in.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType != JsonTokenType.PropertyName) continue;
            string name = reader.GetString()!;
            if (!reader.Read()) break;
            switch (name)
            {
                // hasId is set even for an unreadable string, because ReadGuid already supplies a
                // fresh id in that case.
                case "id": song.Id = ReadGuid(ref reader); hasId = true; break;
                case "name": song.Name = reader.GetString() ?? string.Empty; break;
                case "marker": song.Marker = reader.GetInt32(); break;
                case "kind": song.Kind = JsonSerializer.Deserialize<SongKind>(ref reader, options); break;
                case "enabled": song.Enabled = reader.GetBoolean(); break;
                case "autoplay": song.Autoplay = reader.GetBoolean(); break;
                case "note1": song.Note1 = ReadBytes(ref reader); break;
                case "note2": song.Note2 = ReadBytes(ref reader); break;
                case "note3": song.Note3 = ReadBytes(ref reader); break;
                case "notes": legacyNotes = reader.GetString(); break;
                case "tag": song.Tag = reader.GetString() ?? string.Empty; break;
                case "isNoteRow": song.IsNoteRow = reader.GetBoolean(); break;
                case "noteRowScale": song.NoteRowScale = reader.GetDouble(); break;
                case "noPlayback": song.NoPlayback = reader.GetBoolean(); break;
                case "loops": song.Loops = JsonSerializer.Deserialize<List<SongLoop>>(ref reader, options) ?? new List<SongLoop>(); break;
                case "lengthMode": legacyMode = JsonSerializer.Deserialize<LengthMode>(ref reader, options); break;
                // An explicit JSON null clears the field. A missing key leaves the constructor's
                // null.
                case "lengthMarker": song.LengthMarker = reader.TokenType == JsonTokenType.Null ? null : reader.GetInt32(); break;
                case "lengthSeconds": song.LengthSeconds = reader.TokenType == JsonTokenType.Null ? null : reader.GetInt32(); break;
                case "stopAtEnd": song.StopAtEnd = reader.GetBoolean(); break;
                // Skip also steps over nested objects and arrays under unknown keys, so the loop
                // stays aligned on property names.
                default: reader.Skip(); break;
            }
        }

        // A missing id becomes a fresh, distinct id rather than the
        // all-zeros Guid.
        if (!hasId) song.Id = Guid.NewGuid();

        // Legacy length mode: none clears both length fields and
        // StopAtEnd; manual clears LengthMarker.
        if (legacyMode is { } mode)
        {
            // Legacy "none" clears both length fields and StopAtEnd.
            if (mode == LengthMode.None)
            {
                song.LengthMarker = null;
                song.LengthSeconds = null;
                song.StopAtEnd = false;
            }
            else if (mode == LengthMode.Manual)
            {
                // Legacy "manual" keeps LengthSeconds and StopAtEnd.
                song.LengthMarker = null;
            }
        }

        // Old plain-text notes become slot 1 when slot 1 is empty.
        if (song.Note1.Length == 0 && !string.IsNullOrEmpty(legacyNotes))
            song.Note1 = NoteRtf.FromPlainText(legacyNotes);
        return song;
    }

    /// <summary>
    /// Any string that isn't a Guid yields a new id rather than failing the load.
    /// </summary>
    private static Guid ReadGuid(ref Utf8JsonReader reader) =>
        Guid.TryParse(reader.GetString(), out Guid id) ? id : Guid.NewGuid();

    private static byte[] ReadBytes(ref Utf8JsonReader reader)
    {
        // Both a null token and text that isn't valid base64 give an empty note, so a bad note
        // never fails the load.
        if (reader.TokenType == JsonTokenType.Null) return Array.Empty<byte>();
        return reader.TryGetBytesFromBase64(out byte[]? bytes) ? bytes! : Array.Empty<byte>();
    }

    public override void Write(Utf8JsonWriter writer, Song song, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Guid.TryParse ignores case, so the upper-case form written here reads back to the same
        // id.
        writer.WriteString("id", song.Id.ToString("D").ToUpperInvariant());
        writer.WriteString("name", song.Name);
        writer.WriteNumber("marker", song.Marker);
        writer.WritePropertyName("kind");
        JsonSerializer.Serialize(writer, song.Kind, options);
        writer.WriteBoolean("enabled", song.Enabled);
        writer.WriteBoolean("autoplay", song.Autoplay);
        // An empty note is written as "" and reads back as an empty array.
        writer.WriteBase64String("note1", song.Note1);
        writer.WriteBase64String("note2", song.Note2);
        writer.WriteBase64String("note3", song.Note3);
        writer.WriteString("tag", song.Tag);
        writer.WriteBoolean("isNoteRow", song.IsNoteRow);
        writer.WriteNumber("noteRowScale", song.NoteRowScale);
        writer.WriteBoolean("noPlayback", song.NoPlayback);
        writer.WritePropertyName("loops");
        JsonSerializer.Serialize(writer, song.Loops, options);
        // Null length fields are left out. On read the missing key leaves null, so null
        // round-trips.
        if (song.LengthMarker is int m) writer.WriteNumber("lengthMarker", m);
        if (song.LengthSeconds is int sec) writer.WriteNumber("lengthSeconds", sec);
        writer.WriteBoolean("stopAtEnd", song.StopAtEnd);
        writer.WriteEndObject();
    }
}

public static class SongKindExtensions
{
    /// <summary>
    /// Every kind other than Region maps to "Marker" and "marker".
    /// </summary>
    public static string Label(this SongKind kind) => kind == SongKind.Region ? "Region" : "Marker";
    public static string Raw(this SongKind kind) => kind == SongKind.Region ? "region" : "marker";
}
