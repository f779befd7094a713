/*
 * Simulates item drops in pixel space, keyed by Guid. Each Step lets the nearest accepting
 * collector pull a drop and reports those within pickup range, while other drops fall against the
 * solid and platform tile callbacks and come to rest on landing. A resting drop only checks the
 * pixel under it until Wake or a lost support frees it, and callers must Remove picked-up drops
 * themselves.
 */
namespace Quavenia.World;

public sealed class WorldDropSimulator
{
    public const float HalfSizePixels = 5f;
    public const float GravityPixelsPerSecondSquared = 800f;
    public const float MaximumFallPixelsPerSecond = 400f;
    public const float MagnetRadiusPixels = 84f;
    public const float PickupRadiusPixels = 14f;
    public const float PullSpeedPixelsPerSecond = 360f;
    public const int TilePixels = 16;

    public IReadOnlyCollection<WorldDrop> Drops
        => _drops.Values;
    public int Count => _drops.Count;
    public bool Contains(Guid id)
        => _drops.ContainsKey(id);

    public WorldDrop Add(
        Guid id,
        string item,
        int quantity,
        float x,
        float y,
        float velocityX = 0,
        float velocityY = 0,
        long pickupAfterTick = 0)
    {
        var drop = new WorldDrop(id, item, quantity, x, y,
            pickupAfterTick) {
            VelocityX = velocityX,
            VelocityY = velocityY
        };
        // A duplicate id replaces the existing drop rather than adding a second one.
        _drops[id] = drop;
        return drop;
    }

    public bool Remove(Guid id) => _drops.Remove(id);

    public static float TileCenterX(long tileX)
        => tileX * TilePixels + TilePixels / 2f;
    public static float TileCenterY(long tileY)
        => tileY * TilePixels + TilePixels / 2f;

    /// <summary>
    /// Wakes only drops touching or adjacent to a changed tile. Distant
    /// drops keep resting without any per-tick cost.
    /// </summary>
    public void Wake(long tileX, long tileY)
    {
        foreach (var drop in _drops.Values)
        {
            // The box reaches two tiles (32 px) each way from the changed tile's centre, so drops
            // on the tile, beside it or resting on top of it are released.
            if (drop.Resting
                && MathF.Abs(drop.X - TileCenterX(tileX)) <= TilePixels * 2f
                && MathF.Abs(drop.Y - TileCenterY(tileY)) <= TilePixels * 2f)
                drop.Resting = false;
        }
    }

    /// <summary>
    /// Steps every active drop. Returns drops that reached a collector
    /// within pickup range; callers remove them and credit
    /// <see cref="DropCollector.CharacterId"/>.
    /// </summary>
    public List<(WorldDrop Drop, Guid CharacterId)> Step(
        int simulationHz,
        long tick,
        Func<long, long, bool> solid,
        Func<long, long, bool> platform,
        IReadOnlyList<DropCollector> collectors)
    {
        ArgumentNullException.ThrowIfNull(solid);
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(collectors);
        if (simulationHz <= 0) throw new ArgumentOutOfRangeException(nameof(simulationHz));

        // Fixed step: at 60 Hz dt is 1/60 s, so each velocity below moves the drop by value/60 px
        // per tick.
        var dt = 1f / simulationHz;
        var pickups = new List<(WorldDrop, Guid)>();
        foreach (var drop in _drops.Values)
        {
            if (Nearest(drop, tick, collectors) is { } target)
            {
                drop.Resting = false;
                drop.Magnetized = true;
                var dx = target.X - drop.X;
                var dy = target.Y - drop.Y;
                var distance = MathF.Sqrt(dx * dx + dy * dy);
                // Picked-up drops are only reported; they stay in the dictionary, which must not
                // change during this loop.
                if (distance <= PickupRadiusPixels)
                {
                    pickups.Add((drop, target.CharacterId));
                    continue;
                }
                // Each tick closes 30% of the gap to a 360 px/s velocity aimed at the collector:
                // from rest, 108 px/s on the first tick, then 183.6 px/s.
                drop.VelocityX += (dx / distance * PullSpeedPixelsPerSecond
                                   - drop.VelocityX) * 0.3f;
                drop.VelocityY += (dy / distance * PullSpeedPixelsPerSecond
                                   - drop.VelocityY) * 0.3f;
                drop.X += drop.VelocityX * dt;
                drop.Y += drop.VelocityY * dt;
                continue;
            }

            // On leaving magnet range the drop keeps a quarter of its sideways speed and any
            // upward speed but loses downward speed, so it is not flung away.
            if (drop.Magnetized)
            {
                drop.Magnetized = false;
                drop.VelocityX *= 0.25f;
                drop.VelocityY = Math.Min(drop.VelocityY, 0);
            }
            if (drop.Resting)
            {
                // A resting drop stays put while the pixel just under its bottom edge is solid or
                // a platform; otherwise it falls again.
                if (Blocked(drop.X, drop.Y + HalfSizePixels + 0.5f,
                    solid, platform, landingOnPlatforms: true))
                    continue;
                drop.Resting = false;
            }
            Integrate(drop, dt, solid, platform);
        }
        return pickups;
    }

    private static DropCollector? Nearest(
        WorldDrop drop,
        long tick,
        IReadOnlyList<DropCollector> collectors)
    {
        // Before PickupAfterTick no collector may pull the drop, so it falls like any other.
        if (tick < drop.PickupAfterTick) return null;
        const float radiusSquared = MagnetRadiusPixels * MagnetRadiusPixels;
        DropCollector? best = null;
        var bestSquared = float.MaxValue;
        foreach (var collector in collectors)
        {
            var dx = collector.X - drop.X;
            var dy = collector.Y - drop.Y;
            var squared = dx * dx + dy * dy;
            // Strict less-than keeps the first collector on equal distances; collectors that
            // refuse the item are skipped, so a farther accepting one can win.
            if (squared <= radiusSquared && squared < bestSquared
                && collector.CanAccept(drop.Item))
            {
                best = collector;
                bestSquared = squared;
            }
        }
        return best;
    }

    private static void Integrate(
        WorldDrop drop,
        float dt,
        Func<long, long, bool> solid,
        Func<long, long, bool> platform)
    {
        // Lift drops that started inside collision to the top of that tile.
        for (var i = 0; i < 4
            && Blocked(drop.X, drop.Y, solid, platform, false); i++)
            drop.Y = FloorTile(drop.Y) * TilePixels
                - HalfSizePixels - 0.01f;

        // Gravity adds 800·dt (13.3 px/s at 60 Hz) each tick, capped at 400 px/s downward.
        drop.VelocityY = Math.Min(MaximumFallPixelsPerSecond,
            drop.VelocityY + GravityPixelsPerSecondSquared * dt);
        drop.VelocityX *= 0.96f;

        var x = drop.X + drop.VelocityX * dt;
        // The leading edge is half the drop's width ahead in its direction of travel; a hit stops
        // sideways motion without moving the drop.
        var leading = x + Math.Sign(drop.VelocityX) * HalfSizePixels;
        if (drop.VelocityX != 0
            && Blocked(leading, drop.Y, solid, platform, false))
            drop.VelocityX = 0;
        else drop.X = x;

        var y = drop.Y + drop.VelocityY * dt;
        if (drop.VelocityY > 0)
        {
            var bottom = y + HalfSizePixels;
            // Platforms catch the drop only if its bottom was at or above the top of the tile it
            // is entering, so a drop already inside a platform tile falls through.
            var wasAbove = drop.Y + HalfSizePixels
                <= FloorTile(bottom) * TilePixels + 0.01f;
            if (Blocked(drop.X, bottom, solid, platform, wasAbove))
            {
                var restY = FloorTile(bottom) * TilePixels - HalfSizePixels;
                // RestPositionDirty is raised when the resting spot moves by more than 0.01 px or
                // the drop newly comes to rest, not when it re-lands on the same spot.
                if (Math.Abs(restY - drop.Y) > 0.01f || !drop.Resting)
                    drop.RestPositionDirty = true;
                drop.Y = restY;
                drop.VelocityY = 0;
                drop.VelocityX = 0;
                drop.Resting = true;
                return;
            }
        }
        else if (Blocked(drop.X, y - HalfSizePixels, solid, platform, false))
        {
            drop.VelocityY = 0;
            return;
        }
        drop.Y = y;
    }

    private static bool Blocked(
        float x,
        float y,
        Func<long, long, bool> solid,
        Func<long, long, bool> platform,
        bool landingOnPlatforms)
    {
        var tx = FloorTile(x);
        var ty = FloorTile(y);
        // Solid tiles always block; platforms only when landing is tested, so they never stop
        // sideways or upward motion.
        return solid(tx, ty) || landingOnPlatforms && platform(tx, ty);
    }

    /// <summary>
    /// Floor rather than truncation keeps negative coordinates in the right tile: -1 px maps to
    /// tile -1, not 0.
    /// </summary>
    private static long FloorTile(float value)
        => (long)MathF.Floor(value / TilePixels);

    private readonly Dictionary<Guid, WorldDrop> _drops = [];
}
