/*
 * Holds the static item, tool, recipe and tree rules for hut building, plus the world-generation
 * rules that decide where trees grow and how they look. Tree presence, base height, species,
 * canopy and branches come only from the world scope (seed and generator version) and the column
 * x, and are rebuilt on demand through WorldGenerator. TreeRules then applies chopping damage to a
 * TreeState. HutPlacement calls HasNaturalTree and TreeBaseY to rebuild trees that have no stored
 * entity.
 */
using Quavenia.Domain;

namespace Quavenia.World;

public static partial class HutContent
{
    public const int Version = 1;
    public const int SlotCount = 50;
    /// <summary>
    /// CursorSlot equals SlotCount, so the cursor sits at index 50, one past the regular slots; a
    /// list needs at least 51 entries before it can hold a cursor item.
    /// </summary>
    public const int CursorSlot = 50;
    public const int HotbarSlots = 10;
    public const int SegmentHealth = 10;
    public const int TimberPerSegment = 4;
    public const int CanopyTimber = 8;
    public const int MinimumTreeHeight = 5;
    public const int MaximumTreeHeight = 12;
    public const int StationRangeTiles = 6;
    public static readonly IReadOnlyDictionary<string, int> StarterKit = new Dictionary<string, int>
    {
        ["copper_pickaxe"] = 1,
        ["copper_axe"] = 1,
    };
    public const int StarterKitVersion = 1;

    /// <summary>
    /// Timber and wood_block both place a wood_block, and DropFor maps a broken wood_block back to
    /// timber, so placing timber and breaking it gives timber back.
    /// </summary>
    public static bool IsPlaceable(string item) => PlacedKind(item) is not null;
    public static string? PlacedKind(string item) => item switch
    {
        "timber" or "wood_block" => "wood_block",
        "wood_wall" or "wood_platform" or "door" or "workbench" or "forge" or "chest" => item,
        _ => null,
    };
    public static string DropFor(string kind) => kind == "wood_block" ? "timber" : kind;
    public static int PickaxePower(string item) => item switch
    {
        "copper_pickaxe" => 1,
        "pickaxe" => 2,
        "silver_pickaxe" => 3,
        _ => 0,
    };
    public static int AxeDamage(string item) => item switch
    {
        "copper_axe" => 3,
        "stone_axe" => 4,
        _ => 0,
    };
    public static bool IsHammer(string item) => item is "wooden_hammer" or "build_hammer";
    public static bool IsTool(string item) => PickaxePower(item) > 0 || AxeDamage(item) > 0 || IsHammer(item);
    /// <summary>
    /// Categories are tested in the order pickaxe, axe, hammer, then placeable or terrain block, so
    /// an item matching more than one gets the earlier interval; anything else gets 250 ms.
    /// </summary>
    public static int UseIntervalMilliseconds(string item) => PickaxePower(item) > 0
        ? 250
        : AxeDamage(item) > 0
            ? 400
            : IsHammer(item)
                ? 300
            : IsPlaceable(item) || IsTerrainBlock(item)
                ? 150
                : 250;
    /// <summary>
    /// A non-null cursor item wins over the hotbar. Otherwise the selected slot is used only if it
    /// is within 0..9 and present in the list; for example, a selection of 12 yields null.
    /// </summary>
    public static InventoryCell? Held(IReadOnlyList<InventoryCell> slots, int selectedHotbarSlot) =>
        slots.Count > CursorSlot && slots[CursorSlot] is not null ? slots[CursorSlot]
        : selectedHotbarSlot >= 0 && selectedHotbarSlot < HotbarSlots && slots.Count > selectedHotbarSlot
            ? slots[selectedHotbarSlot] : null;

    /// <summary>
    /// Trees extend toward smaller y (see SegmentY), so surface minus one is the first tile above
    /// the ground; in V2 worlds HasNaturalTree requires that tile to be Air.
    /// </summary>
    public static long TreeBaseY(WorldScope scope, long x) =>
        new WorldGenerator(scope).SurfaceY(x) - 1;
    public static TreeSpecies Species(WorldScope scope, long x)
    {
        // Generators outside the V2 family have no biome lookup here, so every tree in them is
        // oak.
        if (!WorldGenerationVersions.IsV2Family(scope.GeneratorVersion))
            return TreeSpecies.Oak;
        var layout = new WorldGenerator(scope).V2.Layout;
        return layout.BiomeAt(x) switch
        {
            Generation.Biome.Tundra => TreeSpecies.Pine,
            Generation.Biome.Mire => TreeSpecies.Mangrove,
            Generation.Biome.Ironreach => TreeSpecies.Fir,
            Generation.Biome.Ocean => TreeSpecies.Palm,
            Generation.Biome.Dunes => x < layout.Segments[0].EndExclusive + 120
                ? TreeSpecies.Cactus : TreeSpecies.Palm,
            _ => TreeSpecies.Oak,
        };
    }
    /// <summary>
    /// Going by the oak default, each entry gives spacing, minimum height, maximum height, wood
    /// item and root tiles; oak, for example, has one candidate per 14-column block, height 5..12,
    /// drops timber and needs grass underneath.
    /// </summary>
    public static TreeSpeciesRules SpeciesRules(TreeSpecies species) => species switch
    {
        TreeSpecies.Pine => new(9, 8, 15, "pine_wood", [TerrainTileKind.Snow]),
        TreeSpecies.Palm => new(16, 6, 10, "palm_wood", [TerrainTileKind.Sand]),
        TreeSpecies.Cactus => new(13, 2, 4, "cactus", [TerrainTileKind.Sand]),
        TreeSpecies.Mangrove => new(8, 6, 11, "mangrove_wood", [TerrainTileKind.MireGrass]),
        TreeSpecies.Fir => new(18, 7, 13, "fir_wood", [TerrainTileKind.Grass, TerrainTileKind.Gravel, TerrainTileKind.Snow, TerrainTileKind.Stone]),
        _ => new(14, MinimumTreeHeight, MaximumTreeHeight, "timber", [TerrainTileKind.Grass]),
    };
    public static string WoodFor(WorldScope scope, long x) =>
        SpeciesRules(Species(scope, x)).Wood;
    public static bool HasNaturalTree(WorldScope scope, long x)
    {
        // Columns -16..14 and all hub-generator worlds never get natural trees.
        if (x is >= -16 and <= 14) return false;
        if (scope.GeneratorVersion == WorldGenerator.HubGeneratorVersion) return false;
        var species = Species(scope, x); var rule = SpeciesRules(species);
        // Columns are grouped into blocks of Spacing width, and each block has one candidate
        // column at offset 3 plus hash mod range. For oak (spacing 14, range 5), block 2 gives a
        // candidate at one of columns 31..35. FloorDiv puts x = -1 in block -1, not block 0.
        var spacing = rule.Spacing; var block = WorldGeometry.FloorDiv(x, spacing);
        ulong hash = unchecked((ulong)(block * -7046029254386353131L)) ^ scope.Seed ^
            unchecked((ulong)(int)species * 15485907386658061715UL);
        // The oak hash leaves out the species term.
        if (species == TreeSpecies.Oak) hash = unchecked((ulong)(block * -7046029254386353131L)) ^ scope.Seed;
        hash ^= hash >> 29;
        // For other species, pine (spacing 9) gets range 4 and cactus (13) gets range 6, so the
        // offset stays inside its block.
        var range = species == TreeSpecies.Oak ? 5 : Math.Max(2, spacing / 2);
        if (x != block * spacing + 3 + (long)(hash % (ulong)range)) return false;
        // Outside V2 the position check alone decides. In V2 the column also needs a root tile at
        // the surface, neighbouring surfaces within one tile, air above, and x outside -140..-111.
        if (!WorldGenerationVersions.IsV2Family(scope.GeneratorVersion)) return true;
        var generator = new WorldGenerator(scope); var surface = generator.SurfaceY(x);
        return rule.Roots.Contains(generator.Generate(new WorldTileCoordinate(x, surface)).Foreground) &&
              Math.Abs(generator.SurfaceY(x - 1) - surface) <= 1 &&
              Math.Abs(generator.SurfaceY(x + 1) - surface) <= 1 &&
              generator.Generate(new WorldTileCoordinate(x, surface - 1)).Foreground == TerrainTileKind.Air &&
              x is not (<= -111 and >= -140);
    }
    /// <summary>
    /// Each entry lists output item, output count, ingredient amounts and a station name, which is
    /// either hand or workbench.
    /// </summary>
    public static readonly HutRecipe[] Recipes =
    [
        new("workbench", 1, new Dictionary<string, int> { ["timber"] = 10 }, "hand"),
        new("wood_platform", 2, new Dictionary<string, int> { ["timber"] = 1 }, "hand"),
        new("wood_wall", 4, new Dictionary<string, int> { ["timber"] = 1 }, "workbench"),
        new("door", 1, new Dictionary<string, int> { ["timber"] = 6 }, "workbench"),
        new("chest", 1, new Dictionary<string, int> { ["timber"] = 8, ["iron_ingot"] = 2 }, "workbench"),
        new("wooden_hammer", 1, new Dictionary<string, int> { ["timber"] = 8 }, "workbench"),
        new("stone_axe", 1, new Dictionary<string, int> { ["timber"] = 3, ["stone"] = 2 }, "workbench"),
    ];

    public const string LootChestKind = "loot_chest";

    /// <summary>
    /// Only V2-family worlds produce chests; each nearby loot site becomes a loot_chest entity with
    /// value 0.
    /// </summary>
    public static IEnumerable<HutEntity> NaturalChests(WorldScope scope, long center, int radius = 64)
    {
        if (!WorldGenerationVersions.IsV2Family(scope.GeneratorVersion)) yield break;
        foreach (var site in Generation.LootSites.Near(new WorldGenerator(scope).V2, center, radius))
            yield return new(site.X, site.Y, LootChestKind, 0, default);
    }
    /// <summary>The findable loot-chest site at a tile, or null.</summary>
    public static Generation.LootSite? LootSiteAt(WorldScope scope, long x, long y) =>
        !WorldGenerationVersions.IsV2Family(scope.GeneratorVersion) ? null
        : Generation.LootSites.At(new WorldGenerator(scope).V2, x, y);
    /// <summary>
    /// Every column from center - radius to center + radius is tested, 129 columns by default;
    /// results are produced lazily.
    /// </summary>
    public static IEnumerable<HutEntity> NaturalTrees(WorldScope scope, long center, int radius = 64)
    {
        for (long x = center - radius; x <= center + radius; x++)
            if (HasNaturalTree(scope, x))
                yield return new(x, TreeBaseY(scope, x), "tree", 0, default);
    }
    /// <summary>
    /// The salt separates the streams drawn for one column: 1 for height, 2 for canopy variant, and
    /// 10 + segment for branches.
    /// </summary>
    private static ulong TreeHash(WorldScope scope, long x, ulong salt)
    {
        unchecked
        {
            var hash = (ulong)(x * -2960836687051489901L) ^ scope.Seed ^ salt * 11400714819323198485UL;
            hash ^= hash >> 32;
            hash *= 15485907386658061715UL;
            return hash ^ hash >> 29;
        }
    }
    public static int NaturalHeight(WorldScope scope, long x)
    {
        var rule = SpeciesRules(Species(scope, x));
        // The result is always between the species minimum and maximum inclusive; for oak, hash
        // mod 8 gives 5..12, and for cactus, mod 3 gives 2..4.
        return rule.MinimumHeight +
            (int)(TreeHash(scope, x, 1) % (ulong)(rule.MaximumHeight - rule.MinimumHeight + 1));
    }
    public static int CanopyVariant(WorldScope scope, long x) => (int)(TreeHash(scope, x, 2) % 2);
    /// <summary>
    /// Only segments from 2 to height - 2 can branch. Hash mod 6 returns -1 for 0, 1 for 1 and no
    /// branch otherwise, so about a third of eligible segments branch.
    /// </summary>
    public static int BranchSide(WorldScope scope, long x, int segment, int naturalHeight)
    {
        if (segment < 2 || segment > naturalHeight - 2) return 0;
        var value = TreeHash(scope, x, (ulong)(10 + segment)) % 6;
        return value == 0 ? -1 : value == 1 ? 1 : 0;
    }
}

public static class TreeRules
{
    /// <summary>
    /// Damage builds up only while the same segment keeps being hit; hitting another segment
    /// restarts from zero. At SegmentHealth the hit segment and all segments above it come off. For
    /// example, on a height-8 tree, four copper-axe hits (3 each) on segment 3 reach 12 and remove
    /// 6 segments. Timber then gives 24, or 32 if the canopy was present.
    /// </summary>
    public static TreeChop Hit(TreeState state, WorldScope scope, long x, int segment, int damage)
    {
        var height = state.Height(scope, x);
        // Segments are numbered 1..height, starting at the base.
        if (segment is < 1 || segment > height) throw new ArgumentOutOfRangeException(nameof(segment));
        var total = (state.DamagedSegment == segment ? state.Damage : 0) + damage;
        return total < HutContent.SegmentHealth
            ? new(state with { DamagedSegment = segment, Damage = total }, false, 0, false)
            : new(new(false, segment - 1, 0, 0), true, height - segment + 1, state.HasCanopy);
    }
    public static int Timber(TreeChop chop) => chop.SegmentsRemoved * HutContent.TimberPerSegment +
        (chop.CanopyRemoved ? HutContent.CanopyTimber : 0);
    /// <summary>
    /// Only tree entities count; a tree covers column X from Y through Y - height + 1.
    /// </summary>
    public static bool Occupies(HutEntity tree, WorldScope scope, long x, long y) => tree.Kind == "tree" &&
        x == tree.X && y <= tree.Y && y > tree.Y - TreeState.Unpack(tree.Value).Height(scope, tree.X);
    /// <summary>
    /// Segment 1 sits at the base tile Y, segment 2 at Y - 1, and so on upward.
    /// </summary>
    public static long SegmentY(HutEntity tree, int segment) => tree.Y + 1 - segment;
}
