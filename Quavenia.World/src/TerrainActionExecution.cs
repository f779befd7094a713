namespace Quavenia.World;

/// <summary>Result plus the chunk delta that clients must use to reconcile optimistic state.</summary>
/// <param name="Result">Immediate action result.</param>
/// <param name="Delta">Authoritative delta after the operation.</param>
/// <param name="IsReplay">Whether the result came from the operation ledger.</param>
public sealed record TerrainActionExecution(
    TerrainActionResult Result,
    TerrainChunkDelta Delta,
    bool IsReplay);
