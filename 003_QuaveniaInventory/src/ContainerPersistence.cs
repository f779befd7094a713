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
