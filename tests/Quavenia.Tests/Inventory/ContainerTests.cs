using Quavenia.Inventory;
using Quavenia.Protocol;
using Quavenia.Tests.Protocol;
using Quavenia.World;

namespace Quavenia.Tests.Inventory;

public class ContainerTests
{
    static readonly WorldScope Scope = new("home", "dev_region_2", 7, 3);

    /// <summary>The caller's store, handed in: containers in memory, the owner's grants and one stack a definition.</summary>
    sealed class MemoryContainers : IContainerPersistence
    {
        readonly Dictionary<Guid, ContainerSnapshot> _containers = [];
        readonly Dictionary<(Guid, Guid), ContainerAccess> _grants = [];

        public IReadOnlyList<ContainerSnapshot> ReadRegionContainers(WorldScope scope, Guid actor, int maximumSnapshots = 1) =>
            [.. _containers.Keys.Take(maximumSnapshots).Select(id => ReadContainer(scope, actor, id))];

        public ContainerSnapshot ReadContainer(WorldScope scope, Guid actor, Guid id) => _containers[id] with
        {
            Access = _containers[id].OwnerCharacterId == actor ? ContainerAccess.DepositAndWithdraw : _grants.GetValueOrDefault((id, actor)),
        };

        public ContainerCreationResult CreateContainer(Guid operationId, Guid actor, Guid claimId, WorldTileCoordinate position,
            long expectedClaimRevision, WorldScope scope, int maximumContainersPerClaim, int capacitySlots, int maximumCapacitySlots)
        {
            var container = new ContainerSnapshot(Guid.NewGuid(), claimId, actor, position, capacitySlots, 0, ContainerAccess.DepositAndWithdraw, []);
            _containers[container.ContainerId] = container;
            return new(operationId, true, null, container);
        }

        public ContainerPermissionResult SetContainerAccess(Guid operationId, Guid actor, Guid target, Guid id, ContainerAccess access,
            long expectedContainerRevision, WorldScope scope)
        {
            var container = _containers[id];
            if (container.OwnerCharacterId != actor || container.Revision != expectedContainerRevision)
                return new(operationId, false, "revision_stale", id, container.Revision);
            _grants[(id, target)] = access;
            _containers[id] = container with { Revision = container.Revision + 1 };
            return new(operationId, true, null, id, container.Revision + 1);
        }

        public ContainerOperationResult TransferContainerStack(Guid actor, ContainerTransferCommand command, WorldScope scope)
        {
            var container = ReadContainer(scope, actor, command.ContainerId);
            if (!container.Access.HasFlag((ContainerAccess)command.Action))
                return new(command.OperationId, false, "access_denied", container.ContainerId, container.Revision, 0, 0);
            var held = container.Contents.Sum(s => s.Quantity) + (command.Action == ContainerActionKind.Deposit ? command.Quantity : -command.Quantity);
            _containers[container.ContainerId] = _containers[container.ContainerId] with
            {
                Revision = container.Revision + 1,
                Contents = [new(Guid.NewGuid(), command.DefinitionId, command.ContentVersion, held, 99)],
            };
            return new(command.OperationId, true, null, container.ContainerId, container.Revision + 1, 1, command.Quantity);
        }
    }

    [Fact]
    public void P6_ContainerRequestsReachTheHandedInStoreAndItsSnapshotsTravelBack()
    {
        IContainerPersistence store = new MemoryContainers();
        Guid owner = Guid.NewGuid(), friend = Guid.NewGuid();
        var create = Wire.Trip(new CreateContainerRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), new WorldTileCoordinate(10, -4), 2, 8));
        var chest = store.CreateContainer(create.OperationId, owner, create.ClaimId, create.Position, create.ExpectedClaimRevision, Scope, 4, create.CapacitySlots, 200).Container!;
        var share = Wire.Trip(new SetContainerAccessRequest(Wire.V, Guid.NewGuid(), friend, chest.ContainerId, (byte)ContainerAccess.Deposit, 0));
        Assert.True(store.SetContainerAccess(share.OperationId, owner, share.TargetCharacterId, share.ContainerId, (ContainerAccess)share.Access, share.ExpectedContainerRevision, Scope).Accepted);

        var deposit = Wire.Trip(new TransferContainerStackRequest(Wire.V, Guid.NewGuid(), chest.ContainerId, 1, "iron_ore", 1, 5, 1)).ToCommand();
        Assert.True(store.TransferContainerStack(friend, deposit, Scope).Accepted);
        var withdraw = Wire.Trip(new TransferContainerStackRequest(Wire.V, Guid.NewGuid(), chest.ContainerId, 2, "iron_ore", 1, 5, 2)).ToCommand();
        Assert.Equal("access_denied", store.TransferContainerStack(friend, withdraw, Scope).RejectionCode);

        var seen = Assert.Single(store.ReadRegionContainers(Scope, friend));
        var summary = new ContainerSummaryMessage(seen.ContainerId, seen.ClaimId, seen.OwnerCharacterId, seen.Position, seen.CapacitySlots, seen.Revision,
            seen.Access.HasFlag(ContainerAccess.Deposit), seen.Access.HasFlag(ContainerAccess.Withdraw),
            [.. seen.Contents.Select(s => new ContainerStackSummaryMessage(s.StackId, s.DefinitionId, s.ContentVersion, s.Quantity, s.MaximumStack))]);
        var received = Assert.Single(Wire.Trip(new ContainerRegionSnapshotMessage(Wire.V, [summary])).Containers);
        Assert.Equal((true, false, 5, new WorldTileCoordinate(10, -4)), (received.CanDeposit, received.CanWithdraw, received.Contents[0].Quantity, received.Position));
    }

    [Fact]
    public void P6_ContainerMessagesRefuseFieldsOutsideTheirBounds()
    {
        var stack = new ContainerStackSummaryMessage(Guid.NewGuid(), "dirt", 1, 1, 99);
        var full = new ContainerSummaryMessage(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), new(0, 0), 1, 0, true, true, [stack, stack]);
        Assert.Throws<ArgumentException>(() => new ContainerRegionSnapshotMessage(Wire.V, [full]));
        Assert.Throws<ArgumentException>(() => new CreateContainerRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), new(0, 0), 0, 201));
        Assert.Throws<ArgumentException>(() => new SetContainerAccessRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 4, 0));
        Assert.Throws<ArgumentException>(() => new TransferContainerStackRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), 3, "dirt", 1, 1, 0));
        Assert.Throws<ArgumentException>(() => new TransferContainerStackRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), 1, "dirt", 1, 10_000, 0));
        Assert.Throws<ArgumentException>(() => new TransferContainerStackRequest(new ProtocolVersion(1, 5), Guid.NewGuid(), Guid.NewGuid(), 1, "dirt", 1, 1, 0));
    }
}
