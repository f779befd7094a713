/*
 * Captures one chunk's foreground and background tile layers at a revision, after checking that
 * both layers are full-sized, hold only defined tile IDs and match any supplied content hash.
 * Every check runs before any property is set, so bad input throws instead of producing a
 * snapshot.
 */
namespace Quavenia.World;

public sealed record TerrainChunkSnapshot
{
    public TerrainChunkSnapshot(
        ChunkKey key,
        long revision,
        byte[] foreground,
        byte[] background,
        string? contentHash = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(foreground);
        ArgumentNullException.ThrowIfNull(background);

        // Zero is accepted; only negative revisions are rejected.
        if (revision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }
        if (foreground.Length != TerrainChunkCodec.TileCount || background.Length != TerrainChunkCodec.TileCount)
        {
            throw new ArgumentException("A chunk snapshot must contain exactly 4096 cells per layer.");
        }
        if (foreground.Any(tile => !TerrainTileRules.IsDefined(tile)) || background.Any(tile => !TerrainTileRules.IsDefined(tile)))
        {
            throw new ArgumentException("Chunk data contains an unknown tile ID.");
        }

        var expectedHash = TerrainChunk.ComputeContentHash(foreground, background);
        // A null hash skips this check, hex case is ignored, and the stored hash is always the
        // recomputed one.
        if (contentHash is not null && !string.Equals(contentHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Chunk content hash does not match its tile layers.", nameof(contentHash));
        }

        Key = key;
        Revision = revision;
        // Copies the layers so later edits to the caller's arrays do not change the snapshot.
        Foreground = foreground.ToArray();
        Background = background.ToArray();
        ContentHash = expectedHash;
    }

    public ChunkKey Key { get; }
    public long Revision { get; }
    public byte[] Foreground { get; }
    public byte[] Background { get; }
    public string ContentHash { get; }
}
