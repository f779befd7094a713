/*
 * Defines the wire messages for homestead storage containers: per-stack and per-container
 * summaries, a region snapshot that lists containers, and a request to create a container. The
 * snapshot and the request each check the homestead protocol version first, then check their
 * fields, and throw ArgumentException before setting any property. This holds whether they are
 * built directly or by System.Text.Json through the JsonConstructor.
 */
using System.Text.Json.Serialization;
using Quavenia.World;

namespace Quavenia.Protocol;

/// <summary>
/// Nothing here checks Quantity against MaximumStack or checks the identifiers.
/// </summary>
public sealed record ContainerStackSummaryMessage(
    Guid StackId,
    string DefinitionId,
    int ContentVersion,
    int Quantity,
    int MaximumStack);

/// <summary>
/// These fields are checked only when the summary arrives inside a region snapshot.
/// </summary>
public sealed record ContainerSummaryMessage(
    Guid ContainerId,
    Guid ClaimId,
    Guid OwnerCharacterId,
    WorldTileCoordinate Position,
    int CapacitySlots,
    long Revision,
    bool CanDeposit,
    bool CanWithdraw,
    IReadOnlyList<ContainerStackSummaryMessage> Contents);

public sealed record ContainerRegionSnapshotMessage
{
    public ProtocolVersion ProtocolVersion { get; }
    public IReadOnlyList<ContainerSummaryMessage> Containers { get; }

    [JsonConstructor]
    public ContainerRegionSnapshotMessage(
        ProtocolVersion protocolVersion,
        IReadOnlyList<ContainerSummaryMessage> containers)
    {
        HomesteadRegionSnapshotMessage.RequireHomesteadProtocol(protocolVersion);
        // A container passes if its three IDs are non-empty, its capacity is 1 to 200, its
        // revision is not negative and its stack count fits its capacity, so capacity 4 with 5
        // stacks fails. One bad container, or more than 8192 of them, rejects the whole snapshot.
        if (containers is null
            || containers.Count > 8192
            || containers.Any(container => container.ContainerId == Guid.Empty
                || container.ClaimId == Guid.Empty
                || container.OwnerCharacterId == Guid.Empty
                || container.CapacitySlots is < 1 or > 200
                || container.Revision < 0
                || container.Contents is null
                || container.Contents.Count > container.CapacitySlots))
        {
            throw new ArgumentException("Container snapshot fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        // Copying to an array keeps later changes to the caller's list out of the snapshot.
        Containers = containers.ToArray();
    }
}

public sealed record CreateContainerRequest
{
    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public Guid ClaimId { get; }
    public WorldTileCoordinate Position { get; }
    public long ExpectedClaimRevision { get; }
    public int CapacitySlots { get; }

    [JsonConstructor]
    public CreateContainerRequest(
        ProtocolVersion protocolVersion,
        Guid operationId,
        Guid claimId,
        WorldTileCoordinate position,
        long expectedClaimRevision,
        int capacitySlots)
    {
        HomesteadRegionSnapshotMessage.RequireHomesteadProtocol(protocolVersion);
        // Position is not checked, an expected claim revision of 0 passes, and capacity uses the
        // same 1 to 200 range as snapshots.
        if (operationId == Guid.Empty
            || claimId == Guid.Empty
            || expectedClaimRevision < 0
            || capacitySlots is < 1 or > 200)
        {
            throw new ArgumentException("Container creation fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        ClaimId = claimId;
        Position = position;
        ExpectedClaimRevision = expectedClaimRevision;
        CapacitySlots = capacitySlots;
    }
}
