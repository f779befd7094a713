using Quavenia.Domain;

namespace Quavenia.World;

/// <summary>Describes one fused terrain read-and-mutate operation.</summary>
/// <param name="OperationId">Stable idempotency identity.</param>
/// <param name="Kind">Kind of terrain action.</param>
/// <param name="Target">Authored chunk and local tile.</param>
/// <param name="ObservedRevision">Revision observed by the caller's render or input decision.</param>
/// <param name="ObservedClaimId">Observed Mining Claim when operating inside one.</param>
/// <param name="ObservedPermissionRevision">Observed permission revision when operating inside a claim.</param>
/// <param name="ObservedProtectionRevision">Observed protection revision when acting outside a claim.</param>
public sealed record TerrainActionCommand(
    Guid OperationId,
    TerrainActionKind Kind,
    WorldTileCoordinate Target,
    long ObservedRevision,
    Guid? ObservedClaimId = null,
    long? ObservedPermissionRevision = null,
    long? ObservedProtectionRevision = null);
