/*
 * Bundles an acceptance flag, rejection code, center chunk, chunk radius and read-only snapshot
 * list.
 */
namespace Quavenia.World;

public sealed record TerrainInterestUpdate(
    bool Accepted,
    string RejectionCode,
    ChunkCoordinate Center,
    int RadiusChunks,
    IReadOnlyList<TerrainChunkSnapshot> Snapshots);
