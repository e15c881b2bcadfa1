using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteVo.Jalmetec.Model;

/// <summary>A song as mapped to its locator marker. "Marker" is the Jalmetec locator number.</summary>
[JsonConverter(typeof(SongConverter))]
public struct Song : IEquatable<Song>
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public int Marker { get; set; }
    public bool Enabled { get; set; }
    public bool Autoplay { get; set; }
    /// <summary>Rich-text (RTF) of Note 1 - the band's helper notes shown beside the song. Empty array when not set.</summary>
    public byte[] Note1 { get; set; }
    /// <summary>Second rich-text (RTF) field; an optional extra column.</summary>
    public byte[] Note2 { get; set; }
    /// <summary>Third rich-text (RTF) field; another optional extra column.</summary>
    public byte[] Note3 { get; set; }
    public string Tag { get; set; }
    /// <summary>When true this item is a note row (a piece of text) rather than a song, and its text lives in
    /// <see cref="Note1"/>. Default off, so the existing presets and code paths are unchanged.</summary>
    public bool IsNoteRow { get; set; }
    /// <summary>Size of a note row's text on the lyrics playback screen; <c>1</c> keeps the base size.</summary>
    public double NoteRowScale { get; set; }
    /// <summary>When true the song never plays. Default off, so existing presets are unchanged.</summary>
    public bool NoPlayback { get; set; }
    /// <summary>Per-song <see cref="SongLoop"/>s (none when not set).</summary>
    public List<SongLoop> Loops { get; set; }
    /// <summary>Locator marker of the song end, null when not set.</summary>
    public int? LengthMarker { get; set; }
    /// <summary>Song length in seconds, null when not set.</summary>
    public int? LengthSeconds { get; set; }
    /// <summary>When true the song stops at its end instead of continuing to the next song, unless the next song is an autoplay target.</summary>
    public bool StopAtEnd { get; set; }

    /// <summary>
    /// Song is a struct, so default(Song) skips this constructor: Id stays Guid.Empty and the
    /// arrays and Loops stay null. Only instances built through a constructor get these defaults.
    /// </summary>
    public Song()
    {
        Id = Guid.NewGuid();
        Name = string.Empty;
        Marker = 1;
        Enabled = true;
        Autoplay = false;
        Note1 = Array.Empty<byte>();
        Note2 = Array.Empty<byte>();
        Note3 = Array.Empty<byte>();
        Tag = string.Empty;
        NoteRowScale = 1.0;
        Loops = new List<SongLoop>();
    }

    public Song(string name, int marker)
        : this()
    {
        Name = name;
        Marker = marker;
    }

    /// <summary>
    /// The locator a song is held out to. null when the song is not held out: no playback, no length marker, or the
    /// length marker is the song's own marker.
    /// </summary>
    [JsonIgnore]
    public readonly int? LengthEndMarker => NoPlayback || LengthMarker is not { } marker || marker == Marker ? null : marker;

    /// <summary>
    /// Every locator the song holds by itself: the song end marker and the set ends of the loops bounded by
    /// <see cref="LoopBounds.Locator"/>.
    /// </summary>
    [JsonIgnore]
    public readonly IReadOnlyList<int> HeldLocators
    {
        get
        {
            List<int> markers = new List<int>();
            if (LengthEndMarker is { } end)
            {
                markers.Add(end);
            }

            foreach (SongLoop loop in Loops)
            {
                // Only loops bounded by locators hold markers; loops with other bounds are
                // skipped.
                if (loop.Bounds != LoopBounds.Locator)
                {
                    continue;
                }

                // Each end is checked on its own because a punch-in may have only one side set.
                // Unset (0) is never reported. The list is not deduplicated, so a locator shared
                // by the song end and a loop end appears twice.
                if (loop.Start != SongLoop.Unset)
                {
                    markers.Add(loop.Start);
                }

                if (loop.End != SongLoop.Unset)
                {
                    markers.Add(loop.End);
                }
            }

            return markers;
        }
    }

    /// <summary>Whether the song has a length to stop at: an end locator or a stated length.</summary>
    [JsonIgnore]
    public readonly bool HasDuration => LengthEndMarker is not null || LengthSeconds is not null;

    /// <summary>Whether this song runs on into <paramref name="next"/>: it is held out to that song's marker, and either does not stop at its end or the next song autoplays and plays.</summary>
    public readonly bool RunsInto(Song next) =>
        // A note row has no position of its own, so nothing is held out into it and nothing holds for it.
        !IsNoteRow && !next.IsNoteRow && LengthEndMarker == next.Marker && (!StopAtEnd || (next.Autoplay && !next.NoPlayback));

    /// <summary>The note text at <paramref name="index"/> (0&nbsp;=&nbsp;Note&nbsp;1, 1&nbsp;=&nbsp;Note&nbsp;2,
    /// 2&nbsp;=&nbsp;Note&nbsp;3), so every place that handles the three fields alike can loop instead of naming each.</summary>
    public readonly byte[] NoteData(int index) => index switch
    {
        0 => Note1,
        1 => Note2,
        _ => Note3,
    };

    /// <summary>Sets the note text at <paramref name="index"/>; see <see cref="NoteData"/>.</summary>
    public void SetNoteData(int index, byte[] value)
    {
        // Any index other than 0 or 1 writes Note3, matching NoteData. This mutates the struct, so
        // calling it on a copy such as a list element changes only the copy.
        switch (index)
        {
            case 0:
                Note1 = value;
                break;
            case 1:
                Note2 = value;
                break;
            default:
                Note3 = value;
                break;
        }
    }

    /// <summary>Formats a song length for the line in the song list: mm:ss, or h:mm:ss once an hour is reached.</summary>
    public static string FormatLength(int seconds)
    {
        // Negative input clamps to zero. Examples: 187 gives "3:07", 3723 gives "1:02:03", and -5
        // gives "0:00".
        int s = Math.Max(0, seconds);
        return s < 3600
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", s / 60, s % 60)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", s / 3600, (s % 3600) / 60, s % 60);
    }

    /// <summary>Reads a song length from the line in the song list: m:ss, h:mm:ss, or a plain number of minutes. null when it is not a length.</summary>
    public static int? ParseLength(string text)
    {
        int v, m, h;
        string s = (text ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            return null;
        }

        // Worked values: "3:07" is 187, "4" is 240 (plain minutes), and "1:02:03" is 3723. Seconds
        // and the middle minutes must be under 60, and more than two colons yields null.
        string[] p = s.Split(':');
        return p.Length == 2 && TryParseDigits(p[0], out m) && TryParseDigits(p[1], out v) && m >= 0 && v >= 0 && v < 60 ? (m * 60) + v
            : p.Length == 1 && TryParseDigits(p[0], out m) && m >= 0 ? m * 60
            : p.Length == 3 && TryParseDigits(p[0], out h) && TryParseDigits(p[1], out m) && TryParseDigits(p[2], out v) && h >= 0 && m >= 0 && m < 60 && v >= 0 && v < 60 ? ((h * 60) + m) * 60 + v
            : null;
    }

    /// <summary>Field-by-field equality: the note arrays compare by content and the loops in order.</summary>
    public readonly bool Equals(Song other) =>
        Id == other.Id
        && Name == other.Name
        && Marker == other.Marker
        && Enabled == other.Enabled
        && Autoplay == other.Autoplay
        && Note1.AsSpan().SequenceEqual(other.Note1)
        && Note2.AsSpan().SequenceEqual(other.Note2)
        && Note3.AsSpan().SequenceEqual(other.Note3)
        && Tag == other.Tag
        && IsNoteRow == other.IsNoteRow
        && NoteRowScale.Equals(other.NoteRowScale)
        && NoPlayback == other.NoPlayback
        && Loops.SequenceEqual(other.Loops)
        && LengthMarker == other.LengthMarker
        && LengthSeconds == other.LengthSeconds
        && StopAtEnd == other.StopAtEnd;

    public override readonly bool Equals(object? obj) => obj is Song s && Equals(s);

    /// <summary>
    /// Hashes by Id only. This agrees with Equals, because equal songs always share an Id.
    /// </summary>
    public override readonly int GetHashCode() => Id.GetHashCode();

    public static bool operator ==(Song a, Song b) => a.Equals(b);

    public static bool operator !=(Song a, Song b) => !a.Equals(b);

    /// <summary>A duplicate that shares nothing with this song: the row gets its own identity and its own text
    /// and loop arrays, so editing the copy can never change the original. The arrays are byte copies, so they are cloned;
    /// the loops are structs in a fresh list, so copying the list copies them.</summary>
    public readonly Song CopyWithNewId() => this with
    {
        Id = Guid.NewGuid(),
        Note1 = (byte[])Note1.Clone(),
        Note2 = (byte[])Note2.Clone(),
        Note3 = (byte[])Note3.Clone(),
        Loops = new List<SongLoop>(Loops),
    };

    /// <summary>
    /// Each part is trimmed, so spaces around a colon are accepted. NumberStyles.None rejects
    /// signs, decimals and group separators.
    /// </summary>
    internal static bool TryParseDigits(string s, out int v) => int.TryParse(s.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out v);
}

/// <summary>Reads and writes a Song. Missing fields keep their defaults; a missing or invalid id gets a new one.</summary>
internal sealed class SongConverter : JsonConverter<Song>
{
    public override Song Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        if (reader.TokenType is not JsonTokenType.StartObject)
        {
            throw new JsonException("Expected a Song object.");
        }

        // Starts from the constructor defaults, so any field the JSON omits keeps them.
        Song s = new Song();
        string? legacyNotes = null;
        LengthMode? lengthMode = null;
        // ReadGuid already replaces an unreadable id; this flag covers the id being absent
        // altogether.
        bool hasId = false;
        while (reader.Read() && reader.TokenType is not JsonTokenType.EndObject)
        {
            if (reader.TokenType is not JsonTokenType.PropertyName)
            {
                continue;
            }

            string name = reader.GetString()!;
            // A truncated document ends the loop and returns what was read so far.
            if (!reader.Read())
            {
                break;
            }

            switch (name)
            {
                case "id":
                    s.Id = ReadGuid(ref reader);
                    hasId = true;
                    break;
                case "name":
                    s.Name = reader.GetString() ?? string.Empty;
                    break;
                case "marker":
                    s.Marker = reader.GetInt32();
                    break;
                case "enabled":
                    s.Enabled = reader.GetBoolean();
                    break;
                case "autoplay":
                    s.Autoplay = reader.GetBoolean();
                    break;
                case "note1":
                    s.Note1 = ReadBytes(ref reader);
                    break;
                case "note2":
                    s.Note2 = ReadBytes(ref reader);
                    break;
                case "note3":
                    s.Note3 = ReadBytes(ref reader);
                    break;
                // Kept until the end because "note1" may come after it in the file; the upgrade
                // applies only when note1 is still empty.
                case "notes":  // old format, upgraded below
                    legacyNotes = reader.GetString();
                    break;
                case "tag":
                    s.Tag = reader.GetString() ?? string.Empty;
                    break;
                case "isNoteRow":
                    s.IsNoteRow = reader.GetBoolean();
                    break;
                case "noteRowScale":
                    s.NoteRowScale = reader.GetDouble();
                    break;
                case "noPlayback":
                    s.NoPlayback = reader.GetBoolean();
                    break;
                case "loops":
                    // An explicit null list becomes an empty one, so Loops is never null after
                    // reading.
                    s.Loops = JsonSerializer.Deserialize<List<SongLoop>>(ref reader, options) ?? new List<SongLoop>();
                    break;
                case "lengthMode":
                    // Old field; applied to the length fields below.
                    lengthMode = JsonSerializer.Deserialize<LengthMode>(ref reader, options);
                    break;
                case "lengthMarker":
                    s.LengthMarker = reader.TokenType is JsonTokenType.Null ? null : reader.GetInt32();
                    break;
                case "lengthSeconds":
                    s.LengthSeconds = reader.TokenType is JsonTokenType.Null ? null : reader.GetInt32();
                    break;
                case "stopAtEnd":
                    s.StopAtEnd = reader.GetBoolean();
                    break;
                default:
                    // Skip steps over the whole value, including nested objects and arrays.
                    reader.Skip();
                    break;
            }
        }

        if (!hasId)
        {
            s.Id = Guid.NewGuid();  // legacy entries that never had one
        }

        // Mode None has no length at all; mode Manual has no length marker.
        if (lengthMode == LengthMode.None)
        {
            s.LengthMarker = null;
            s.LengthSeconds = null;
            s.StopAtEnd = false;
        }
        else if (lengthMode == LengthMode.Manual)
        {
            s.LengthMarker = null;
        }

        // Runs after the loop, so property order in the file does not matter.
        if (s.Note1.Length == 0 && !string.IsNullOrEmpty(legacyNotes))
        {
            s.Note1 = NoteRtf.FromPlainText(legacyNotes);
        }

        return s;
    }

    private static Guid ReadGuid(ref Utf8JsonReader reader)
    {
        string? s = reader.GetString();
        return s is not null && Guid.TryParse(s, out Guid id) ? id : Guid.NewGuid();
    }

    private static byte[] ReadBytes(ref Utf8JsonReader reader)
    {
        // Null and invalid base64 both give an empty array, so the note fields are never null
        // after a read.
        if (reader.TokenType is JsonTokenType.Null)
        {
            return Array.Empty<byte>();
        }

        return reader.TryGetBytesFromBase64(out byte[]? bytes) ? bytes : Array.Empty<byte>();
    }

    public override void Write(Utf8JsonWriter writer, Song song, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Written upper case in "D" form; ReadGuid accepts any case.
        writer.WriteString("id", song.Id.ToString("D").ToUpperInvariant());
        writer.WriteString("name", song.Name);
        writer.WriteNumber("marker", song.Marker);
        writer.WriteBoolean("enabled", song.Enabled);
        writer.WriteBoolean("autoplay", song.Autoplay);
        writer.WriteBase64String("note1", song.Note1);
        writer.WriteBase64String("note2", song.Note2);
        writer.WriteBase64String("note3", song.Note3);
        writer.WriteString("tag", song.Tag);
        writer.WriteBoolean("isNoteRow", song.IsNoteRow);
        writer.WriteNumber("noteRowScale", song.NoteRowScale);
        writer.WriteBoolean("noPlayback", song.NoPlayback);
        writer.WritePropertyName("loops");
        JsonSerializer.Serialize(writer, song.Loops, options);
        // The length fields are omitted when null, and "lengthMode" is never written. The old-mode
        // upgrade therefore only applies to files that still carry that field.
        if (song.LengthMarker is { } lm)
        {
            writer.WriteNumber("lengthMarker", lm);
        }

        if (song.LengthSeconds is { } ls)
        {
            writer.WriteNumber("lengthSeconds", ls);
        }

        writer.WriteBoolean("stopAtEnd", song.StopAtEnd);
        writer.WriteEndObject();
    }
}
