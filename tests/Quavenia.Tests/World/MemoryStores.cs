using Quavenia.World;

namespace Quavenia.Tests.World;

/// <summary>Terrain storage held in memory: an operation ledger and the last committed snapshot of each chunk.</summary>
sealed class MemoryTerrainStore : ITerrainPersistence
{
    public readonly Dictionary<ChunkKey, TerrainChunkSnapshot> Chunks = [];
    /// <summary>
    /// The stored fingerprint tells a true replay apart from a reused operation id carrying a
    /// different payload.
    /// </summary>
    readonly Dictionary<(Guid, Guid), (string Fingerprint, TerrainActionResult Result)> _ledger = [];

    public DurableOperationLookupStatus LookupOperation(Guid characterId, Guid operationId, string requestFingerprint, out TerrainActionResult? priorResult)
    {
        if (!_ledger.TryGetValue((characterId, operationId), out var entry)) { priorResult = null; return DurableOperationLookupStatus.NotFound; }
        priorResult = entry.Result;
        // A key match with a different fingerprint still hands back the prior result, but reports
        // PayloadMismatch instead of Replayed.
        return entry.Fingerprint == requestFingerprint ? DurableOperationLookupStatus.Replayed : DurableOperationLookupStatus.PayloadMismatch;
    }

    /// <summary>
    /// A chunk never committed yields null.
    /// </summary>
    public TerrainChunkSnapshot LoadChunk(ChunkKey key) => Chunks.GetValueOrDefault(key)!;

    public TerrainActionCommitOutcome CommitTerrainAction(DurableTerrainAction action)
    {
        var status = LookupOperation(action.CharacterId, action.Command.OperationId, action.RequestFingerprint, out var prior);
        // Any ledger hit returns before chunks are touched; the mismatch flag is set only for
        // PayloadMismatch.
        if (status != DurableOperationLookupStatus.NotFound)
            return new(false, prior!, status == DurableOperationLookupStatus.PayloadMismatch);
        // A chunk absent from the store counts as revision 0, so its first delta must state
        // PreviousRevision 0. For example, stored 3 with PreviousRevision 2 throws a conflict
        // carrying 3.
        var stored = Chunks.GetValueOrDefault(action.Delta.Key)?.Revision ?? 0;
        if (stored != action.Delta.PreviousRevision) throw new TerrainRevisionConflictException(stored);
        // Snapshot and ledger are written only after the revision check, so a conflicting commit
        // leaves both unchanged.
        Chunks[action.Delta.Key] = action.UpdatedSnapshot;
        _ledger[(action.CharacterId, action.Command.OperationId)] = (action.RequestFingerprint, action.Result);
        return new(true, null!);
    }
}

/// <summary>Claims held in memory; each role change advances the claim's permission revision.</summary>
sealed class MemoryHomesteadStore : IHomesteadPersistence
{
    public readonly List<HomesteadClaim> Claims = [];

    public IReadOnlyList<HomesteadClaim> ReadRegionClaims(WorldScope scope) =>
        Claims.Where(claim => claim.RealmId == scope.RealmId && claim.RegionId == scope.RegionId).ToArray();

    public ClaimCreationResult CreateClaim(Guid operationId, Guid ownerCharacterId, WorldScope scope, TileRectangle bounds, HomesteadConfiguration configuration)
    {
        // Each new claim gets a fresh id and an empty member list, and creation is always reported
        // as successful.
        var claim = new HomesteadClaim(Guid.NewGuid(), ownerCharacterId, scope.RealmId, scope.RegionId, bounds, 1, 1, []);
        Claims.Add(claim);
        return new(operationId, true, null, claim);
    }

    public ClaimRoleChangeResult ChangeClaimRole(Guid operationId, Guid actorCharacterId, Guid targetCharacterId, Guid claimId, ClaimRole? role, long expectedPermissionRevision, WorldScope scope)
    {
        // An unknown claim id gives index -1, so the list indexer below throws.
        var index = Claims.FindIndex(claim => claim.ClaimId == claimId);
        // Any existing entry for the target is removed first, so a role change replaces rather
        // than duplicates it, and a null role only revokes membership.
        var members = Claims[index].Members.Where(member => member.CharacterId != targetCharacterId).ToList();
        if (role is { } granted) members.Add(new(targetCharacterId, granted, actorCharacterId));
        // The new revision is the caller's expected value plus one, not the stored value plus one;
        // for example, expected 4 stores and returns 5.
        Claims[index] = Claims[index] with { PermissionRevision = expectedPermissionRevision + 1, Members = members };
        return new(operationId, true, null, claimId, expectedPermissionRevision + 1);
    }
}
