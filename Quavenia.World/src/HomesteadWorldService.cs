/*
 * Keeps a validated in-memory snapshot of homestead claims for one realm and region scope, and
 * answers claim lookups and terrain permission checks from it. Claim creation and role changes
 * first check the request locally, then hand it to the optional persistence layer, and after it is
 * accepted they reread the whole region so the snapshot matches storage. Every read and
 * replacement of the snapshot happens under one lock. Each reread validates the full persisted set
 * before installing it and throws rather than installing state that breaks the limits. The
 * constructor reads nothing, so claims stay empty until Load or an accepted change runs, and
 * ClaimAccessRules decides which actions each claim role may perform.
 */
using Quavenia.Domain;

namespace Quavenia.World;

public sealed class HomesteadWorldService
{
    /// <summary>
    /// When null, reloads produce an empty claim set and both mutation paths return
    /// "persistence_required" or fail earlier.
    /// </summary>
    private readonly IHomesteadPersistence? _persistence;
    private readonly object _gate = new();
    /// <summary>
    /// Assigned only in LoadUnderLock, after validation passes, and replaced as a whole array
    /// rather than edited in place.
    /// </summary>
    private HomesteadClaim[] _claims = Array.Empty<HomesteadClaim>();

    public HomesteadWorldService(WorldScope scope, HomesteadConfiguration configuration, IHomesteadPersistence? persistence)
    {
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        Configuration.Validate();
        _persistence = persistence;
    }

    public WorldScope Scope { get; }
    public HomesteadConfiguration Configuration { get; }

    public void Load()
    {
        lock (_gate)
        {
            // Runs under the same lock as the read, so no caller ever sees claims that failed
            // these checks. If a check throws, _claims still holds its previous array.
            LoadUnderLock();
        }
    }

    public IReadOnlyList<HomesteadClaim> ReadClaims()
    {
        // Hands out a copy, so callers cannot change the shared snapshot.
        lock (_gate) return _claims.ToArray();
    }

    public ClaimCreationResult CreateClaim(Guid operationId, Guid ownerCharacterId, TileRectangle bounds)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        lock (_gate)
        {
            // The checks run in a fixed order and the first failure names the reason, so an empty
            // operation id is reported even when persistence is also missing.
            if (operationId == Guid.Empty) return new ClaimCreationResult(operationId, false, "operation_id_invalid", null, false);
            if (_persistence is null) return new ClaimCreationResult(operationId, false, "persistence_required", null, false);
            if (ownerCharacterId == Guid.Empty) return new ClaimCreationResult(operationId, false, "character_required", null, false);
            if (!IsAllowedClaimBounds(bounds, out var boundsReason))
                return new ClaimCreationResult(operationId, false, boundsReason, null, false);
            // Overlap with existing claims and per-owner caps are not checked here; they are
            // checked when the region is reread after persistence accepts.
            if (Configuration.ProtectedAreas.Any(area => area.Bounds.Intersects(bounds)))
                return new ClaimCreationResult(operationId, false, "claim_intersects_protected_area", null, false);
            var result = _persistence.CreateClaim(operationId, ownerCharacterId, Scope, bounds, Configuration);
            // If the reread fails validation it throws out of this method, and the previous
            // snapshot stays in place.
            if (result.Accepted) LoadUnderLock();
            return result;
        }
    }

    public ClaimRoleChangeResult ChangeRole(Guid operationId, Guid actorCharacterId, Guid targetCharacterId,
        Guid claimId, ClaimRole? role, long expectedPermissionRevision)
    {
        lock (_gate)
        {
            if (operationId == Guid.Empty)
                return new ClaimRoleChangeResult(operationId, false, "operation_id_invalid", claimId, 0, false);
            if (actorCharacterId == Guid.Empty || targetCharacterId == Guid.Empty)
                return new ClaimRoleChangeResult(operationId, false, "character_required", claimId, 0, false);
            if (claimId == Guid.Empty || expectedPermissionRevision < 0)
                return new ClaimRoleChangeResult(operationId, false, "request_invalid", claimId, 0, false);
            // A null role passes through to persistence unchanged, while Owner and values outside
            // the enum are refused.
            if (role == ClaimRole.Owner || (role is not null && !Enum.IsDefined(role.Value)))
                return new ClaimRoleChangeResult(operationId, false, "claim_role_invalid", claimId, 0, false);

            var claim = _claims.FirstOrDefault(claim => claim.ClaimId == claimId);
            if (claim is null)
                return new ClaimRoleChangeResult(operationId, false, "claim_not_found", claimId, 0, false);
            // Rejections from here on carry the claim's current permission revision, so the caller
            // can refresh and retry.
            if (claim.OwnerCharacterId != actorCharacterId)
                return new ClaimRoleChangeResult(operationId, false, "claim_owner_required", claimId, claim.PermissionRevision, false);
            // Example: the caller read revision 4, but the snapshot now holds 5, so the request
            // fails with "permission_revision_conflict" and returns 5.
            if (claim.PermissionRevision != expectedPermissionRevision)
                return new ClaimRoleChangeResult(operationId, false, "permission_revision_conflict", claimId, claim.PermissionRevision, false);

            // With no persistence the snapshot is always empty, so in practice "claim_not_found"
            // is returned before this check is reached.
            if (_persistence is null)
                return new ClaimRoleChangeResult(operationId, false, "persistence_required", claimId, claim.PermissionRevision, false);
            var result = _persistence.ChangeClaimRole(
                operationId,
                actorCharacterId,
                targetCharacterId,
                claimId,
                role,
                expectedPermissionRevision,
                Scope);
            if (result.Accepted) LoadUnderLock();
            return result;
        }
    }

    public TerrainPermissionDecision AuthorizeTerrain(Guid actorCharacterId, WorldTileCoordinate target,
        ClaimAction action, Guid? observedClaimId = null, long? observedPermissionRevision = null,
        long? observedProtectionRevision = null)
    {
        lock (_gate)
        {
            // The caller must echo the current protection revision, and a null value counts as a
            // mismatch, so this check runs before any location test.
            if (observedProtectionRevision != Configuration.ProtectionRevision)
                return TerrainPermissionDecision.Reject("protection_revision_conflict");
            if (Configuration.ProtectedAreas.Any(area => area.Bounds.Contains(target)))
                return TerrainPermissionDecision.Reject("terrain_protected");
            // Validated claims never overlap, so at most one claim can contain the tile.
            var claim = _claims.FirstOrDefault(candidate => candidate.Bounds.Contains(target));
            // An unclaimed tile is permitted only if the caller also saw no claim there; a
            // remembered claim id or revision means the caller's view is out of date.
            if (claim is null)
                return observedClaimId is not null || observedPermissionRevision is not null
                    ? TerrainPermissionDecision.Reject("claim_snapshot_stale")
                    : TerrainPermissionDecision.Permit();
            // Both observed values must match. Example: the caller observed revision 2 while the
            // claim is at 3, so the request is rejected with the current id and revision 3.
            if (observedClaimId != claim.ClaimId || observedPermissionRevision != claim.PermissionRevision)
                return TerrainPermissionDecision.Reject("permission_revision_conflict", claim.ClaimId, claim.PermissionRevision);

            // An empty actor id is treated as a Visitor instead of being looked up on the claim.
            var role = actorCharacterId == Guid.Empty ? ClaimRole.Visitor : claim.RoleFor(actorCharacterId);
            return ClaimAccessRules.Allows(role, action)
                ? TerrainPermissionDecision.Permit(claim.ClaimId, claim.PermissionRevision)
                : TerrainPermissionDecision.Reject("claim_permission_denied", claim.ClaimId, claim.PermissionRevision);
        }
    }

    public HomesteadClaim? FindClaim(Guid claimId)
    {
        lock (_gate) return _claims.FirstOrDefault(claim => claim.ClaimId == claimId);
    }

    public HomesteadClaim? FindClaimAt(WorldTileCoordinate coordinate)
    {
        lock (_gate) return _claims.FirstOrDefault(claim => claim.Bounds.Contains(coordinate));
    }

    /// <summary>
    /// Size limits are tested before the vertical range, so a rectangle that fails both reports
    /// "claim_size_exceeded".
    /// </summary>
    private bool IsAllowedClaimBounds(TileRectangle bounds, out string reason)
    {
        if (bounds.Width > Configuration.MaximumClaimWidthTiles
            || bounds.Height > Configuration.MaximumClaimHeightTiles
            || bounds.Area > Configuration.MaximumClaimAreaTiles)
        {
            reason = "claim_size_exceeded";
            return false;
        }

        if (bounds.Y < Configuration.MinimumClaimY
            || bounds.BottomExclusive > Configuration.MaximumClaimBottomExclusive)
        {
            reason = "claim_vertical_range_invalid";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    private void LoadUnderLock()
    {
        // The result is materialized into an array, so the exact instance that is validated is the
        // one that gets stored.
        var claims = _persistence?.ReadRegionClaims(Scope).ToArray() ?? Array.Empty<HomesteadClaim>();
        ValidateLoadedClaims(claims);
        _claims = claims;
    }

    private void ValidateLoadedClaims(IReadOnlyList<HomesteadClaim> claims)
    {
        // An oversized set makes the load throw rather than being trimmed, and the previous
        // snapshot is kept.
        if (claims.Count > Configuration.MaximumClaimsPerRegion)
            throw new InvalidOperationException(
                "Persisted homestead state exceeds the configured region claim cap; recovery is unsafe.");

        // Claims are grouped by owner, and each owner's claim count and summed area are compared
        // with the per-character limits.
        if (claims.GroupBy(claim => claim.OwnerCharacterId)
            .Any(ownerClaims => ownerClaims.Count() > Configuration.MaximumClaimsPerCharacter
                || ownerClaims.Sum(claim => claim.Bounds.Area) > Configuration.MaximumTotalClaimAreaTilesPerCharacter))
        {
            throw new InvalidOperationException(
                "Persisted homestead state exceeds an owner's configured claim limits; recovery is unsafe.");
        }

        for (var i = 0; i < claims.Count; i++)
        {
            var claim = claims[i];
            if (claim.ClaimId == Guid.Empty
                || claim.OwnerCharacterId == Guid.Empty
                || claim.Revision < 0
                || claim.PermissionRevision < 0
                || !string.Equals(claim.RealmId, Scope.RealmId, StringComparison.Ordinal)
                || !string.Equals(claim.RegionId, Scope.RegionId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Persisted homestead state contains an invalid claim identity or revision.");
            }
            // Persisted claims are held to the current size, vertical and protected-area rules, so
            // tightening the configuration can make a stored region refuse to load.
            if (!IsAllowedClaimBounds(claim.Bounds, out _)
                || Configuration.ProtectedAreas.Any(area => area.Bounds.Intersects(claim.Bounds)))
                throw new InvalidOperationException(
                    "Persisted homestead claim violates the active size, vertical, or protected-area policy; recovery is unsafe.");
            // Within one claim, a member may not be the owner, hold the Owner role, have an empty
            // granter, or appear twice.
            var memberIds = new HashSet<Guid>();
            foreach (var member in claim.Members)
            {
                if (member.CharacterId == Guid.Empty
                    || member.CharacterId == claim.OwnerCharacterId
                    || member.GrantedByCharacterId == Guid.Empty
                    || member.Role is not (ClaimRole.Member or ClaimRole.Builder or ClaimRole.Visitor)
                    || !memberIds.Add(member.CharacterId))
                    throw new InvalidOperationException("Persisted claim ACL is invalid; recovery is unsafe.");
            }
            // Each pair of claims is compared once (j starts after i), so overlap checking grows
            // with the square of the claim count.
            for (var j = i + 1; j < claims.Count; j++)
            {
                if (claims[i].Bounds.Intersects(claims[j].Bounds))
                    throw new InvalidOperationException("Persisted homestead state contains overlapping claims; region recovery is unsafe.");
            }
        }
    }
}

public static class ClaimAccessRules
{
    /// <summary>
    /// Owner is allowed everything. Visitor may View, Enter and UseFacility, Member adds Harvest,
    /// and Builder adds EditTerrain and UseBlueprint. Any other role and action pair is denied.
    /// </summary>
    public static bool Allows(ClaimRole role, ClaimAction action) => role switch
    {
        ClaimRole.Owner => true,
        ClaimRole.Builder when action is ClaimAction.UseBlueprint or ClaimAction.EditTerrain or
            ClaimAction.UseFacility or ClaimAction.Harvest or ClaimAction.View or ClaimAction.Enter => true,
        ClaimRole.Member when action is ClaimAction.View or ClaimAction.Enter or ClaimAction.Harvest or ClaimAction.UseFacility => true,
        ClaimRole.Visitor when action is ClaimAction.View or ClaimAction.Enter or ClaimAction.UseFacility => true,
        _ => false
    };
}
