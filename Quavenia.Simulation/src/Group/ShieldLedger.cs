/*
 * Holds one damage shield per target along with an expiry tick; an expired shield reads as zero
 * but is not deleted.
 */
using System;
using System.Collections.Generic;

namespace Quavenia.Simulation.Group;

public sealed class ShieldLedger
{
    private readonly Dictionary<string, (int Remaining, long ExpiresTick)> _shields = new(StringComparer.Ordinal);

    public int RemainingAt(string targetId, long tick) =>
        _shields.TryGetValue(targetId, out var s) && tick < s.ExpiresTick ? s.Remaining : 0;

    public void Apply(string targetId, int absorb, long tick, long expiresTick) =>
        _shields[targetId] = (Math.Max(RemainingAt(targetId, tick), absorb), expiresTick);

    /// <summary>Returns the damage that passes through and the amount absorbed.</summary>
    public (int PassThrough, int Absorbed) Absorb(string targetId, int damage, long tick)
    {
        if (damage <= 0) return (0, 0);
        var remaining = RemainingAt(targetId, tick);
        if (remaining <= 0) return (damage, 0);
        // With 30 remaining and 50 damage, 30 is absorbed and 20 passes through; the stored expiry
        // is left unchanged.
        var absorbed = Math.Min(remaining, damage);
        _shields[targetId] = (remaining - absorbed, _shields[targetId].ExpiresTick);
        return (damage - absorbed, absorbed);
    }

    public void Remove(string targetId) => _shields.Remove(targetId);
}
