using Quavenia.Domain;

namespace Quavenia.World.Generation;

/// <summary>
/// Deterministic integer lattice noise. No floats, no cross-node libm
/// divergence: every value derives from a SplitMix64 finalizer over
/// (seed, salt, lattice coordinates), interpolated with fixed-point
/// smoothstep. Octaves compose into the 0..65536 field that drives
/// band edges and ore weights.
/// </summary>
public static class FixedNoise
{
    /// <summary>
    /// 65536 stands for 1.0 in the 16.16 fixed-point values below.
    /// </summary>
    public const int One = 65536;

    public static ulong Mix(ulong value)
    {
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }

    public static ulong Hash(ulong seed, ulong salt, long x, long y = 0)
    {
        var value = Mix(seed ^ (salt * 0x9E3779B97F4A7C15UL));
        value = Mix(value ^ unchecked((ulong)x));
        // The y coordinate is multiplied by an odd constant before mixing, so rows spread apart
        // instead of lining up with x.
        return Mix(value ^ unchecked((ulong)(y * unchecked((long)0xD6E8FEB86659FD93UL))));
    }

    public static int Range(ulong seed, ulong salt, long x, int bound, long y = 0)
        => bound <= 0 ? 0 : (int)(Hash(seed, salt, x, y) % (ulong)bound);

    // Z(f) = f²(3 − 2f), with f in 0..One: all in 64-bit, no overflow
    // below 2^47 per term.
    private static long Fade(long f) => f * f / One * (3 * One - 2 * f) / One;

    private static long Lerp(long a, long b, long t) => a + (b - a) * t / One;

    private static long Lattice(ulong seed, ulong salt, long x, long y)
        => (long)(Hash(seed, salt, x, y) & 0xFFFF);

    /// <summary>1D value noise, period in tiles, 0..65536.</summary>
    public static int Value1(ulong seed, ulong salt, long x, int period)
    {
        var ix = WorldGeometry.FloorDiv(x, period);
        // The fraction inside a cell in fixed point; for example x = 5, period 8 gives 40960,
        // which is 0.625.
        var f = (x - ix * period) * One / period;
        var t = Fade(f);
        return (int)Lerp(Lattice(seed, salt, ix, 0), Lattice(seed, salt, ix + 1, 0), t);
    }

    /// <summary>2D value noise.</summary>
    public static int Value2(
        ulong seed, ulong salt, long x, long y, int periodX, int periodY)
    {
        var ix = WorldGeometry.FloorDiv(x, periodX);
        var iy = WorldGeometry.FloorDiv(y, periodY);
        var fx = Fade((x - ix * periodX) * One / periodX);
        var fy = Fade((y - iy * periodY) * One / periodY);
        var top = Lerp(
            Lattice(seed, salt, ix, iy), Lattice(seed, salt, ix + 1, iy), fx);
        var bottom = Lerp(
            Lattice(seed, salt, ix, iy + 1), Lattice(seed, salt, ix + 1, iy + 1), fx);
        return (int)Lerp(top, bottom, fy);
    }

    /// <summary>
    /// 1D fractal field in 0..65536: octaves from <paramref name="period"/>
    /// halving, each weighted half the previous; output is the normalized average.
    /// </summary>
    public static int Fractal1(
        ulong seed, ulong salt, long x, int period, int octaves)
    {
        long sum = 0;
        long weightSum = 0;
        // The first octave weighs 2^octaves and each later one half as much, so octaves must stay
        // below 31 or the shift overflows.
        long weight = 1 << octaves;
        for (var i = 0; i < octaves && period >= 1; i++)
        {
            sum += Value1(seed, salt + (ulong)i * 101, x, period) * weight;
            weightSum += weight;
            // Period shrinks but never below 1; octaves at period 1 still add weight and sample
            // only lattice points.
            period = Math.Max(1, period / 2);
            weight >>= 1;
        }
        // A weighted average, so the result stays within the lattice range; octaves = 0 leaves
        // weightSum at 0 and throws.
        return (int)(sum / weightSum);
    }

    /// <summary>2D fractal, the caves' connected swiss-cheese field.</summary>
    public static int Fractal2(
        ulong seed, ulong salt, long x, long y, int periodX, int periodY,
        int octaves)
    {
        long sum = 0;
        long weightSum = 0;
        long weight = 1 << octaves;
        for (var i = 0; i < octaves; i++)
        {
            sum += Value2(
                seed, salt + (ulong)i * 131,
                x, y,
                Math.Max(1, periodX >> i), Math.Max(1, periodY >> i)) * weight;
            weightSum += weight;
            weight >>= 1;
        }
        return (int)(sum / weightSum);
    }

    /// <summary>Centered field: -32768..32767, median ~0.</summary>
    public static int Centered(int value) => value - 32_768;
}
