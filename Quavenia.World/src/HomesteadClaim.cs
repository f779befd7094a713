namespace Quavenia.World;

/// <summary>
/// One character-owned homestead territory.
/// </summary>
public sealed record HomesteadClaim(
    Guid ClaimId,
    Guid OwnerCharacterId,
    string RealmId,
    string RegionId,
    TileRectangle Bounds,
    long Revision,
    long PermissionRevision,
    IReadOnlyList<ClaimMember> Members)
{
    /// <summary>Returns the claim role of a character, defaulting to no rights.</summary>
    public ClaimRole RoleFor(Guid characterId)
    {
        // The owner check runs first, so an owner also listed in Members still gets Owner,
        // whatever role that entry holds.
        if (characterId == OwnerCharacterId)
        {
            return ClaimRole.Owner;
        }

        // If a character is listed twice, the first entry's role wins; anyone unlisted gets
        // Visitor.
        return Members.FirstOrDefault(member => member.CharacterId == characterId)?.Role ?? ClaimRole.Visitor;
    }
}

/// <summary>Result of an idempotent claim creation operation.</summary>
public sealed record ClaimCreationResult(
    Guid OperationId,
    bool Accepted,
    string? RejectionCode,
    HomesteadClaim? Claim,
    bool IsReplay = false);

/// <summary>Result of an idempotent claim role-change operation.</summary>
public sealed record ClaimRoleChangeResult(
    Guid OperationId,
    bool Accepted,
    string? RejectionCode,
    Guid ClaimId,
    long PermissionRevision,
    bool IsReplay = false);

/// <summary>
/// Raised when an operation ID is reused for a different deterministic claim command.
/// </summary>
public sealed class HomesteadOperationPayloadMismatchException(Guid operationId)
    : InvalidOperationException($"Homestead operation {operationId:D} was already recorded with a different payload.");

/// <summary>
/// Built through Permit or Reject, RejectionCode is null exactly when Allowed is true.
/// </summary>
public readonly record struct TerrainPermissionDecision(
    bool Allowed,
    string? RejectionCode,
    Guid? ClaimId,
    long? PermissionRevision)
{
    /// <summary>
    /// Claim ID and permission revision stay null unless passed.
    /// </summary>
    public static TerrainPermissionDecision Permit(Guid? claimId = null, long? permissionRevision = null) =>
        new(true, null, claimId, permissionRevision);

    public static TerrainPermissionDecision Reject(string code, Guid? claimId = null, long? permissionRevision = null) =>
        new(false, code, claimId, permissionRevision);
}
