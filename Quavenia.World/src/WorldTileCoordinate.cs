using System.Text.Json.Serialization;

namespace Quavenia.World;

/// <summary>
/// One world tile. Y grows downward. A tile is in range when its chunk is, so <see cref="Chunk"/>
/// never throws.
/// </summary>
public readonly record struct WorldTileCoordinate
{
    [JsonConstructor]
    public WorldTileCoordinate(long x, long y)
    {
        _ = new ChunkCoordinate(
            WorldGeometry.FloorDiv(x, ChunkCoordinate.Size),
            WorldGeometry.FloorDiv(y, ChunkCoordinate.Size));
        X = x;
        Y = y;
    }

    public long X { get; }
    public long Y { get; }

    [JsonIgnore]
    public ChunkCoordinate Chunk => new(
        WorldGeometry.FloorDiv(X, ChunkCoordinate.Size),
        WorldGeometry.FloorDiv(Y, ChunkCoordinate.Size));

    /// <summary>Column inside the chunk, 0 to 63 also for negative tiles.</summary>
    [JsonIgnore]
    public int LocalX => (int)WorldGeometry.FloorMod(X, ChunkCoordinate.Size);

    [JsonIgnore]
    public int LocalY => (int)WorldGeometry.FloorMod(Y, ChunkCoordinate.Size);

    /// <summary>
    /// The tile under a movement position in micro-pixels: the position sits
    /// <see cref="WorldGeometry.DevelopmentPlayerGroundOffsetPixels"/> above the ground line.
    /// </summary>
    public static WorldTileCoordinate FromMovementPosition(long xMicroPixels, long yMicroPixels) => new(
        WorldGeometry.FloorDiv(xMicroPixels, WorldGeometry.MicroPixelsPerTile),
        WorldGeometry.FloorDiv(
            yMicroPixels + (decimal)WorldGeometry.DevelopmentPlayerGroundOffsetPixels * WorldGeometry.MicroPixelsPerPixel,
            WorldGeometry.MicroPixelsPerTile));
}
