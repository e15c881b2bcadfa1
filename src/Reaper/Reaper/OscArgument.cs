/*
 * Holds one OSC argument as a kind tag plus one payload field, with factories for the three
 * payload kinds, a numeric view and an invariant-culture text form that SendOsc uses when logging.
 */
using System.Globalization;

namespace VelteVo.Reaper.Reaper;

public readonly record struct OscArgument(OscArgument.Kinds Kind, int Int = 0, float Float = 0, string? String = null)
{
    public enum Kinds { Int, Float, String, True, False, Null }

    public static OscArgument OfInt(int v) => new(Kinds.Int, v, 0, null);
    public static OscArgument OfFloat(float v) => new(Kinds.Float, 0, v, null);
    public static OscArgument OfString(string v) => new(Kinds.String, 0, 0, v);

    /// <summary>
    /// Int and Float widen to double; every other kind, String included, gives null.
    /// </summary>
    public double? Double => Kind switch
    {
        Kinds.Int => Int,
        Kinds.Float => Float,
        _ => null,
    };

    public override string ToString() => Kind switch
    {
        Kinds.Int => Int.ToString(CultureInfo.InvariantCulture),
        Kinds.Float => Float.ToString(CultureInfo.InvariantCulture),
        Kinds.String => $"\"{String}\"",
        Kinds.True => "T",
        Kinds.False => "F",
        _ => "N",
    };
}
