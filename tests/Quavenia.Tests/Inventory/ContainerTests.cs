/*
 * Checks the client storage panel against container protocol messages. A chest snapshot opens the
 * panel, and a deposit is tracked as a pending action and sent with the panel's revision. A
 * successful command result clears the pending entry, and a newer snapshot refreshes the contents.
 * The second test checks that container message constructors throw ArgumentException on
 * out-of-range fields.
 */
using Quavenia.Client;
using Quavenia.Inventory;
using Quavenia.Protocol;
using Quavenia.Tests.Protocol;
using Quavenia.World;

namespace Quavenia.Tests.Inventory;

public class ContainerTests
{
    [Fact]
    public void P6_AChestSnapshotOpensTheStoragePanelAndATransferTravelsWithItsRevision()
    {
        // Revision 3 and the two flags (true, false) are what the panel later reports as its
        // revision and as deposit only.
        var chest = new ContainerSummaryMessage(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), new WorldTileCoordinate(10, -4), 8, 3, true, false,
            [new ContainerStackSummaryMessage(Guid.NewGuid(), "iron_ore", 1, 5, 99)]);
        var panel = new StoragePanel();
        panel.Open(Assert.Single(Wire.Trip(new ContainerRegionSnapshotMessage(Wire.V, [chest])).Containers));
        Assert.Equal("deposit only", StoragePanel.AccessText(panel.Chest));

        var operation = Guid.NewGuid();
        // The pending entry is keyed by action kind and definition id; the result for the same
        // operation id removes it, bringing Count to 0.
        Assert.True(panel.Pending.TryBegin(StoragePanel.ActionKey(ContainerActionKind.Deposit, "iron_ore"), operation, 0));
        var sent = Wire.Trip(new TransferContainerStackRequest(Wire.V, operation, panel.Chest.ContainerId, (byte)ContainerActionKind.Deposit, "iron_ore", 1, 5, panel.Revision));
        Assert.Equal(3, sent.ObservedContainerRevision);
        panel.OnResult(Wire.Trip(new ContainerCommandResultMessage(Wire.V, sent.OperationId, true, "", sent.ContainerId, 4, 1, 5)));
        Assert.Equal(0, panel.Pending.Count);

        // A snapshot at revision 4 holding 10 ore replaces the panel's chest and is reported as
        // Refreshed.
        var stored = chest with { Revision = 4, Contents = [chest.Contents[0] with { Quantity = 10 }] };
        Assert.Equal(PanelNotice.Refreshed, panel.Apply(Wire.Trip(new ContainerRegionSnapshotMessage(Wire.V, [stored])).Containers));
        Assert.Equal((4, 10), (panel.Revision, panel.Chest.Contents[0].Quantity));
    }

    [Fact]
    public void P6_ContainerMessagesRefuseFieldsOutsideTheirBounds()
    {
        var stack = new ContainerStackSummaryMessage(Guid.NewGuid(), "dirt", 1, 1, 99);
        // Building this summary sits outside the Throws, so it is the snapshot constructor that
        // refuses a summary listing the same stack twice.
        var full = new ContainerSummaryMessage(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), new(0, 0), 1, 0, true, true, [stack, stack]);
        Assert.Throws<ArgumentException>(() => new ContainerRegionSnapshotMessage(Wire.V, [full]));
        // The remaining cases each push one field past its bound: 201 in the create request,
        // access value 4, action kind 3, quantity 10,000, and protocol version 1.5 on a transfer.
        Assert.Throws<ArgumentException>(() => new CreateContainerRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), new(0, 0), 0, 201));
        Assert.Throws<ArgumentException>(() => new SetContainerAccessRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 4, 0));
        Assert.Throws<ArgumentException>(() => new TransferContainerStackRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), 3, "dirt", 1, 1, 0));
        Assert.Throws<ArgumentException>(() => new TransferContainerStackRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), 1, "dirt", 1, 10_000, 0));
        Assert.Throws<ArgumentException>(() => new TransferContainerStackRequest(new ProtocolVersion(1, 5), Guid.NewGuid(), Guid.NewGuid(), 1, "dirt", 1, 1, 0));
    }
}
