/*
 * Groups one terrain action's actor, request fingerprint, command, chunk snapshots before and
 * after, delta and result into a single record.
 */
using Quavenia.Domain;

namespace Quavenia.World;

public sealed record DurableTerrainAction(
    Guid CharacterId,
    string RequestFingerprint,
    string ActorSessionId,
    TerrainActionCommand Command,
    TerrainChunkSnapshot InitialSnapshot,
    TerrainChunkSnapshot UpdatedSnapshot,
    TerrainChunkDelta Delta,
    TerrainActionResult Result,
    bool DropReward = false);

/// <summary>
/// PayloadMismatch here, like DropReward above, defaults to false when a caller omits it.
/// </summary>
public sealed record TerrainActionCommitOutcome(
    bool Committed,
    TerrainActionResult PriorResult,
    bool PayloadMismatch = false);
