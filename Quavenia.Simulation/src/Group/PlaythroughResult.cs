/*
 * Holds one encounter run's tick count, hit and dodge counts and per-tick timings, and reports
 * nearest-rank percentiles of those timings.
 */
namespace Quavenia.Simulation.Group;

public sealed record PlaythroughResult(
    BrokenMineEncounter Encounter,
    long Ticks,
    int Hits,
    int Dodges,
    IReadOnlyList<double> TickMicroseconds)
{
    /// <summary>
    /// Sorts the timings on each call and picks index ceil(count × fraction) − 1, clamped to the
    /// list. With 10 samples, 0.9 gives index 8, the ninth smallest.
    /// </summary>
    public double Percentile(double fraction) =>
        TickMicroseconds.Count == 0
            ? 0
            : TickMicroseconds.OrderBy(v => v).ElementAt(
                Math.Max(0, Math.Min(TickMicroseconds.Count - 1,
                    (int)Math.Ceiling(TickMicroseconds.Count * fraction) - 1)));
}
