namespace Quavenia.Domain;

/// <summary>Snapshot of one region's ownership plus the live load its owner reports about itself.</summary>
public sealed record RegionOwnershipStatus(
    string RegionId,
    string OwnerProcess,
    Guid? OwnerInstance,
    long Epoch,
    bool OwnerLive,
    string LastHeartbeatUtc,
    int Sessions = 0,
    int Capacity = 0);

public sealed record CoordinatorStatus(string RealmId, IReadOnlyList<RegionOwnershipStatus> Regions);

/// <summary>
/// Pure ownership/lease decisions, mirroring <see cref="RewardRedemptionRules"/>. Kept side-effect
/// free so they are testable without a database: the coordinator adapter resolves liveness and the
/// region catalog from I/O, then defers the actual allocation decision here.
/// </summary>
public static class CoordinatorRules
{
    /// <summary>
    /// Validates a process claim's shared fields.
    /// </summary>
    public static string? Validate(CoordinatorProcessRequest request)
    {
        // Only the first failing check is reported: name, then instance, then realm.
        if (!RegionIds.IsValidProcessName(request.ProcessName))
        {
            return "process_name_invalid";
        }

        if (request.InstanceId == Guid.Empty)
        {
            return "instance_invalid";
        }

        return RegionIds.IsValidRealm(request.RealmId) ? null : "realm_invalid";
    }

    /// <summary>
    /// Reuses the process checks, so process errors take precedence over region_invalid.
    /// </summary>
    public static string? Validate(CoordinatorAssignRequest request) =>
        Validate(new CoordinatorProcessRequest(request.ProcessName, request.InstanceId, request.RealmId, null))
        ?? (RegionIds.IsValidRegion(request.RegionId) ? null : "region_invalid");

    /// <summary>
    /// Decides an assign request (rendezvous handoff). <paramref name="currentEpoch"/> is what the row
    /// holds now; on success the returned epoch is <c>currentEpoch + 1</c> for a first claim or takeover
    /// and <paramref name="currentEpoch"/> for an idempotent re-assert.
    /// Identity checks use both the process name and the instance.
    /// </summary>
    public static (bool Ok, string? Error, long Epoch) Decide(
        bool regionConfigured,
        bool requesterLive,
        string requesterProcess,
        Guid requesterInstance,
        string? ownerProcess,
        Guid? ownerInstance,
        bool ownerLive,
        long currentEpoch)
    {
        // Refusals always return currentEpoch unchanged. Only a claim or takeover bumps it: 4
        // becomes 5, while a re-assert keeps 4.
        if (!regionConfigured)
        {
            return (false, "region_unknown", currentEpoch);
        }

        // This is checked before the re-assert, so a requester that is not live cannot renew even
        // a region it owns.
        if (!requesterLive)
        {
            return (false, "process_not_registered", currentEpoch);
        }

        // Idempotent re-assert: the owning process may renew without bumping the epoch.
        if (ownerProcess == requesterProcess && ownerInstance == requesterInstance)
        {
            return (true, null, currentEpoch);
        }

        // A *live* owner must hand the region off itself; anyone else is refused.
        if (ownerProcess is not null && ownerLive)
        {
            // The same process name with a different instance is not the owner. It is refused
            // while that owner is live and can take over once the owner is stale.
            return (false, "region_owned", currentEpoch);
        }

        // No owner, or a stale one: claim it / take it over and bump the epoch.
        return (true, null, currentEpoch + 1);
    }
}
