using Quavenia.World;

namespace Quavenia.Inventory;

/// <summary>
/// Access values are bit flags, so they combine with bitwise OR and are tested by masking; None
/// (zero) grants nothing and is the value left after every right is removed.
/// </summary>
[Flags]
public enum ContainerAccess : byte
{
    None = 0,
    Deposit = 1,
    Withdraw = 2,
    DepositAndWithdraw = Deposit | Withdraw,
}

public enum ContainerActionKind : byte
{
    Deposit = 1,
    Withdraw = 2,
}

public interface IContainerPersistence
{
    /// <summary>
    /// maximumSnapshots defaults to 1, so a caller that omits it gets at most one container back
    /// from the region.
    /// </summary>
    IReadOnlyList<ContainerSnapshot> ReadRegionContainers(
        WorldScope scope,
        Guid actorCharacterId,
        int maximumSnapshots = 1);

    ContainerSnapshot ReadContainer(
        WorldScope scope,
        Guid actorCharacterId,
        Guid containerId);

    /// <summary>
    /// expectedClaimRevision guards against stale changes: creation is meant to go through only
    /// while the claim is still at the revision the caller read.
    /// </summary>
    ContainerCreationResult CreateContainer(
        Guid operationId,
        Guid actorCharacterId,
        Guid claimId,
        WorldTileCoordinate position,
        long expectedClaimRevision,
        WorldScope scope,
        int maximumContainersPerClaim,
        int capacitySlots,
        int maximumCapacitySlots);

    ContainerPermissionResult SetContainerAccess(
        Guid operationId,
        Guid actorCharacterId,
        Guid targetCharacterId,
        Guid containerId,
        ContainerAccess access,
        long expectedContainerRevision,
        WorldScope scope);

    ContainerOperationResult TransferContainerStack(
        Guid actorCharacterId,
        ContainerTransferCommand command,
        WorldScope scope);
}

/// <summary>One container as the reading actor sees it: where it stands, its revision, the access that actor holds and
/// the stacks inside, each of which fills one slot.</summary>
public sealed record ContainerSnapshot(
    Guid ContainerId,
    Guid ClaimId,
    Guid OwnerCharacterId,
    WorldTileCoordinate Position,
    int CapacitySlots,
    long Revision,
    ContainerAccess Access,
    IReadOnlyList<ContainerStack> Contents);

public sealed record ContainerStack(Guid StackId, string DefinitionId, int ContentVersion, int Quantity, int MaximumStack);

/// <summary>Result of an idempotent container creation; the container is present once it exists.</summary>
public sealed record ContainerCreationResult(
    Guid OperationId,
    bool Accepted,
    string? RejectionCode,
    ContainerSnapshot? Container,
    bool IsReplay = false);

/// <summary>Result of an idempotent access change, with the container revision it left behind.</summary>
public sealed record ContainerPermissionResult(
    Guid OperationId,
    bool Accepted,
    string? RejectionCode,
    Guid ContainerId,
    long ContainerRevision,
    bool IsReplay = false);

/// <summary>Result of one deposit or withdrawal: both revisions after it and the quantity that moved.</summary>
public sealed record ContainerOperationResult(
    Guid OperationId,
    bool Accepted,
    string? RejectionCode,
    Guid ContainerId,
    long ContainerRevision,
    long InventoryRevision,
    int Quantity,
    bool IsReplay = false);

/// <summary>Move up to <see cref="Quantity"/> of one definition into or out of a container, guarded by the revision the
/// actor observed.</summary>
public sealed record ContainerTransferCommand(
    Guid OperationId,
    Guid ContainerId,
    ContainerActionKind Action,
    string DefinitionId,
    int ContentVersion,
    int Quantity,
    long ObservedContainerRevision);
