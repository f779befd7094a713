/*
 * Classifies terrain tiles from their block data: a byte is valid only as a named TerrainTileKind,
 * mining needs hardness above zero and below Unbreakable, and only Dirt can be placed.
 */
using Quavenia.Domain;

namespace Quavenia.World;

public static class TerrainTileRules
{
    public static bool IsDefined(byte tileId)
        => Enum.IsDefined((TerrainTileKind)tileId);

    public static bool IsMineable(TerrainTileKind tile)
    {
        var hardness = TerrainBlocks.Get(tile).Hardness;
        return hardness > 0 && hardness < TerrainBlocks.Unbreakable;
    }

    public static TerrainTileKind MiningReward(TerrainTileKind tile)
        => TerrainBlocks.Get(tile).Reward;

    public static bool IsPlaceable(TerrainTileKind tile)
        => tile == TerrainTileKind.Dirt;
}
