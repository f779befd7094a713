/*
 * Defines the homestead wire messages: a region snapshot, a create-claim request, a change-role
 * request and a command result. Each record validates its fields in its constructor, so a bad
 * instance throws instead of being built; the constructors marked for System.Text.Json mean these
 * checks also run during deserialization. Every constructor calls the snapshot's shared protocol
 * check first, then its own field checks, then assigns. The requests and the result each carry a
 * non-empty operation ID.
 */
using System.Linq;
using Quavenia.Domain;
using Quavenia.World;

namespace Quavenia.Protocol;

/// <summary>Authoritative homestead and protected-area summary for one loaded region.</summary>
public sealed record HomesteadRegionSnapshotMessage
{
    /// <summary>Creates a validated homestead snapshot.</summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public HomesteadRegionSnapshotMessage(
        ProtocolVersion protocolVersion,
        int configurationVersion,
        long protectionRevision,
        int defaultClaimWidthTiles,
        int defaultClaimHeightTiles,
        int defaultContainerCapacitySlots,
        Guid localCharacterId,
        IReadOnlyList<ProtectedWorldArea> protectedAreas,
        IReadOnlyList<HomesteadClaimSummaryMessage> claims,
        IReadOnlyList<HomesteadActorSummaryMessage> onlineActors)
    {
        // The protocol is checked before any other field, so a message with a wrong version fails
        // with that error even if other fields are also bad.
        RequireHomesteadProtocol(protocolVersion);
        // This single condition relies on || short-circuiting: each list's null check comes before
        // the Count and LINQ calls that would otherwise dereference it. Duplicates are found by
        // comparing the count of distinct IDs to the list count. For example, three actors where
        // two share an ID give 2 distinct against 3, so the constructor throws. Protected areas
        // need 1 to 32 entries, while claims and actors may be empty.
        if (configurationVersion != 1 ||
            protectionRevision < 1 ||
            defaultClaimWidthTiles < 1 || defaultClaimWidthTiles > 256 ||
            defaultClaimHeightTiles < 1 || defaultClaimHeightTiles > 256 ||
            defaultContainerCapacitySlots < 1 ||
            defaultContainerCapacitySlots > 200 ||
            protectedAreas is null || protectedAreas.Count is < 1 or > 32 ||
            claims is null || claims.Count > 256 ||
            onlineActors is null || onlineActors.Count > 16 ||
            onlineActors.Select(actor => actor.CharacterId).Distinct().Count() != onlineActors.Count ||
            onlineActors.Any(actor => actor.CharacterId == Guid.Empty || string.IsNullOrWhiteSpace(actor.DisplayName) ||
                actor.DisplayName.Length > 64) ||
            claims.Select(claim => claim.ClaimId).Distinct().Count() != claims.Count ||
            claims.Any(claim => claim.ClaimId == Guid.Empty || claim.Revision < 0 ||
                claim.PermissionRevision < 0 ||
                !Enum.IsDefined(claim.LocalRole)))
        {
            throw new ArgumentException("Homestead snapshot fields are invalid.");
        }

        // This tests every unordered pair of claims for overlap, starting second at first + 1 so
        // no pair is tested twice or against itself. At the 256-claim limit that is 32,640
        // Intersects calls. It runs only after the count limit above has passed.
        for (int first = 0; first < claims.Count; first++)
        {
            for (int second = first + 1; second < claims.Count; second++)
            {
                if (claims[first].Bounds.Intersects(claims[second].Bounds))
                {
                    throw new ArgumentException("Homestead snapshot contains overlapping claims.", nameof(claims));
                }
            }
        }

        // LocalCharacterId is stored without checks, so Guid.Empty is accepted here.
        ProtocolVersion = protocolVersion;
        ConfigurationVersion = configurationVersion;
        ProtectionRevision = protectionRevision;
        DefaultClaimWidthTiles = defaultClaimWidthTiles;
        DefaultClaimHeightTiles = defaultClaimHeightTiles;
        DefaultContainerCapacitySlots = defaultContainerCapacitySlots;
        LocalCharacterId = localCharacterId;
        // ToArray copies each list, so later changes to the caller's lists do not reach this
        // snapshot.
        ProtectedAreas = protectedAreas.ToArray();
        Claims = claims.ToArray();
        OnlineActors = onlineActors.ToArray();
    }

    /// <summary>
    /// Shared by all four message constructors. A null version is rejected, and the major version
    /// must equal the current handshake major exactly. The minor must be at least
    /// HandshakeProtocol.HomesteadProtocolMinor, so a newer minor passes but any other major does
    /// not.
    /// </summary>
    internal static void RequireHomesteadProtocol(ProtocolVersion protocolVersion)
    {
        if (protocolVersion is null || protocolVersion.Major != HandshakeProtocol.CurrentVersion.Major ||
            protocolVersion.Minor < HandshakeProtocol.HomesteadProtocolMinor)
        {
            throw new ArgumentException("Homestead messages require protocol 1.6 or newer.", nameof(protocolVersion));
        }
    }

    /// <summary>Protocol identity.</summary>
    public ProtocolVersion ProtocolVersion { get; }

    /// <summary>Server homestead configuration version.</summary>
    public int ConfigurationVersion { get; }

    /// <summary>Monotonic authoritative protection revision.</summary>
    public long ProtectionRevision { get; }

    /// <summary>Configured width for a full default claim.</summary>
    public int DefaultClaimWidthTiles { get; }

    /// <summary>Configured height for a full default claim.</summary>
    public int DefaultClaimHeightTiles { get; }

    /// <summary>Initial capacity for newly placed owned containers.</summary>
    public int DefaultContainerCapacitySlots { get; }

    /// <summary>Joined local character, or <see cref="Guid.Empty"/>.</summary>
    public Guid LocalCharacterId { get; }

    /// <summary>Authoritative protected areas.</summary>
    public IReadOnlyList<ProtectedWorldArea> ProtectedAreas { get; }

    /// <summary>Authoritative claims intersecting this region.</summary>
    public IReadOnlyList<HomesteadClaimSummaryMessage> Claims { get; }

    /// <summary>Exact connected character identities in this region.</summary>
    public IReadOnlyList<HomesteadActorSummaryMessage> OnlineActors { get; }
}

/// <summary>Request to create a claim.</summary>
public sealed record CreateClaimRequest
{
    /// <summary>Creates a validated claim request.</summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public CreateClaimRequest(ProtocolVersion protocolVersion, Guid operationId, TileRectangle bounds)
    {
        HomesteadRegionSnapshotMessage.RequireHomesteadProtocol(protocolVersion);
        // The operation ID must be non-empty; the bounds rectangle is only null-checked here, not
        // checked for size or position.
        if (operationId == Guid.Empty) throw new ArgumentException("Operation ID is required.", nameof(operationId));
        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        // The null-coalescing throw makes bounds the last check, after the protocol and the
        // operation ID.
        Bounds = bounds ?? throw new ArgumentNullException(nameof(bounds));
    }

    /// <summary>Protocol identity.</summary>
    public ProtocolVersion ProtocolVersion { get; }

    /// <summary>Unique result identity.</summary>
    public Guid OperationId { get; }

    /// <summary>Requested absolute claim rectangle.</summary>
    public TileRectangle Bounds { get; }
}

/// <summary>Owner-only command to change or clear one claim member.</summary>
public sealed record ChangeClaimRoleRequest
{
    /// <summary>Creates a validated role request.</summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public ChangeClaimRoleRequest(
        ProtocolVersion protocolVersion,
        Guid operationId,
        Guid claimId,
        Guid targetCharacterId,
        ClaimRole? role,
        long expectedPermissionRevision)
    {
        HomesteadRegionSnapshotMessage.RequireHomesteadProtocol(protocolVersion);
        // && binds tighter than ||, so Enum.IsDefined runs only when a role is given. A null role
        // passes and means clearing the member. Owner is refused, so this request can never grant
        // ownership, and any undefined numeric role value is refused too. The expected permission
        // revision may be zero.
        if (operationId == Guid.Empty || claimId == Guid.Empty || targetCharacterId == Guid.Empty ||
            role == ClaimRole.Owner || role is not null && !Enum.IsDefined(role.Value) ||
            expectedPermissionRevision < 0)
        {
            throw new ArgumentException("Claim role request fields are invalid.");
        }
        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        ClaimId = claimId;
        TargetCharacterId = targetCharacterId;
        Role = role;
        ExpectedPermissionRevision = expectedPermissionRevision;
    }

    /// <summary>Protocol identity.</summary>
    public ProtocolVersion ProtocolVersion { get; }

    /// <summary>Unique result identity.</summary>
    public Guid OperationId { get; }

    /// <summary>Target claim identity.</summary>
    public Guid ClaimId { get; }

    /// <summary>Existing character whose role changes.</summary>
    public Guid TargetCharacterId { get; }

    /// <summary>Non-owner role, or <c>null</c> to clear.</summary>
    public ClaimRole? Role { get; }

    /// <summary>Current authoritative permission revision.</summary>
    public long ExpectedPermissionRevision { get; }
}

/// <summary>Integration-neutral result for one homestead command.</summary>
public sealed record HomesteadCommandResultMessage
{
    /// <summary>Creates a validated result.</summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public HomesteadCommandResultMessage(
        ProtocolVersion protocolVersion,
        Guid operationId,
        bool accepted,
        string rejectionCode,
        Guid? claimId,
        long permissionRevision)
    {
        HomesteadRegionSnapshotMessage.RequireHomesteadProtocol(protocolVersion);
        // Accepted must match a blank rejection code. Accepted with a null, empty or whitespace
        // code passes, while rejected needs a non-blank code, so accepted with "x" or rejected
        // with "" both throw. Comparing the nullable claimId with Guid.Empty is true only when a
        // value is present and empty, so a null claim ID passes whether the command was accepted
        // or rejected.
        if (operationId == Guid.Empty || accepted != string.IsNullOrWhiteSpace(rejectionCode) ||
            claimId == Guid.Empty || permissionRevision < 0)
        {
            throw new ArgumentException("Homestead result fields are invalid.");
        }
        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        Accepted = accepted;
        RejectionCode = rejectionCode;
        ClaimId = claimId;
        PermissionRevision = permissionRevision;
    }

    /// <summary>Protocol identity.</summary>
    public ProtocolVersion ProtocolVersion { get; }

    /// <summary>Request identity.</summary>
    public Guid OperationId { get; }

    /// <summary>Whether the command committed.</summary>
    public bool Accepted { get; }

    /// <summary>Stable rejection reason.</summary>
    public string RejectionCode { get; }

    /// <summary>Claim identity on success.</summary>
    public Guid? ClaimId { get; }

    /// <summary>Latest permission revision.</summary>
    public long PermissionRevision { get; }
}
