namespace Quavenia.World;

public static partial class HutContent
{
    /// <summary>An item that places as a terrain tile, such as dirt or stone.</summary>
    public static bool IsTerrainBlock(string item) => TerrainBlocks.FromItem(item) is not null;
}
