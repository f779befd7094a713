namespace Quavenia.Simulation.Combat;

/// <summary>Integer tick arithmetic shared by the combat timelines and their display.</summary>
public static class CombatTicks
{
    /// <summary>
    /// Divides and rounds half up (toward positive infinity on a tie), so 21 / 2 gives 11 and
    /// -21 / 2 gives -10. The denominator must be positive.
    /// </summary>
    public static long DivideRoundHalfUp(long numerator, long denominator)
    {
        if (denominator <= 0) throw new ArgumentOutOfRangeException(nameof(denominator));
        long quotient = Math.DivRem(numerator, denominator, out long remainder);
        // The remainder takes the numerator's sign; folding it into 0..denominator-1 turns the
        // truncated quotient into the floor.
        if (remainder < 0) { quotient--; remainder += denominator; }
        return remainder * 2 >= denominator ? quotient + 1 : quotient;
    }

    /// <summary>A tick count as milliseconds at the given rate; 18 ticks at 30 Hz is 600 ms.</summary>
    public static double ToMilliseconds(int ticks, int simulationHz) => ticks * 1000.0 / simulationHz;
}
