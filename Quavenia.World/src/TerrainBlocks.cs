/*
 * Holds a fixed 64-slot table of block data, indexed by tile kind and filled once during type
 * initialisation. It answers three lookups: tile kind to block, kind to dropped item, and item
 * back to the tile it places. Unset slots stay null, and every reader either skips them or falls
 * back to slot 0.
 */
namespace Quavenia.World;

/// <summary>Per-type block data. Hardness is whole strikes to break a tile.</summary>
public static class TerrainBlocks
{
    /// <summary>Hardness of blocks that cannot be broken.</summary>
    public const int Unbreakable = 99;

    /// <summary>
    /// Indexed by (int)TerrainTileKind, so every kind set in Build must be below 64 or type
    /// initialisation throws.
    /// </summary>
    private static readonly TerrainBlock?[] Table = Build();

    /// <summary>
    /// An index past the table or an unset slot returns the block in slot 0 instead of throwing.
    /// </summary>
    public static TerrainBlock Get(TerrainTileKind kind) =>
        (int)kind < Table.Length ? (Table[(int)kind] ?? Table[0])! : Table[0]!;

    /// <summary>
    /// Only set slots appear, in ascending kind order.
    /// </summary>
    public static IReadOnlyList<TerrainBlock> All => [.. Table.Where(block => block is not null)!];

    /// <summary>
    /// Returns the Item of the given kind's block, so Grass gives "dirt"; an unknown kind gives
    /// slot 0's item.
    /// </summary>
    public static string? DropItem(TerrainTileKind reward) => Get(reward).Item;

    /// <summary>The tile a placeable inventory item becomes when placed.</summary>
    public static TerrainTileKind? FromItem(string item) =>
        Table.FirstOrDefault(block => block is not null && block.Placeable && block.Item == item)?.Kind;

    private static TerrainBlock?[] Build()
    {
        TerrainBlock?[] blocks = new TerrainBlock?[64];
        // Set writes each block into the slot of its own kind. Reward defaults to that same kind,
        // so Dirt rewards Dirt without naming it, while Grass must name Dirt explicitly.
        void Set(
            TerrainTileKind kind,
            string name,
            int hardness,
            string? item,
            bool placeable,
            TerrainTileKind? reward = null,
            bool wall = false) =>
            blocks[(int)kind] = new TerrainBlock(kind, name, hardness, reward ?? kind, item, placeable, wall);

        // Air, Bedrock, Landmark Wood and every wall pass Air as their reward. Wood and the walls
        // also have hardness 0, no item, and cannot be placed.
        Set(TerrainTileKind.Air, "Air", 0, null, false, reward: TerrainTileKind.Air);
        // Grass carries item "dirt" but is not placeable, so FromItem("dirt") resolves to Dirt
        // rather than Grass.
        Set(TerrainTileKind.Grass, "Grass", 1, "dirt", false, reward: TerrainTileKind.Dirt);
        Set(TerrainTileKind.Dirt, "Dirt", 1, "dirt", true);
        Set(TerrainTileKind.Stone, "Stone", 2, "stone", true);
        Set(TerrainTileKind.IronOre, "Iron Ore", 3, "iron_ore", false);
        // Bedrock is the only entry given the Unbreakable hardness of 99 strikes.
        Set(TerrainTileKind.Bedrock, "Bedrock", Unbreakable, null, false, reward: TerrainTileKind.Air);
        Set(TerrainTileKind.Wood, "Landmark Wood", 0, null, false, reward: TerrainTileKind.Air);
        Set(TerrainTileKind.WoodWall, "Wood Wall", 0, null, false, reward: TerrainTileKind.Air, wall: true);
        Set(TerrainTileKind.DirtWall, "Dirt Wall", 0, null, false, reward: TerrainTileKind.Air, wall: true);
        Set(TerrainTileKind.StoneWall, "Stone Wall", 0, null, false, reward: TerrainTileKind.Air, wall: true);

        // Biome layers.
        Set(TerrainTileKind.Sand, "Sand", 1, "sand", true);
        Set(TerrainTileKind.Sandstone, "Sandstone", 2, "sandstone", true);
        Set(TerrainTileKind.Snow, "Snow", 1, "snow", true);
        Set(TerrainTileKind.Ice, "Ice", 2, "ice", true);
        Set(TerrainTileKind.Mud, "Mud", 1, "mud", true);
        // Mire Grass mirrors Grass: it yields the "mud" item and a Mud reward, which leaves Mud as
        // the only placeable source of "mud".
        Set(TerrainTileKind.MireGrass, "Mire Grass", 1, "mud", false, reward: TerrainTileKind.Mud);
        Set(TerrainTileKind.Clay, "Clay", 1, "clay", true);
        Set(TerrainTileKind.Slate, "Slate", 3, "slate", true);
        Set(TerrainTileKind.Basalt, "Basalt", 5, "basalt", true);
        Set(TerrainTileKind.Gravel, "Gravel", 1, "gravel", true);

        // Deep ores.
        Set(TerrainTileKind.CopperOre, "Copper Ore", 2, "copper_ore", false);
        Set(TerrainTileKind.Coal, "Coal", 2, "coal", false);
        Set(TerrainTileKind.SilverOre, "Silver Ore", 4, "silver_ore", false);
        Set(TerrainTileKind.DeepCrystal, "Deep Crystal", 5, "deep_crystal", false);
        Set(TerrainTileKind.SandstoneWall, "Sandstone Wall", 0, null, false, reward: TerrainTileKind.Air, wall: true);
        Set(TerrainTileKind.SnowWall, "Snow Wall", 0, null, false, reward: TerrainTileKind.Air, wall: true);
        Set(TerrainTileKind.MudWall, "Mud Wall", 0, null, false, reward: TerrainTileKind.Air, wall: true);
        Set(TerrainTileKind.SlateWall, "Slate Wall", 0, null, false, reward: TerrainTileKind.Air, wall: true);
        Set(TerrainTileKind.BasaltWall, "Basalt Wall", 0, null, false, reward: TerrainTileKind.Air, wall: true);

        Set(TerrainTileKind.Obsidian, "Obsidian", 4, "obsidian", true);

        // Ruin masonry, the deep-cavern fill and the ores the v2 generator seeds.
        Set(TerrainTileKind.StoneBrick, "Stone Brick", 2, "stone_brick", true);
        Set(TerrainTileKind.DeepStone, "Deep Stone", 3, "deep_stone", true);
        Set(TerrainTileKind.DeepWall, "Deep Wall", 0, null, false, reward: TerrainTileKind.Air, wall: true);
        // Like the earlier ores, these four drop named items that FromItem never maps back to a
        // tile.
        Set(TerrainTileKind.Saltstone, "Saltstone", 2, "saltstone", false);
        Set(TerrainTileKind.Ironstone, "Ironstone", 3, "ironstone", false);
        Set(TerrainTileKind.CinderOre, "Cinder Ore", 4, "cinder_ore", false);
        Set(TerrainTileKind.Magmaite, "Magmaite", 5, "magmaite", false);

        // Slots for kinds not set above remain null.
        return blocks;
    }
}
