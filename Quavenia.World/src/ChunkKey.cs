using System.Text.Json.Serialization;

namespace Quavenia.World;

/// <summary>
/// A chunk of one world scope. Equality includes the scope, so equal coordinates in two regions
/// are two keys.
/// </summary>
public sealed record ChunkKey
{
    /// <exception cref="ArgumentOutOfRangeException">A coordinate is outside the chunk range.</exception>
    [JsonConstructor]
    public ChunkKey(WorldScope scope, long chunkX, long chunkY)
    {
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _ = new ChunkCoordinate(chunkX, chunkY);
        ChunkX = chunkX;
        ChunkY = chunkY;
    }

    public WorldScope Scope { get; }
    public long ChunkX { get; }
    public long ChunkY { get; }

    [JsonIgnore]
    public ChunkCoordinate Coordinate => new(ChunkX, ChunkY);
}
