using System.Diagnostics;

namespace VelteVo.Jalmetec.Core;

/// <summary>
/// The progress line's motion through a song: the fraction read at a moment, a rate that eases
/// into the player's own speed, and how long it may run on past the last reading. Not readonly:
/// the store extends RunUntil on a copy when it lets the line coast.
/// </summary>
public record struct ProgressMotion(
    Guid Song,
    double Fraction,
    long ReadAt,
    double Rate,
    double PerSecond,
    long RunUntil)
{
    /// <summary>Seconds the line runs on past a reading.</summary>
    public const double Coast = 0.25;
    /// <summary>Seconds the corrected rate holds before the line moves at the player's speed.</summary>
    public const double Settle = 0.2;

    public static long CoastTicks => (long)(Coast * Stopwatch.Frequency);

    public static ProgressMotion From(Guid song, double fraction, long readAt, double rate, double perSecond) =>
        new(song, fraction, readAt, rate, perSecond, readAt + CoastTicks);

    /// <summary>The fraction at <paramref name="timestamp"/>: the reading advanced at the rate over
    /// the settle time, then at the player's speed, and no further than RunUntil.</summary>
    public readonly double FractionAt(long timestamp)
    {
        double ran = Math.Max((double)(Math.Min(timestamp, RunUntil) - ReadAt) / Stopwatch.Frequency, 0);
        double eased = Math.Min(ran, Settle);
        return Math.Clamp(Fraction + Rate * eased + PerSecond * (ran - eased), 0, 1);
    }
}
