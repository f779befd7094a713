using Quavenia.Domain;

namespace Quavenia.Simulation.Realms;

/// <summary>A generic Calm→Telegraph→Rise→Peak→Drain cycle, in whole milli-tiles.
/// The Flash Flood is one instance; a Lava Flow or Tide is just different numbers.</summary>
public sealed class RisingHazard
{
    private readonly RisingHazardSettings _s;
    private readonly DrawStream _stream;
    private int _ticksLeft;

    public RisingHazard(RisingHazardSettings settings, string seed)
    {
        _s = settings;
        _stream = new DrawStream(seed);
        Phase = HazardPhase.Calm;
        _ticksLeft = _s.CalmMinTicks + _stream.Next(_s.CalmMaxTicks - _s.CalmMinTicks + 1);
    }

    public HazardPhase Phase { get; private set; }
    public int TicksLeftInPhase => _ticksLeft;
    public long Cycles { get; private set; }

    /// <summary>Added to the rest level to get the surface: Rise climbs to the peak, Drain
    /// recedes back to zero.</summary>
    public long RiseMilliTiles { get; private set; }

    public bool Damaging => Phase is HazardPhase.Rise or HazardPhase.Peak or HazardPhase.Drain && RiseMilliTiles > 0;

    public void Advance()
    {
        // The step is rounded up so Rise reaches the peak within RiseTicks. With a peak of 1000
        // and 3 ticks, each step is 334, and Min clamps the third step to 1000.
        if (Phase == HazardPhase.Rise) RiseMilliTiles = Math.Min(_s.PeakHeightMilliTiles, RiseMilliTiles + (long)Math.Ceiling((double)_s.PeakHeightMilliTiles / _s.RiseTicks));
        else if (Phase == HazardPhase.Drain) RiseMilliTiles = Math.Max(0, RiseMilliTiles - (long)Math.Ceiling((double)_s.PeakHeightMilliTiles / _s.DrainTicks));

        if (--_ticksLeft > 0) return;
        switch (Phase)
        {
            case HazardPhase.Calm: Phase = HazardPhase.Telegraph; _ticksLeft = _s.TelegraphTicks; break;
            case HazardPhase.Telegraph: Phase = HazardPhase.Rise; _ticksLeft = _s.RiseTicks; break;
            // Rise snaps to the full peak height here, so Peak always holds the exact height
            // whatever the stepping left.
            case HazardPhase.Rise: Phase = HazardPhase.Peak; _ticksLeft = _s.PeakTicks; RiseMilliTiles = _s.PeakHeightMilliTiles; break;
            case HazardPhase.Peak: Phase = HazardPhase.Drain; _ticksLeft = _s.DrainTicks; break;
            // Drain lands here, and the rise is reset to 0 even if rounding left a remainder. Each
            // finished cycle draws a fresh calm length in the range CalmMinTicks to CalmMaxTicks
            // inclusive.
            default: Phase = HazardPhase.Calm; RiseMilliTiles = 0; Cycles++; _ticksLeft = _s.CalmMinTicks + _stream.Next(_s.CalmMaxTicks - _s.CalmMinTicks + 1); break;
        }
    }
}

/// <summary>The Flash Flood in particular: the water line is a rising plane floating over
/// the whole canyon, and any player whose feet are below it (in water) is handed a
/// periodic drowning tick until they climb above it. Telegraphed — a warning, no
/// damage — before it rises.</summary>
public sealed class FlashFlood
{
    private readonly RisingHazardSettings _s;
    private readonly Dictionary<string, int> _submergedTicks = new();

    public FlashFlood(RisingHazardSettings settings, string seed, long restingWaterYMilli)
    {
        _s = settings;
        Plane = new RisingHazard(settings, seed);
        RestingWaterYMilli = restingWaterYMilli;
    }

    public RisingHazard Plane { get; }
    public long RestingWaterYMilli { get; }

    /// <summary>The water's surface Y, rising as Rise/Peak progress — a plane over every level.</summary>
    public long SurfaceYMilli => RestingWaterYMilli - Plane.RiseMilliTiles;

    public void Advance() => Plane.Advance();

    public HazardEffect? EffectOn(PlayerProbe player)
    {
        // Telegraph: a 10s on-screen warning, no penalty yet.
        if (Plane.Phase == HazardPhase.Telegraph) return new HazardEffect(player.Id, "flash_flood", 0, 0, 0, true);
        // Y grows downward, so a larger Y is deeper and "below the surface" means YMilli greater
        // than SurfaceYMilli. Outside Rise, Peak and Drain, or once the rise is zero, nobody
        // counts as submerged.
        var submerged = Plane.Damaging && player.YMilli > SurfaceYMilli;   // Y grows downward
        // Leaving the water resets the count, so the grace period starts over on every new
        // submersion.
        var ticks = submerged ? _submergedTicks.GetValueOrDefault(player.Id) + 1 : 0;
        if (submerged) _submergedTicks[player.Id] = ticks; else _submergedTicks.Remove(player.Id);
        // Damage starts only once a player has been under for more than GraceTicks ticks in a row.
        return submerged ? new HazardEffect(player.Id, "flash_flood", ticks > _s.GraceTicks ? _s.DamagePerSecond : 0, 0, -40, false) : null;
    }

    /// <summary>
    /// Drops a departed player's counter so the dictionary does not keep stale ids.
    /// </summary>
    public void Forget(string playerId) => _submergedTicks.Remove(playerId);
}
