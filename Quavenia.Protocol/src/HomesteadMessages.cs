/*
 * Records that describe a homestead claim and an actor for the protocol layer.
 */
using Quavenia.World;

namespace Quavenia.Protocol;

public sealed record HomesteadClaimSummaryMessage(
    Guid ClaimId,
    TileRectangle Bounds,
    long Revision,
    long PermissionRevision,
    ClaimRole LocalRole
);

public sealed record HomesteadActorSummaryMessage(
    Guid CharacterId,
    string DisplayName
);
