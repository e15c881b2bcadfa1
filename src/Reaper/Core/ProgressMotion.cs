using System;
using System.Diagnostics;

namespace VelteVo.Reaper.Core;

/// <summary>
/// How far a glide has carried through its course — a held rate that eases off from the moment it was read, then
/// keeps its drift, finding the fraction at any moment along it.
/// </summary>
public readonly record struct ProgressMotion(
    Guid Song,
    double Fraction,
    long ReadAt,
    double Rate,
    double PerSecond,
    long RunUntil)
{
    public const double Coast = 0.25;
    public const double Settle = 0.2;

    public static long CoastTicks => (long)(Coast * Stopwatch.Frequency);

    public static ProgressMotion From(Guid song, double fraction, long readAt, double rate, double perSecond) =>
        new(song, fraction, readAt, rate, perSecond, readAt + CoastTicks);

    /// <summary>
    /// How far through the song the motion has carried it by <paramref name="timestamp"/> — the fraction it was read
    /// at, advanced at its rate over the ease, then at its drift.
    /// </summary>
    public double FractionAt(long timestamp)
    {
        // Elapsed time stops growing at RunUntil, and a timestamp before ReadAt counts as zero.
        double ran = Math.Max((double)(Math.Min(timestamp, RunUntil) - ReadAt) / Stopwatch.Frequency, 0);
        double eased = Math.Min(ran, Settle);
        // For example, with Fraction 0.5, Rate 0.1 and PerSecond 0.02, at 0.25 s the result is 0.5
        // + 0.1 × 0.2 + 0.02 × 0.05 = 0.521, clamped to [0, 1].
        return Math.Clamp(Fraction + Rate * eased + PerSecond * (ran - eased), 0, 1);
    }
}
