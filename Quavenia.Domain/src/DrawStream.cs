using System.Security.Cryptography;
using System.Text;

namespace Quavenia.Domain;

/// <summary>
/// A deterministic source of bounded integer draws, ordered. Draw K of the same seed is
/// the same value on every machine.
/// </summary>
public sealed class DrawStream
{
    /// <summary>The seed string hashed for this stream.</summary>
    private readonly string seed;
    private long _counter;
    private byte[] _block;
    private int _used;

    public DrawStream(string seed)
    {
        this.seed = seed;
        // An empty block makes the first draw hash.
        _block = [];
    }

    private uint NextUInt()
    {
        if (_used + 4 > _block.Length)
        {
            // Each counter value hashes to a fresh 32-byte block, which serves eight draws.
            _block = SHA256.HashData(Encoding.UTF8.GetBytes($"{seed}|{_counter++}"));
            _used = 0;
        }

        uint value = BitConverter.ToUInt32(_block, _used);
        _used += 4;
        return value;
    }

    /// <summary>
    /// Draws from 0 to exclusiveMaximum minus one with no modulo bias.
    /// </summary>
    public int Next(int exclusiveMaximum)
    {
        if (exclusiveMaximum < 1) throw new ArgumentOutOfRangeException(nameof(exclusiveMaximum));

        // The limit is the largest multiple of exclusiveMaximum that fits, and samples at or above
        // it are redrawn. For 10 it is 4294967290, so each remainder comes from exactly 429496729
        // samples.
        uint limit = uint.MaxValue - (uint.MaxValue % (uint)exclusiveMaximum);
        uint sample;
        do { sample = NextUInt(); } while (sample >= limit);
        return (int)(sample % (uint)exclusiveMaximum);
    }

    /// <summary>Returns the index chosen against a list of positive integer weights.</summary>
    public int Weighted(IReadOnlyList<int> weights)
    {
        int total = weights.Sum();
        if (total < 1) throw new ArgumentException("Weights must sum to at least one.", nameof(weights));

        int pick = Next(total);
        for (int i = 0; i < weights.Count; i++)
        {
            // For weights [2,0,3] and pick 3, index 0 takes 2, and a zero weight is never chosen,
            // so index 2 is returned.
            if (pick < weights[i]) return i;
            pick -= weights[i];
        }
        return weights.Count - 1;
    }
}
