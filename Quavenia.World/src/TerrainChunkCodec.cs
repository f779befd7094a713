namespace Quavenia.World;

/// <summary>Layout of a chunk's tile layers: one byte a tile, row-major.</summary>
public static class TerrainChunkCodec
{
    public const int TileCount = WorldGeometry.CellsPerChunk;
}
