using Quavenia.Domain;

namespace Quavenia.Simulation.Realms;

/// <summary>
/// A lava realm's surface: a <see cref="RisingHazard"/> plane over a field of <see cref="LavaPool"/> patches spread
/// across evenly sized lanes. The plane lifts each pool's surface above its resting height, and while it is damaging
/// it hurts players standing inside a pool.
/// </summary>
public sealed class MoltenSurface
{
    private readonly RisingHazardSettings _s;

    /// <param name="settings">Realm-scaled plane settings</param>
    /// <param name="seed">The realm's own salt</param>
    /// <param name="minXTile">Pool field west edge</param>
    /// <param name="maxXTile">Pool field east edge</param>
    /// <param name="floorYMilliAtTile">Terrain resting height (milli-tiles) at a tile X</param>
    public MoltenSurface(RisingHazardSettings settings, string seed, long minXTile, long maxXTile, Func<long, long> floorYMilliAtTile)
    {
        _s = settings;
        Plane = new RisingHazard(settings, seed);
        var stream = new DrawStream(seed + "|pools");
        var pools = new List<LavaPool>();
        // Inclusive span: a field from -2000 to 2000 holds 4001 tiles, so with 4 pools each lane
        // is 1000 tiles.
        long span = maxXTile - minXTile + 1;
        for (int i = 0; i < settings.Pools; i++)
        {
            int width = settings.PoolMinWidthTiles + stream.Next(settings.PoolMaxWidthTiles - settings.PoolMinWidthTiles + 1);
            // Evenly-spaced jittered lanes.
            long lane = span / settings.Pools;
            // The jitter keeps a pool inside its own lane when the lane is wider than the pool;
            // with a lane no wider than the pool the jitter is zero and the pool may run into the
            // next lane.
            long x = minXTile + (long)i * lane + stream.Next((int)Math.Max(1, lane - width));
            // Bounds are stored in milli-tiles, and the resting height is sampled at the pool's
            // middle tile, so a pool from tile 100 of width 6 reads the floor at tile 103.
            pools.Add(new LavaPool(x * 1000, (x + width) * 1000, floorYMilliAtTile(x + width / 2)));
        }
        Pools = pools;
    }

    /// <summary>The shared plane.</summary>
    public RisingHazard Plane { get; }

    /// <summary>The lava pool patches.</summary>
    public IReadOnlyList<LavaPool> Pools { get; }

    /// <summary>A pool's own current surface (resting − plane rise).</summary>
    public long LavaSurfaceY(LavaPool pool) => pool.FloorYMilli - Plane.RiseMilliTiles;

    /// <summary>One server tick of the plane.</summary>
    public void Advance() => Plane.Advance();

    /// <summary>The plane's verdict for one player.</summary>
    public HazardEffect EffectOn(PlayerProbe player)
    {
        // While telegraphing, a warning reaches players within 20 tiles of any pool, whatever
        // their height.
        if (Plane.Phase == HazardPhase.Telegraph && Pools.Any(p => player.XMilli >= p.MinXMilli - 20000 && player.XMilli <= p.MaxXMilli + 20000))
            return new HazardEffect(player.Id, "molten_surge", 0, 0, 0, true);
        // No damage outside the damaging phases; a null verdict lets the caller fall through to
        // the next hazard.
        if (!Plane.Damaging) return null;
        foreach (var pool in Pools)
            if (player.XMilli >= pool.MinXMilli && player.XMilli <= pool.MaxXMilli && player.YMilli > LavaSurfaceY(pool) && player.YMilli <= pool.FloorYMilli + 4000)
                return new HazardEffect(player.Id, "molten_surge", _s.DamagePerSecond, 0, -60, false);
        return null;
    }
}
