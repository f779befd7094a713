using System.Text.Json.Serialization;

namespace Quavenia.World;

/// <summary>
/// A chunk position, in chunks. Both axes lie within ±<see cref="Maximum"/>, so every tile of a
/// chunk fits in signed 64-bit tile space.
/// </summary>
public readonly record struct ChunkCoordinate
{
    public const int Size = WorldGeometry.ChunkSizeTiles;
    public const long Maximum = WorldGeometry.MaximumTileCoordinate / Size;

    [JsonConstructor]
    public ChunkCoordinate(long x, long y)
    {
        if (x is < -Maximum or > Maximum) throw new ArgumentOutOfRangeException(nameof(x));
        if (y is < -Maximum or > Maximum) throw new ArgumentOutOfRangeException(nameof(y));
        X = x;
        Y = y;
    }

    public long X { get; }
    public long Y { get; }

    /// <summary>The chunk the given number of chunks away; throws past the supported range.</summary>
    public ChunkCoordinate Offset(int chunksX, int chunksY) => new(checked(X + chunksX), checked(Y + chunksY));

    /// <summary>The world tile at a local position, each axis 0 to Size - 1.</summary>
    public WorldTileCoordinate TileAt(int localX, int localY)
    {
        if (localX is < 0 or >= Size) throw new ArgumentOutOfRangeException(nameof(localX));
        if (localY is < 0 or >= Size) throw new ArgumentOutOfRangeException(nameof(localY));
        return new(X * Size + localX, Y * Size + localY);
    }
}
