namespace Quavenia.Simulation;

/// <summary>Converts variable client-side elapsed time into bounded fixed simulation ticks.</summary>
public sealed class FixedStepAccumulator
{
    private const long MicrosecondsPerSecond = 1_000_000;

    private readonly int _simulationHz;
    private long _scaledRemainder;

    /// <summary>Creates an accumulator for the configured simulation frequency.</summary>
    /// <param name="simulationHz">Simulation frequency in ticks per second.</param>
    /// <exception cref="ArgumentOutOfRangeException">The frequency is outside the supported range.</exception>
    public FixedStepAccumulator(int simulationHz)
    {
        // The upper bound keeps the per-update multiply small. Overflow still throws an
        // OverflowException through the checked add.
        if (simulationHz is < 1 or > 1_000)
        {
            throw new ArgumentOutOfRangeException(nameof(simulationHz));
        }

        _simulationHz = simulationHz;
    }

    /// <summary>Gets complete ticks accumulated but not yet consumed.</summary>
    public long PendingTicks => _scaledRemainder / MicrosecondsPerSecond;

    /// <summary>Gets the fractional tick remainder in millionths of a tick.</summary>
    public long SubTickRemainder => _scaledRemainder % MicrosecondsPerSecond;

    /// <summary>
    /// Adds elapsed time and returns the bounded number of complete ticks the caller should run.
    /// </summary>
    /// <param name="elapsedMicroseconds">Elapsed time since the previous update.</param>
    /// <param name="maximumTicks">Maximum ticks permitted during one update.</param>
    /// <returns>The number of complete ticks to run now.</returns>
    /// <exception cref="ArgumentOutOfRangeException">An argument is negative or unsupported.</exception>
    /// <remarks>
    /// The bounded accumulator retains the full backlog. Callers must continue updating until
    /// <see cref="PendingTicks"/> is below their intended per-update limit.
    /// </remarks>
    public int ConsumeElapsedMicroseconds(long elapsedMicroseconds, int maximumTicks)
    {
        if (elapsedMicroseconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(elapsedMicroseconds));
        }

        if (maximumTicks < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumTicks));
        }

        // The remainder is stored in millionths of a tick. For example, at 60 Hz, 20,000 µs adds
        // 1,200,000, which is 1 tick with 200,000 left over.
        _scaledRemainder = checked(_scaledRemainder + elapsedMicroseconds * _simulationHz);
        long completeTicks = _scaledRemainder / MicrosecondsPerSecond;
        // The result is at most maximumTicks, so the int cast cannot truncate.
        var bounded = (int)Math.Min(completeTicks, maximumTicks);
        // Only the ticks returned are removed. Any excess stays as backlog and is returned by
        // later updates.
        _scaledRemainder -= bounded * MicrosecondsPerSecond;
        return bounded;
    }
}
