/*
 * Positional record with value equality, holding one chunk tile's foreground and background kinds
 * plus previous and new revision numbers.
 */
using System;

namespace Quavenia.World;

public sealed record TerrainChunkDelta(
    ChunkKey Key,
    long PreviousRevision,
    long NewRevision,
    int LocalX,
    int LocalY,
    TerrainTileKind Foreground,
    TerrainTileKind Background,
    Guid OperationId,
    string ActorSessionId
);
