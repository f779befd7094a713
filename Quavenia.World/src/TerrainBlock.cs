/*
 * Holds one terrain tile type's properties and derives the pickaxe power needed to mine it.
 */
namespace Quavenia.World;

public sealed record TerrainBlock(
    TerrainTileKind Kind,
    string Name,
    int Hardness,
    TerrainTileKind Reward,
    string Item,
    bool Placeable,
    bool IsWall)
{
    /// <summary>
    /// Hardness 0 to 2 needs power 1; hardness 5 needs 4.
    /// </summary>
    public int RequiredPickaxePower => Hardness <= 2 ? 1 : Hardness - 1;
}
