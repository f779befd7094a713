/*
 * Checks the storage panel, which follows one chest by revision. It matches command results by
 * operation id, goes stale on a revision conflict, refreshes only on a newer summary, reports
 * access changes and closes when the chest disappears. It also checks the repair rules, which
 * quote worn items with whatever blocks the repair and turn a workshop result into a message.
 */
using Quavenia.Client;
using Quavenia.Inventory;
using Quavenia.Protocol;
using Quavenia.World;

namespace Quavenia.Tests.Client;

public sealed class C9_StorageAndRepairTests
{
    private static readonly Guid ChestId = Guid.NewGuid();

    /// <summary>
    /// Every summary shares ChestId, so the panel treats them as one chest; the deposit and
    /// withdraw flags set its access.
    /// </summary>
    private static ContainerSummaryMessage Chest(long revision, bool deposit = true, bool withdraw = true) =>
        new(ChestId, Guid.NewGuid(), Guid.NewGuid(), new WorldTileCoordinate(3, 4), 40, revision, deposit, withdraw, []);

    /// <summary>
    /// A result is accepted exactly when no rejection code is given.
    /// </summary>
    private static ContainerCommandResultMessage Result(Guid operation, string? rejection, long revision) =>
        new(HandshakeProtocol.CurrentVersion, operation, rejection is null, rejection!, ChestId, revision, 1, 0);

    [Fact]
    public void C9_StoragePanel_FollowsItsChestByRevision_AndRefreshesAfterAStaleWrite()
    {
        var panel = new StoragePanel();
        panel.Open(Chest(5));
        var take = Guid.NewGuid();
        // The withdraw is tracked in the panel's pending commands under its action key, which lets
        // the panel recognise its own result.
        Assert.True(panel.Pending.TryBegin(StoragePanel.ActionKey(ContainerActionKind.Withdraw, "stack"), take, 0));

        panel.OnResult(Result(Guid.NewGuid(), RejectionCodes.ContainerFull, 5)); // not this panel's: ignored
        Assert.Equal("", panel.Banner);
        // A conflict that reports revision 7 marks the panel stale and shows an error banner.
        panel.OnResult(Result(take, RejectionCodes.ContainerRevisionConflict, 7));
        Assert.True(panel.Stale && panel.BannerIsError);
        // Revision 4 is older than the open 5 and is ignored; revision 7 refreshes the panel and
        // clears the stale state.
        Assert.Equal(PanelNotice.Ignored, panel.Apply([Chest(4)]));
        Assert.Equal(PanelNotice.Refreshed, panel.Apply([Chest(7)]));
        Assert.Equal((false, 7L, "Chest updated to revision 7. Try again."), (panel.Stale, panel.Revision, panel.Banner));

        // Losing withdraw at the same revision reports reduced access, and withdraws are then
        // refused locally with a message.
        Assert.Equal(PanelNotice.AccessReduced, panel.Apply([Chest(7, withdraw: false)]));
        Assert.Equal("You can't take from this chest.", panel.DenyLocally(ContainerActionKind.Withdraw));
        // Revision 8 with both flags set restores access.
        Assert.Equal(PanelNotice.AccessRestored, panel.Apply([Chest(8)]));
        // A list without the chest closes the panel, after which later summaries report nothing.
        Assert.Equal(PanelNotice.AccessRemoved, panel.Apply([]));
        Assert.False(panel.IsOpen);
        Assert.Equal(PanelNotice.None, panel.Apply([Chest(9)]));
    }

    [Fact]
    public void C9_RepairRules_QuoteWornItemsAndSayWhatWasMended()
    {
        // Builds a blade whose maximum durability is 250, at the given current durability.
        WorkshopItem Blade(int durability) => new(Guid.Parse("00000000-0000-0000-0000-000000000001"),
            new WorkshopOutput("ironblade", "balanced", "main_hand", 14, 1000, 250), durability);
        var worn = Blade(100);
        // Only the worn blade is quoted; the second one is already at 250.
        var state = new WorkshopState(1, [], [worn, Blade(250) with { InstanceId = Guid.NewGuid() }], [], []);

        // With 0 ingots and no forge the blocker names the forge; with the forge it names the
        // missing ingot, and with 1 ingot the quote is ready.
        Assert.Equal(new RepairQuote(worn.InstanceId, "ironblade", 100, 250, 0, "Stand near a Forge."), RepairRules.Quotes(state, 0, false).Single());
        Assert.Equal("Needs 1 Iron Ingot.", RepairRules.Quotes(state, 0, true).Single().Blocker);
        Assert.True(RepairRules.Quotes(state, 1, true).Single().Ready);
        // A null state gives no quotes rather than throwing.
        Assert.Empty(RepairRules.Quotes(null!, 1, true));

        var after = state with { Items = [Blade(250)] };
        // The outcome takes the new durability from the state after the repair and the item's name
        // from the lookup.
        Assert.Equal("Repaired Iron Blade: 100 → 250/250",
            RepairRules.Outcome(new WorkshopResult(Guid.NewGuid(), true, "", worn.InstanceId, 2), 100, after, _ => "Iron Blade"));
        // A rejection becomes its explained text after a cross mark.
        Assert.Equal("× That item is already at full durability.",
            RepairRules.Outcome(new WorkshopResult(Guid.NewGuid(), false, RejectionCodes.DurabilityFull, worn.InstanceId, 2), 250, after, _ => ""));
    }
}
