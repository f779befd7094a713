/*
 * Places seed-derived loot sites and fills their chests. Ruin centers go on level ground at
 * jittered spacing, one wreck sits near the end of the first segment, and cave sites come from
 * scanning down jittered columns for open floors. Results are cached per seed and dimensions, so
 * For builds once and At and Near only filter that list. RuinCenters feeds both RuinTile and
 * Build, so ruin tiles and ruin loot sites agree.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace Quavenia.World.Generation;

/// <summary>Authored chest and ruin positions derived from the seed.</summary>
public static class LootSites
{
    /// <summary>
    /// Keyed by seed and dimensions, not by generator instance: a second generator with the same
    /// pair gets the first one's list.
    /// </summary>
    private static readonly ConcurrentDictionary<(ulong Seed, WorldDimensions Dimensions), IReadOnlyList<LootSite>> Cache = new();
    private static readonly ConcurrentDictionary<(ulong Seed, WorldDimensions Dimensions), IReadOnlyList<long>> RuinCache = new();

    /// <summary>
    /// Under concurrent first calls GetOrAdd may run Build more than once, but only one result is
    /// stored and returned.
    /// </summary>
    public static IReadOnlyList<LootSite> For(WorldGeneratorV2 generator) => Cache.GetOrAdd((generator.Layout.Seed, generator.Layout.Dimensions), _ => Build(generator));

    public static LootSite? At(WorldGeneratorV2 generator, long x, long y) => For(generator).FirstOrDefault(site => site.X == x && site.Y == y);

    /// <summary>
    /// Only horizontal distance is checked, and the radius is inclusive.
    /// </summary>
    public static IEnumerable<LootSite> Near(WorldGeneratorV2 generator, long centerX, int radius) => For(generator).Where(site => Math.Abs(site.X - centerX) <= radius);

    /// <summary>The ruin's tile at a position, or null outside every ruin.</summary>
    public static TerrainTileKind? RuinTile(WorldLayoutV2 layout, long x, long y)
    {
        foreach (long center in RuinCenters(layout))
        {
            // The ruin spans offsets -3 to 3, and the first ruin containing x decides the tile.
            long offset = x - center;
            if (Math.Abs(offset) > 3) continue;
            long ground = layout.SurfaceY(center);
            if (y == ground) return TerrainTileKind.StoneBrick;
            // Wall rows are tested before the interior rule below, so the outer columns stay brick
            // instead of becoming air.
            if (Math.Abs(offset) == 3 && y < ground && y >= ground - 4) return TerrainTileKind.StoneBrick;
            // The roof row five above the floor is brick only where the noise is nonzero, leaving
            // gaps elsewhere.
            if (y == ground - 5 && FixedNoise.Range(layout.Seed, 777, x, 3, center) != 0) return TerrainTileKind.StoneBrick;
            if (y < ground && y > ground - 5) return TerrainTileKind.Air;
        }
        return null;
    }

    /// <summary>Ruin centers on level ground, shared by the ruin tiles and the loot sites.</summary>
    internal static IReadOnlyList<long> RuinCenters(WorldLayoutV2 layout) => RuinCache.GetOrAdd((layout.Seed, layout.Dimensions), _ =>
    {
        List<long> centers = [];
        ulong salt = 5_000;
        // Candidates start 60 tiles past the first segment and stop 80 tiles short of the right
        // wall.
        long next = layout.Segments[0].EndExclusive + 60;
        while (next < layout.Dimensions.MaxX - WorldLayoutV2.IronreachWallWidth - 80)
        {
            long candidate = next;
            // Candidates inside this band are skipped but still advance and use up a salt.
            if (candidate > -218 && candidate < 171) { next += 350 + FixedNoise.Range(layout.Seed, salt++, next, 251); continue; }
            long ground = layout.SurfaceY(candidate);
            // Level means the surface at all nine columns from -4 to 4 is within 2 tiles of the
            // center's surface.
            if (Enumerable.Range(-4, 9).All(dx => Math.Abs(layout.SurfaceY(candidate + dx) - ground) <= 2)) centers.Add(candidate);
            next += 350 + FixedNoise.Range(layout.Seed, salt++, next, 251);
        }
        return centers;
    });

    private static IReadOnlyList<LootSite> Build(WorldGeneratorV2 generator)
    {
        WorldLayoutV2 layout = generator.Layout;
        List<LootSite> sites = RuinCenters(layout).Select(x => new LootSite(x, layout.SurfaceY(x) - 1, LootSiteKind.Ruin, LootTier.Surface)).ToList();
        // The wreck sits 14 tiles before the first segment ends, one row above the surface.
        long chest = layout.Segments[0].EndExclusive - 14;
        sites.Add(new LootSite(chest, layout.SurfaceY(chest) - 1, LootSiteKind.Wreck, LootTier.Coast));
        ulong salt = 6_000;
        int slot = 0;
        for (long x = layout.Dimensions.MinX + 40; x < layout.Dimensions.MaxX - 40; x += 30 + FixedNoise.Range(layout.Seed, salt++, x, 31))
        {
            // Slot shifts the starting lane each column, so column 0 tries lanes 0,1,2,3 and
            // column 1 tries 1,2,3,0; the first lane with a floor wins, giving at most one cave
            // site per column.
            for (int attempt = slot; attempt < slot + 4; attempt++)
            {
                int lane = attempt % 4;
                // Lane 0 starts 30 below the local surface, lanes 1 and 2 at fixed depths, lane 3
                // just under the underdeep line.
                long laneTop = lane switch { 0 => layout.SurfaceY(x) + 30, 1 => 200, 2 => 480, _ => layout.Dimensions.UnderdeepY + 5 };
                long top = laneTop + FixedNoise.Range(layout.Seed, salt++, x, lane == 3 ? 30 : 60);
                LootSite? site = null;
                // The scan covers at most 120 rows and stops four rows above bedrock.
                for (long y = top; y < top + 120 && y < layout.Dimensions.BedrockY - 4; y++)
                {
                    if (IsFloor(generator, x, y)) { site = new(x, y, LootSiteKind.Cave, TierAt(generator, x, y)); break; }
                }
                if (site != null) { sites.Add(site); break; }
            }
            slot++;
        }
        return sites.OrderBy(site => site.X).ThenBy(site => site.Y).ToArray();
    }

    /// <summary>
    /// A floor is a dry air cell with air above and a breakable solid below.
    /// </summary>
    private static bool IsFloor(WorldGeneratorV2 generator, long x, long y) =>
        generator.Generate(new(x, y)).Foreground == TerrainTileKind.Air
        && generator.GenerateLiquid(new(x, y)) == 0
        && generator.Generate(new(x, y - 1)).Foreground == TerrainTileKind.Air
        && generator.Generate(new(x, y + 1)).Foreground is not TerrainTileKind.Air and not TerrainTileKind.Bedrock;

    private static LootTier TierAt(WorldGeneratorV2 generator, long x, long y) => generator.LayerAt(x, y) switch
    {
        WorldLayer.Underdeep => LootTier.Underdeep,
        WorldLayer.DeepCaverns => LootTier.Deep,
        WorldLayer.UpperCaverns => LootTier.Upper,
        _ => LootTier.Surface
    };

    /// <summary>The contents of a site's chest, fixed by the seed and the site's position and tier.</summary>
    public static IReadOnlyList<LootEntry> Roll(ulong seed, LootSite site)
    {
        (string Item, int Min, int Max)[] table = site.Tier switch
        {
            LootTier.Coast => [("palm_wood", 6, 14), ("leather", 2, 5), ("copper_bar", 2, 5), ("torch", 3, 8)],
            LootTier.Surface => [("timber", 8, 16), ("copper_ore", 4, 10), ("leather", 1, 3), ("torch", 4, 10)],
            LootTier.Upper => [("iron_ore", 5, 12), ("copper_bar", 2, 6), ("coal", 3, 8), ("leather", 1, 3)],
            LootTier.Deep => [("iron_ingot", 3, 8), ("silver_ore", 4, 10), ("coal", 4, 10), ("fittings", 1, 2)],
            _ => [("silver_bar", 2, 5), ("deep_crystal", 2, 6), ("iron_ingot", 4, 9)]
        };
        // Two or three entries per chest.
        int count = 2 + FixedNoise.Range(seed, 8_000, site.X, 2, site.Y);
        List<LootEntry> entries = [];
        for (int index = 0; index < count; index++)
        {
            (string item, int min, int max) = table[(FixedNoise.Range(seed, 8_100, site.X, table.Length, site.Y) + index) % table.Length];
            // Each entry has its own salt, and the amount stays within min to max inclusive.
            entries.Add(new LootEntry(item, min + FixedNoise.Range(seed, 8_200 + (ulong)index, site.X, max - min + 1, site.Y)));
        }
        return entries;
    }
}
