/*
 * Checks whether an entity kind may be placed at a tile and returns null on success or an error
 * code. Each footprint tile is first checked for entity, terrain, actor and tree overlap. Then the
 * entity must have floor support or a neighbour to attach to. TreeAt makes trees that were never
 * stored as entities still block placement.
 */
namespace Quavenia.World;

public static class HutPlacement
{
    /// <summary>
    /// A stored tree is returned only while generation still puts a natural tree in that column;
    /// otherwise a fresh, undamaged tree at TreeBaseY stands in.
    /// </summary>
    public static HutEntity? TreeAt(IReadOnlyList<HutEntity> entities, WorldScope scope, long x)
    {
        if (!HutContent.HasNaturalTree(scope, x)) return null;
        var stored = entities.FirstOrDefault(e => e.Kind == "tree" && e.X == x);
        return stored ?? new(x, HutContent.TreeBaseY(scope, x), "tree", 0, default);
    }
    public static string? Check(string kind, long x, long y,
        IReadOnlyList<HutEntity> entities, WorldScope scope,
        Func<long, long, bool> terrainSolid, Func<long, long, bool> actorOccupies)
    {
        var target = new HutEntity(x, y, kind, 0, default);
        for (var cx = target.X; cx < target.X + target.Width; cx++)
            for (var cy = target.Y; cy < target.Y + target.Height; cy++)
            {
                // Trees are skipped here and checked below against their regenerated height. Solid
                // terrain blocks only layer-1 entities.
                if (entities.Any(e => e.Layer == target.Layer && e.Kind != "tree" && e.Contains(cx, cy)) ||
                    target.Layer == 1 && terrainSolid(cx, cy)) return "tile_occupied";
                if (target.Solid && actorOccupies(cx, cy)) return "actor_occupied";
                if (target.Layer == 1 && TreeAt(entities, scope, cx) is { } tree &&
                    TreeRules.Occupies(tree, scope, cx, cy)) return "tree_occupied";
            }
        bool supported(long sx, long sy) => terrainSolid(sx, sy) ||
            entities.Any(e => e.Solid && e.Contains(sx, sy));
        // Floor-needing kinds require every tile in the row just below the footprint to be
        // supported, and skip the neighbour check.
        if (target.NeedsFloor)
        {
            for (var cx = target.X; cx < target.X + target.Width; cx++)
                if (!supported(cx, target.Y + target.Height)) return "support_required";
            return null;
        }
        // Other kinds pass if any of the four tiles orthogonally next to the origin is supported,
        // or if a non-tree entity's origin is within one step, including the same tile.
        bool connected(HutEntity e) => e.Kind != "tree" &&
            Math.Abs(e.X - target.X) + Math.Abs(e.Y - target.Y) <= 1;
        if (supported(target.X, target.Y + 1) || supported(target.X, target.Y - 1) ||
            supported(target.X - 1, target.Y) || supported(target.X + 1, target.Y) ||
            entities.Any(connected)) return null;
        return "support_required";
    }
}
