using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteVo;

/// <summary>
/// The JSON codec for show files and their sidecars: property names are
/// matched exactly as written, GUIDs are written upper-case, and enums decode
/// leniently, so a value this build doesn't know falls back instead of failing
/// the whole load.
/// </summary>
internal static class ShowJson
{
    /// <summary>
    /// One shared instance. System.Text.Json locks options on first use, so they can't be changed
    /// afterwards.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = Build();

    /// <summary>
    /// With no naming policy, a property without JsonPropertyName is written in its C# casing and
    /// must be read in that exact casing. Quoted numbers, trailing commas and comments are
    /// rejected.
    /// </summary>
    private static JsonSerializerOptions Build() => new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = false,
        WriteIndented = false,
        NumberHandling = JsonNumberHandling.Strict,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new UpperCaseGuidConverter(), new TolerantEnumConverterFactory() }
    };

    /// <summary>
    /// Throws JsonException on malformed input. A top-level JSON null gives null.
    /// </summary>
    internal static T? Read<T>(byte[] utf8) => JsonSerializer.Deserialize<T>(utf8, Options);
    internal static byte[] Write<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
}

/// <summary>A <see cref="Guid"/> as an upper-case "D" string.</summary>
internal sealed class UpperCaseGuidConverter : JsonConverter<Guid>
{
    /// <summary>
    /// Guid.Parse accepts either case, so lower-case GUIDs still read. A JSON null reads as
    /// Guid.Empty, and a non-GUID string throws FormatException.
    /// </summary>
    public override Guid Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => Guid.Parse(reader.GetString() ?? Guid.Empty.ToString());
    public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString("D").ToUpperInvariant());
    public override Guid ReadAsPropertyName(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => Guid.Parse(reader.GetString() ?? Guid.Empty.ToString());
    public override void WriteAsPropertyName(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options) => writer.WritePropertyName(value.ToString("D").ToUpperInvariant());
}

/// <summary>
/// Covers every enum the model stores, including enums used as
/// <b>dictionary keys</b>.
/// </summary>
internal sealed class TolerantEnumConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type type) => type.IsEnum;
    public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(TolerantEnumConverter<>).MakeGenericType(type))!;
}

internal sealed class TolerantEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    // Writes the camelCase form of each member name and reads any casing of it.
    private static readonly Dictionary<T, string> ToRaw = BuildToRaw();
    /// <summary>
    /// Member names that differ only in case would collide here, making ToDictionary throw when the
    /// type initializes.
    /// </summary>
    private static readonly Dictionary<string, T> FromRaw = ToRaw.ToDictionary(p => p.Value, p => p.Key, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enum.GetValues sorts by unsigned value, so this is the member with the smallest such value,
    /// not the first one declared. An enum with no members gets default(T).
    /// </summary>
    private static readonly T Fallback = Enum.GetValues<T>().FirstOrDefault();

    private static Dictionary<T, string> BuildToRaw()
    {
        var map = new Dictionary<T, string>();
        foreach (var v in Enum.GetValues<T>())
        {
            var pascal = v.ToString();
            // "LowCut" becomes "lowCut".
            map[v] = pascal.Length == 0 ? pascal : char.ToLowerInvariant(pascal[0]) + pascal[1..];
        }
        return map;
    }

    public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // A number token, such as an enum stored as an integer, also reads as Fallback.
        if (reader.TokenType != JsonTokenType.String) return Fallback; // an unknown nested shape
        var s = reader.GetString();
        return s != null && FromRaw.TryGetValue(s, out var v) ? v : Fallback;
    }
    /// <summary>
    /// A value with no named member, such as a flag combination, is written with ToString and reads
    /// back as Fallback.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteStringValue(ToRaw.TryGetValue(value, out var raw) ? raw : value.ToString());
    public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // Unknown keys all collapse onto Fallback, so they can collide with each other and with a
        // real Fallback key.
        var s = reader.GetString();
        return s != null && FromRaw.TryGetValue(s, out var v) ? v : Fallback; // an unknown key maps to the fallback
    }
    public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WritePropertyName(ToRaw.TryGetValue(value, out var raw) ? raw : value.ToString());
}
