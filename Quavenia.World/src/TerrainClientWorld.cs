/*
 * Keeps a client's local copy of terrain for one world scope, limited to the chunks it is
 * currently interested in. SetInterest picks that chunk set and trims the cache to it.
 * ApplySnapshot and ApplyDelta then accept server updates only for those chunks. Tile reads come
 * from cached chunks. Solidity checks fall back to the world generator when a chunk is not cached.
 * Hashing turns cached snapshots into a hex SHA-256 digest, so two sides can compare the terrain
 * they hold.
 */
namespace Quavenia.World;

public sealed class TerrainClientWorld
{
    private readonly WorldGenerator _generator;
    /// <summary>
    /// Each SetInterest call replaces this set with a new one rather than editing it in place. The
    /// update methods reject any key that is not in it.
    /// </summary>
    private HashSet<ChunkKey> _interestKeys = [];

    public TerrainClientWorld(WorldScope scope, int chunkCacheCapacity = 16)
    {
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _generator = new WorldGenerator(scope);
        Cache = new TerrainChunkCache(chunkCacheCapacity);
    }

    public WorldScope Scope { get; }
    public TerrainChunkCache Cache { get; }
    public int InterestChunkCount => _interestKeys.Count;
    public IReadOnlySet<ChunkKey> InterestKeys => _interestKeys;

    /// <summary>
    /// Only a radius of 1 is accepted, so the set is always the 3x3 block of nine chunks. For
    /// example, center (5,5) gives chunk X and Y values from 4 to 6.
    /// </summary>
    public IReadOnlySet<ChunkKey> SetInterest(ChunkCoordinate center, int radiusChunks = 1)
    {
        if (radiusChunks != 1)
            throw new ArgumentOutOfRangeException(nameof(radiusChunks));

        var next = new HashSet<ChunkKey>();
        for (var dy = -radiusChunks; dy <= radiusChunks; dy++)
        for (var dx = -radiusChunks; dx <= radiusChunks; dx++)
        {
            var chunk = center.Offset(dx, dy);
            next.Add(new ChunkKey(Scope, chunk.X, chunk.Y));
        }

        // The cache is trimmed to the new set before that set replaces the old one.
        Cache.EvictOutside(next);
        _interestKeys = next;
        return _interestKeys;
    }

    public TerrainClientUpdateResult ApplySnapshot(TerrainChunkSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Key.Scope != Scope || !_interestKeys.Contains(snapshot.Key))
            return TerrainClientUpdateResult.OutOfInterest;

        // If the chunk is not cached yet, it is created from the snapshot itself. The factory
        // ignores its key argument and uses the snapshot's key. A chunk that is already cached
        // installs the snapshot instead.
        if (!Cache.TryGet(snapshot.Key, out var chunk))
        {
            if (!Cache.TryGetOrLoad(
                    snapshot.Key,
                    _ => TerrainChunk.FromAuthoritativeSnapshot(snapshot),
                    out _,
                    out _))
                return TerrainClientUpdateResult.Invalid;

            return TerrainClientUpdateResult.Applied;
        }

        // Any install result other than Applied or Stale is reported as Invalid.
        return chunk!.InstallSnapshot(snapshot) switch
        {
            TerrainDeltaApplyResult.Applied => TerrainClientUpdateResult.Applied,
            TerrainDeltaApplyResult.Stale => TerrainClientUpdateResult.Stale,
            _ => TerrainClientUpdateResult.Invalid
        };
    }

    public TerrainClientUpdateResult ApplyDelta(TerrainChunkDelta delta)
    {
        ArgumentNullException.ThrowIfNull(delta);
        if (delta.Key.Scope != Scope || !_interestKeys.Contains(delta.Key))
            return TerrainClientUpdateResult.OutOfInterest;
        // Deltas never create a chunk. A snapshot must have been applied first, or the result is
        // MissingChunk.
        if (!Cache.TryGet(delta.Key, out var chunk) || chunk is null)
            return TerrainClientUpdateResult.MissingChunk;

        return chunk.ApplyAuthoritativeDelta(delta) switch
        {
            TerrainDeltaApplyResult.Applied => TerrainClientUpdateResult.Applied,
            TerrainDeltaApplyResult.Stale => TerrainClientUpdateResult.Stale,
            TerrainDeltaApplyResult.RevisionGap => TerrainClientUpdateResult.RevisionGap,
            _ => TerrainClientUpdateResult.Invalid
        };
    }

    public bool TryGetChunk(ChunkKey key, out TerrainChunk? chunk) => Cache.TryGet(key, out chunk);

    public bool TryGetTile(WorldTileCoordinate coordinate, out TerrainTileKind foreground, out TerrainTileKind background)
    {
        var key = new ChunkKey(Scope, coordinate.Chunk.X, coordinate.Chunk.Y);
        if (Cache.TryGet(key, out var chunk) && chunk is not null)
        {
            foreground = chunk.GetForeground(coordinate.LocalX, coordinate.LocalY);
            background = chunk.GetBackground(coordinate.LocalX, coordinate.LocalY);
            return true;
        }

        // When the chunk is not cached, both layers report Air and the method returns false.
        foreground = TerrainTileKind.Air;
        background = TerrainTileKind.Air;
        return false;
    }

    /// <summary>
    /// The cached foreground wins when present. Otherwise the generator's tile is used, so chunks
    /// that were never received still answer solidity checks.
    /// </summary>
    public bool IsSolidTile(long tileX, long tileY)
    {
        var coordinate = new WorldTileCoordinate(tileX, tileY);
        if (TryGetTile(coordinate, out var foreground, out _))
            return foreground is not TerrainTileKind.Air;
        return _generator.Generate(coordinate).Foreground is not TerrainTileKind.Air;
    }

    public string ComputeInterestHash()
    {
        var snapshots = new List<TerrainChunkSnapshot>(_interestKeys.Count);
        foreach (var key in _interestKeys.OrderBy(key => key.ChunkX).ThenBy(key => key.ChunkY))
        {
            // Interest keys with no cached chunk are skipped, so the hash covers only the chunks
            // actually held.
            if (!Cache.TryGet(key, out var chunk) || chunk is null)
                continue;
            snapshots.Add(chunk.CreateSnapshot());
        }

        return ComputeWorldHash(snapshots);
    }

    public static string ComputeWorldHash(IEnumerable<TerrainChunkSnapshot> snapshots)
    {
        ArgumentNullException.ThrowIfNull(snapshots);

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // Sorting by scope fields and then chunk coordinates makes the digest independent of
            // the order of the input snapshots.
            foreach (var item in snapshots
                .OrderBy(item => item.Key.Scope.RealmId, StringComparer.Ordinal)
                .ThenBy(item => item.Key.Scope.RegionId, StringComparer.Ordinal)
                .ThenBy(item => item.Key.Scope.Seed)
                .ThenBy(item => item.Key.Scope.GeneratorVersion)
                .ThenBy(item => item.Key.ChunkX)
                .ThenBy(item => item.Key.ChunkY))
            {
                // BinaryWriter length-prefixes strings, so adjacent string fields cannot run
                // together into the same bytes.
                writer.Write(item.Key.Scope.RealmId);
                writer.Write(item.Key.Scope.RegionId);
                writer.Write(item.Key.Scope.Seed);
                writer.Write(item.Key.Scope.GeneratorVersion);
                writer.Write(item.Key.ChunkX);
                writer.Write(item.Key.ChunkY);
                writer.Write(item.Revision);
                writer.Write(item.ContentHash);
            }

            // The writer is flushed and disposed while leaveOpen keeps the stream usable, so
            // ToArray below sees every written byte.
            writer.Flush();
        }

        // The result is the uppercase hex form of the 32-byte SHA-256 digest, which is 64
        // characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream.ToArray()));
    }
}
