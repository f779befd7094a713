/*
 * Resolves the movement of an axis-aligned body, given by its center and half-extents in
 * micro-pixels, against a fixed set of boxes and optional tile grids supplied as callbacks. Y
 * grows downward, so landing happens on a box's Top and ceilings are hit on its Bottom.
 * MoveAndCollide sweeps along X first and then along Y from the resolved X. Both sweeps, and the
 * lookup of one-way platforms under the body, draw candidates from CollisionBoxes. CollisionBoxes
 * yields every stored box, then builds boxes for the solid or platform tiles under a queried
 * rectangle.
 */
namespace Quavenia.Simulation;

public sealed class MovementCollisionWorld
{
    /// <summary>
    /// Sorted by Left, Top, Right, then Bottom, so the scan order, and with it the platform
    /// FindSupportingPlatform returns first, does not depend on the order the caller supplied.
    /// </summary>
    private readonly CollisionBox[] _boxes;
    /// <summary>
    /// The tile callbacks take a column and a row. Solid tiles block from every side, tiles that
    /// are only platforms behave as one-way platforms, and the liquid callback returns an amount
    /// per tile.
    /// </summary>
    private readonly Func<long, long, bool>? _solidTileAt;
    private readonly Func<long, long, bool>? _platformTileAt;
    private readonly Func<long, long, int>? _liquidAmountAt;
    /// <summary>
    /// Tile edge length in micro-pixels: 16 pixels gives 16,000,000.
    /// </summary>
    private readonly long _tileSizeMicroPixels;

    public MovementCollisionWorld(
        IEnumerable<CollisionBox> boxes,
        Func<long, long, bool>? solidTileAt = null,
        int tileSizePixels = 16,
        Func<long, long, bool>? platformTileAt = null,
        Func<long, long, int>? liquidAmountAt = null)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        if (tileSizePixels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tileSizePixels));
        }

        _boxes = boxes.OrderBy(box => box.Left).ThenBy(box => box.Top).ThenBy(box => box.Right).ThenBy(box => box.Bottom).ToArray();
        _solidTileAt = solidTileAt;
        _platformTileAt = platformTileAt;
        _liquidAmountAt = liquidAmountAt;
        _tileSizeMicroPixels = checked(tileSizePixels * 1_000_000L);
    }

    /// <summary>
    /// Maps the point to its containing tile by floor division, so -1 micro-pixel falls in tile -1,
    /// not 0. Returns 0 when no liquid callback exists.
    /// </summary>
    public int LiquidAmountAt(FixedVector2 point)
    {
        return _liquidAmountAt?.Invoke(WorldFloorDiv(point.XMicroPixels, _tileSizeMicroPixels), WorldFloorDiv(point.YMicroPixels, _tileSizeMicroPixels))
            ?? 0;
    }

    /// <summary>
    /// Gives the same floor as FloorDiv for positive divisors by negating first: for -1 and
    /// 16,000,000 it computes -((1 + 15,999,999) / 16,000,000) = -1.
    /// </summary>
    private static long WorldFloorDiv(long value, long divisor)
    {
        return value >= 0 ? value / divisor : -((-value + divisor - 1) / divisor);
    }

    /// <summary>
    /// Fixed layout of one wide ground box and one small one-way platform, with no tile callbacks.
    /// </summary>
    public static MovementCollisionWorld DevelopmentArena()
    {
        return new MovementCollisionWorld(new[]
        {
            CollisionBox.FromPixels(-100000, 0, 100000, 1024),
            CollisionBox.OneWayPlatformFromPixels(32, -48, 96, -44)
        });
    }

    /// <summary>
    /// Terrain comes only from the solid callback plus the same one-way box as the arena. No
    /// platform or liquid callback is passed, so every tile is either solid or empty.
    /// </summary>
    public static MovementCollisionWorld TerrainTiles(
        Func<long, long, bool> solidTileAt,
        int tileSizePixels = 16)
    {
        ArgumentNullException.ThrowIfNull(solidTileAt);
        return new MovementCollisionWorld(new[]
        {
            CollisionBox.OneWayPlatformFromPixels(32, -48, 96, -44)
        }, solidTileAt, tileSizePixels);
    }

    /// <summary>
    /// True when the feet line equals a stored box's Top with strictly positive horizontal overlap
    /// (one-way platforms count), or when it sits on a tile boundary directly above a solid or
    /// platform tile.
    /// </summary>
    public bool HasSupport(long centerX, long centerY, long halfWidth, long halfHeight)
    {
        var left = centerX - halfWidth;
        var right = centerX + halfWidth;
        var bottom = centerY + halfHeight;
        if (_boxes.Any(box =>
            bottom == box.Top && right > box.Left && left < box.Right))
        {
            return true;
        }

        // Tiles can only support when the feet lie exactly on a tile's top edge; the remainder is
        // 0 there for negative rows too.
        if (_solidTileAt is null || bottom % _tileSizeMicroPixels != 0)
        {
            return false;
        }

        var supportY = bottom / _tileSizeMicroPixels;
        // Using right - 1 keeps the exclusive right edge out of the next column: left 0 and right
        // 16,000,000 scan only column 0.
        for (var supportX = FloorDiv(left, _tileSizeMicroPixels);
             supportX <= FloorDiv(right - 1, _tileSizeMicroPixels);
             supportX++)
        {
            if (_solidTileAt(supportX, supportY) || _platformTileAt?.Invoke(supportX, supportY) == true)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first one-way box, stored boxes before tiles, whose Top equals the feet line and
    /// overlaps horizontally. The result fits MoveAndCollide's ignoredOneWayPlatform, which lets
    /// the downward sweep pass that box.
    /// </summary>
    public CollisionBox? FindSupportingPlatform(
        long centerX,
        long centerY,
        long halfWidth,
        long halfHeight)
    {
        var left = centerX - halfWidth;
        var right = centerX + halfWidth;
        var bottom = centerY + halfHeight;
        // This one-unit-tall query reaches only the tile row that starts at the feet line.
        foreach (var box in CollisionBoxes(left, right, bottom, bottom + 1))
        {
            if (box.IsOneWayPlatform && bottom == box.Top && right > box.Left && left < box.Right)
            {
                return box;
            }
        }

        return null;
    }

    public CollisionMoveResult MoveAndCollide(
        FixedVector2 position,
        long deltaX,
        long deltaY,
        long halfWidth,
        long halfHeight,
        CollisionBox? ignoredOneWayPlatform = null)
    {
        // The vertical sweep tests at the X already resolved horizontally, so it checks the boxes
        // under the new position.
        var (x, blockedX) = SweepHorizontal(position.XMicroPixels, position.YMicroPixels, deltaX, halfWidth, halfHeight);
        var (y, blockedY, landed, hitCeiling) = SweepVertical(x, position.YMicroPixels, deltaY, halfWidth, halfHeight, ignoredOneWayPlatform);
        return new CollisionMoveResult(new FixedVector2(x, y), blockedX, blockedY, landed, hitCeiling);
    }

    private (long X, bool Blocked) SweepHorizontal(
        long x,
        long y,
        long delta,
        long halfWidth,
        long halfHeight)
    {
        if (delta == 0)
        {
            return (x, false);
        }

        var nextX = checked(x + delta);
        var edgeTop = y - halfHeight;
        var edgeBottom = y + halfHeight;
        var blocked = false;

        if (delta > 0)
        {
            foreach (var box in CollisionBoxes(
                Math.Min(x, nextX) - halfWidth,
                Math.Max(x, nextX) + halfWidth,
                edgeTop,
                edgeBottom))
            {
                // One-way platforms never block sideways. Boxes that only touch the body's top or
                // bottom edge are skipped.
                if (box.IsOneWayPlatform || edgeBottom <= box.Top || edgeTop >= box.Bottom)
                {
                    continue;
                }

                // Only a box whose left face is at or beyond the current right edge and gets
                // crossed counts, so a box already overlapping the body never pushes it. Example:
                // x 0, halfWidth 4,000,000, delta 10,000,000, Left 8,000,000 gives nextRight
                // 14,000,000, and nextX clamps to 4,000,000.
                var currentRight = x + halfWidth;
                var nextRight = nextX + halfWidth;
                if (currentRight <= box.Left && nextRight > box.Left)
                {
                    // Taking the minimum over all hits keeps the nearest face.
                    nextX = Math.Min(nextX, box.Left - halfWidth);
                    blocked = true;
                }
            }
        }
        else
        {
            foreach (var box in CollisionBoxes(
                Math.Min(x, nextX) - halfWidth,
                Math.Max(x, nextX) + halfWidth,
                edgeTop,
                edgeBottom))
            {
                if (box.IsOneWayPlatform || edgeBottom <= box.Top || edgeTop >= box.Bottom)
                {
                    continue;
                }

                var currentLeft = x - halfWidth;
                var nextLeft = nextX - halfWidth;
                // Mirror of the rightward case: only faces at or left of the current left edge and
                // crossed by the move stop it.
                if (currentLeft >= box.Right && nextLeft < box.Right)
                {
                    nextX = Math.Max(nextX, box.Right + halfWidth);
                    blocked = true;
                }
            }
        }

        return (nextX, blocked);
    }

    private (long Y, bool Blocked, bool Landed, bool HitCeiling) SweepVertical(
        long x,
        long y,
        long delta,
        long halfWidth,
        long halfHeight,
        CollisionBox? ignoredOneWayPlatform)
    {
        if (delta == 0)
        {
            return (y, false, false, false);
        }

        var nextY = checked(y + delta);
        var edgeLeft = x - halfWidth;
        var edgeRight = x + halfWidth;
        var blocked = false;
        var landed = false;
        var hitCeiling = false;

        if (delta > 0)
        {
            foreach (var box in CollisionBoxes(
                edgeLeft,
                edgeRight,
                Math.Min(y, nextY) - halfHeight,
                Math.Max(y, nextY) + halfHeight))
            {
                // Moving down, one-way platforms do block unless they equal the ignored box.
                if ((ignoredOneWayPlatform.HasValue && box == ignoredOneWayPlatform.Value) ||
                    edgeRight <= box.Left || edgeLeft >= box.Right)
                {
                    continue;
                }

                var currentBottom = y + halfHeight;
                var nextBottom = nextY + halfHeight;
                // The test is inclusive, so ending exactly on a Top counts as landing. A body
                // already resting on it with positive delta keeps its y and still reports landed.
                if (currentBottom <= box.Top && nextBottom >= box.Top)
                {
                    nextY = Math.Min(nextY, box.Top - halfHeight);
                    blocked = true;
                    landed = true;
                }
            }
        }
        else
        {
            foreach (var box in CollisionBoxes(
                edgeLeft,
                edgeRight,
                Math.Min(y, nextY) - halfHeight,
                Math.Max(y, nextY) + halfHeight))
            {
                // Moving up, one-way platforms are skipped, so the body passes through them from
                // below.
                if (box.IsOneWayPlatform || edgeRight <= box.Left || edgeLeft >= box.Right)
                {
                    continue;
                }

                var currentTop = y - halfHeight;
                var nextTop = nextY - halfHeight;
                // Inclusive like landing: ending flush with the underside reports hitCeiling.
                if (currentTop >= box.Bottom && nextTop <= box.Bottom)
                {
                    nextY = Math.Max(nextY, box.Bottom + halfHeight);
                    blocked = true;
                    hitCeiling = true;
                }
            }
        }

        return (nextY, blocked, landed, hitCeiling);
    }

    /// <summary>
    /// Yields every stored box whatever the rectangle, leaving overlap tests to callers. It then
    /// yields one box per solid or platform tile overlapping the half-open rectangle from left to
    /// right and top to bottom.
    /// </summary>
    private IEnumerable<CollisionBox> CollisionBoxes(long left, long right, long top, long bottom)
    {
        foreach (var box in _boxes)
        {
            yield return box;
        }

        // An empty or inverted rectangle yields no tiles.
        if (_solidTileAt is null || left >= right || top >= bottom)
        {
            yield break;
        }

        var firstX = FloorDiv(left, _tileSizeMicroPixels);
        var lastX = FloorDiv(right - 1, _tileSizeMicroPixels);
        var firstY = FloorDiv(top, _tileSizeMicroPixels);
        var lastY = FloorDiv(bottom - 1, _tileSizeMicroPixels);
        for (var tileY = firstY; tileY <= lastY; tileY++)
        {
            for (var tileX = firstX; tileX <= lastX; tileX++)
            {
                if (!_solidTileAt(tileX, tileY) && _platformTileAt?.Invoke(tileX, tileY) != true)
                {
                    continue;
                }

                // Tile column tileX covers from tileX times the tile size up to, but excluding,
                // the next multiple.
                var tileLeft = checked(tileX * _tileSizeMicroPixels);
                var tileTop = checked(tileY * _tileSizeMicroPixels);
                // The box is flagged one-way only when the tile is a platform and not solid, so
                // solid wins where both callbacks agree.
                yield return new CollisionBox(
                    tileLeft,
                    tileTop,
                    checked(tileLeft + _tileSizeMicroPixels),
                    checked(tileTop + _tileSizeMicroPixels),
                    !_solidTileAt(tileX, tileY) && _platformTileAt?.Invoke(tileX, tileY) == true);
            }
        }
    }

    /// <summary>
    /// Turns truncating division into a floor: -1 / 16,000,000 is 0 with remainder -1, so the
    /// result is -1.
    /// </summary>
    private static long FloorDiv(long value, long divisor)
    {
        var quotient = value / divisor;
        return value % divisor < 0 ? quotient - 1 : quotient;
    }
}
