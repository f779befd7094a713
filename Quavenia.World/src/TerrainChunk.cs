/*
 * Holds one chunk's terrain as three parallel per-cell arrays (foreground kind, background kind,
 * protected flag) indexed row-major, plus a revision counter and a dirty flag. A chunk starts
 * either from world generation at revision zero or from an authoritative snapshot. After that,
 * local Mutate edits bump the revision and return deltas, while ApplyAuthoritativeDelta and
 * InstallSnapshot accept outside changes only when their revisions line up. A SHA-256 hash over
 * both layers tells whether two copies at the same revision hold the same content.
 */
using System.Security.Cryptography;

namespace Quavenia.World;

public sealed class TerrainChunk
{
    /// <summary>
    /// Each cell stores its TerrainTileKind cast to a byte, and the getters cast it back.
    /// </summary>
    private readonly byte[] _foreground;
    private readonly byte[] _background;
    /// <summary>
    /// Only the generator sets these flags. Snapshots and deltas carry none, so a chunk built from
    /// a snapshot has every flag false, and InstallSnapshot leaves the existing flags as they are.
    /// </summary>
    private readonly bool[] _protectedCells;

    /// <summary>
    /// The arrays are kept as given, not copied, so each caller passes freshly allocated arrays.
    /// </summary>
    private TerrainChunk(
        ChunkKey key,
        long revision,
        byte[] foreground,
        byte[] background,
        bool[] protectedCells,
        bool dirty)
    {
        Key = key;
        Revision = revision;
        _foreground = foreground;
        _background = background;
        _protectedCells = protectedCells;
        IsDirty = dirty;
    }

    public ChunkKey Key { get; }
    public long Revision { get; private set; }
    public bool IsDirty { get; private set; }

    public static TerrainChunk Generate(ChunkKey key, WorldGenerator generator)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(generator);
        if (key.Scope != generator.Scope)
        {
            throw new ArgumentException(
                "Chunk key and generator scope do not match.",
                nameof(generator));
        }

        var foreground = new byte[TerrainChunkCodec.TileCount];
        var background = new byte[TerrainChunkCodec.TileCount];
        var protectedCells = new bool[TerrainChunkCodec.TileCount];
        var coordinate = key.Coordinate;
        // Visits every cell once, turning local coordinates into tile positions for the generator.
        // The result is clean at revision 0.
        for (var localY = 0; localY < ChunkCoordinate.Size; localY++)
        {
            for (var localX = 0; localX < ChunkCoordinate.Size; localX++)
            {
                var generated = generator.Generate(coordinate.TileAt(localX, localY));
                var index = Index(localX, localY);
                foreground[index] = (byte)generated.Foreground;
                background[index] = (byte)generated.Background;
                protectedCells[index] = generated.IsProtected;
            }
        }

        return new TerrainChunk(key, 0, foreground, background, protectedCells, false);
    }

    /// <summary>
    /// ToArray gives the chunk its own layer arrays, so later writes to the chunk don't reach the
    /// snapshot's arrays.
    /// </summary>
    public static TerrainChunk FromAuthoritativeSnapshot(TerrainChunkSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new TerrainChunk(
            snapshot.Key,
            snapshot.Revision,
            snapshot.Foreground.ToArray(),
            snapshot.Background.ToArray(),
            new bool[TerrainChunkCodec.TileCount],
            false);
    }

    public TerrainTileKind GetForeground(int localX, int localY) =>
        (TerrainTileKind)_foreground[Index(localX, localY)];

    public TerrainTileKind GetBackground(int localX, int localY) =>
        (TerrainTileKind)_background[Index(localX, localY)];

    public bool IsProtected(int localX, int localY) => _protectedCells[Index(localX, localY)];

    public TerrainChunkSnapshot CreateSnapshot() => new(
        Key,
        Revision,
        _foreground,
        _background);

    /// <summary>
    /// With the chunk at revision 7: a snapshot at 6 is Stale, and one at 7 is AlreadyApplied when
    /// its hash matches, else RevisionConflict. A snapshot at 9 is copied in, because snapshots,
    /// unlike deltas, may skip revisions. Installing clears the dirty flag.
    /// </summary>
    public TerrainDeltaApplyResult InstallSnapshot(TerrainChunkSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Key != Key) return TerrainDeltaApplyResult.InvalidDelta;
        if (snapshot.Revision < Revision) return TerrainDeltaApplyResult.Stale;
        if (snapshot.Revision == Revision)
        {
            return string.Equals(
                    snapshot.ContentHash,
                    ComputeContentHash(),
                    StringComparison.Ordinal)
                ? TerrainDeltaApplyResult.AlreadyApplied
                : TerrainDeltaApplyResult.RevisionConflict;
        }

        snapshot.Foreground.CopyTo(_foreground, 0);
        snapshot.Background.CopyTo(_background, 0);
        Revision = snapshot.Revision;
        IsDirty = false;
        return TerrainDeltaApplyResult.Applied;
    }

    public byte[] CopyForeground() => _foreground.ToArray();
    public byte[] CopyBackground() => _background.ToArray();

    public string ComputeContentHash() => ComputeContentHash(_foreground, _background);

    public TerrainDeltaApplyResult ApplyAuthoritativeDelta(
        TerrainChunkDelta delta)
    {
        ArgumentNullException.ThrowIfNull(delta);
        // Malformed deltas are rejected before any revision comparison.
        if (delta.Key != Key ||
            delta.NewRevision != delta.PreviousRevision + 1 ||
            !Enum.IsDefined(delta.Foreground) ||
            !Enum.IsDefined(delta.Background) ||
            delta.OperationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(delta.ActorSessionId))
        {
            return TerrainDeltaApplyResult.InvalidDelta;
        }

        // With Revision 5: a delta 5→6 applies, 4→5 is Stale and 6→7 is RevisionGap.
        if (delta.NewRevision <= Revision)
        {
            return TerrainDeltaApplyResult.Stale;
        }

        if (delta.PreviousRevision != Revision)
        {
            return TerrainDeltaApplyResult.RevisionGap;
        }

        // The bounds check comes after the revision checks, so an out-of-range cell in an old
        // delta reports Stale.
        var index = IndexOrMinusOne(delta.LocalX, delta.LocalY);
        if (index < 0)
        {
            return TerrainDeltaApplyResult.InvalidDelta;
        }

        _foreground[index] = (byte)delta.Foreground;
        _background[index] = (byte)delta.Background;
        Revision = delta.NewRevision;
        // An authoritative delta reflects state held elsewhere, so it marks nothing dirty; only
        // local Mutate calls do. Unsaved local edits in other cells stay unsaved.
        return TerrainDeltaApplyResult.Applied;
    }

    /// <summary>
    /// Index throws before any write, and checked throws OverflowException at long.MaxValue, so a
    /// failed call leaves the chunk unchanged. The returned delta passes the revision checks of
    /// ApplyAuthoritativeDelta on a copy still at previousRevision.
    /// </summary>
    internal TerrainChunkDelta Mutate(
        int localX,
        int localY,
        TerrainTileKind foreground,
        TerrainTileKind background,
        Guid operationId,
        string actorSessionId,
        bool persisted = false)
    {
        var index = Index(localX, localY);
        var previousRevision = Revision;
        var newRevision = checked(previousRevision + 1);
        _foreground[index] = (byte)foreground;
        _background[index] = (byte)background;
        Revision = newRevision;
        // An edit that storage already holds as the chunk's whole snapshot leaves nothing unsaved.
        IsDirty = !persisted;
        return new TerrainChunkDelta(
            Key,
            previousRevision,
            newRevision,
            localX,
            localY,
            foreground,
            background,
            operationId,
            actorSessionId);
    }

    /// <summary>
    /// Hashes the foreground bytes followed by the background bytes (2 × TileCount bytes) and
    /// returns the digest as uppercase hex, so the layer order matters.
    /// </summary>
    public static string ComputeContentHash(
        ReadOnlySpan<byte> foreground,
        ReadOnlySpan<byte> background)
    {
        if (foreground.Length != TerrainChunkCodec.TileCount ||
            background.Length != TerrainChunkCodec.TileCount)
        {
            throw new ArgumentException("Terrain hashes require complete 64x64 layers.");
        }

        var bytes = new byte[foreground.Length + background.Length];
        foreground.CopyTo(bytes);
        background.CopyTo(bytes.AsSpan(foreground.Length));
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// The exception names localX when X is out of range, otherwise localY.
    /// </summary>
    private static int Index(int localX, int localY)
    {
        var index = IndexOrMinusOne(localX, localY);
        if (index >= 0) return index;
        throw new ArgumentOutOfRangeException(
            localX is < 0 or >= ChunkCoordinate.Size ? nameof(localX) : nameof(localY));
    }

    /// <summary>
    /// Row-major layout: (x 3, y 2) maps to 2 × Size + 3. Returning -1 lets the delta path report
    /// InvalidDelta instead of throwing.
    /// </summary>
    private static int IndexOrMinusOne(int localX, int localY) =>
        localX is < 0 or >= ChunkCoordinate.Size ||
        localY is < 0 or >= ChunkCoordinate.Size
            ? -1
            : localY * ChunkCoordinate.Size + localX;
}
