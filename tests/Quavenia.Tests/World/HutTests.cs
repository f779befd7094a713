/*
 * Exercises the hut rules: placement rejection codes, tree chopping and its timber yield, and
 * inventory slot layout. The placement and chopping tests share the Small scope and the Ground
 * predicate. The chopping test feeds a felled tree back into placement to show it no longer blocks
 * a workbench. The inventory test reconciles item totals into existing slots, then drives clicks
 * and quick moves on the result.
 */
using Quavenia.World;

namespace Quavenia.Tests.World;

public class HutTests
{
    static readonly WorldScope Small = TerrainTests.Small;
    /// <summary>
    /// Solid wherever y &gt;= 0, so the y = -1 cases rest on ground while the y = -3 and y = -5
    /// cases expect support_required.
    /// </summary>
    static bool Ground(long x, long y) => y >= 0;

    [Theory]
    [InlineData("workbench", -47, -1, null)]
    [InlineData("workbench", -45, -3, "support_required")]
    [InlineData("chest", -45, 0, "tile_occupied")]
    [InlineData("chest", -44, -1, "tile_occupied")]
    [InlineData("wood_block", -40, -1, "actor_occupied")]
    [InlineData("wood_wall", -30, -5, "support_required")]
    [InlineData("workbench", -51, -1, "tree_occupied")]
    public void W7_HutPlacementNeedsFreeSupportedGround(string kind, long x, long y, string? rejection)
    {
        HutEntity[] entities = [new(-45, -1, "workbench")];
        // Guards the tree_occupied case: the workbench at x = -51 is only rejected while a natural
        // tree stands at x = -50.
        Assert.True(HutContent.HasNaturalTree(Small, -50));
        // The actor predicate marks only (-40, -1) as taken, which produces the actor_occupied
        // case and no other.
        Assert.Equal(rejection, HutPlacement.Check(kind, x, y, entities, Small, Ground, (ax, ay) => ax == -40 && ay == -1));
    }

    [Fact]
    public void W7_ChoppingATreeFellsItAtSegmentHealthAndClearsItsTiles()
    {
        var height = HutContent.NaturalHeight(Small, -50);
        var tree = HutPlacement.TreeAt([], Small, -50)!;
        var state = TreeState.Unpack(tree.Value);
        TreeChop chop = default!;
        // Felled must stay false for the first three copper-axe hits and turn true on the fourth.
        for (var hit = 0; hit < 4; hit++)
        {
            chop = TreeRules.Hit(state, Small, -50, 1, HutContent.AxeDamage("copper_axe"));
            state = chop.State;
            Assert.Equal(hit == 3, chop.Felled);
        }
        // Yield scales with trunk height: TimberPerSegment for each segment plus a fixed
        // CanopyTimber.
        Assert.Equal(height * HutContent.TimberPerSegment + HutContent.CanopyTimber, TreeRules.Timber(chop));
        HutEntity[] felled = [tree with { Value = state.Pack() }];
        // With the felled state packed back into the entity, the x = -51 workbench that the theory
        // rejects as tree_occupied now passes.
        Assert.Null(HutPlacement.Check("workbench", -51, -1, felled, Small, Ground, (_, _) => false));
        Assert.Equal(new TreeState(false, 2, 5, 12), TreeState.Unpack(30512));
        Assert.Throws<ArgumentOutOfRangeException>(() => TreeRules.Hit(state, Small, -50, 1, 3));
        Assert.Equal((150, 250), (HutContent.UseIntervalMilliseconds("dirt"), HutContent.UseIntervalMilliseconds("copper_pickaxe")));
    }

    [Fact]
    public void W8_InventoryLayoutKeepsSlotsAndFillsLeftovers()
    {
        var sword = Guid.NewGuid();
        // Slot 50 receives the stack picked up by a click, as the later asserts show.
        var previous = new InventoryCell[51];
        previous[3] = new("dirt", 40);
        previous[7] = new("dirt", 40);
        previous[9] = new("sword", 1, Guid.NewGuid());
        // Dirt totalling 60 keeps its old slots, 40 in slot 3 and the remaining 20 in slot 7.
        // Stone and the new sword id take slots 0 and 1. The old sword at 9, whose id is not in
        // the instance map, is cleared.
        var slots = InventoryLayout.Reconcile(previous, new Dictionary<string, int> { ["dirt"] = 60, ["stone"] = 5 }, new Dictionary<Guid, string> { [sword] = "sword" });
        Assert.Equal((40, 20), (slots[3].Quantity, slots[7].Quantity));
        Assert.Equal(new InventoryCell("stone", 5), slots[0]);
        Assert.Equal(new InventoryCell("sword", 1, sword), slots[1]);
        Assert.Null(slots[9]);

        InventoryCell?[] cells = slots;
        // A single click halves the 20 in slot 7, leaving 10 there and putting 10 in slot 50. A
        // full click on slot 3 then drops that 10 onto the 40, making 50 and emptying slot 50.
        InventoryLayout.Click(cells, 7, single: true);
        Assert.Equal((10, 10), (cells[7]!.Quantity, cells[50]!.Quantity));
        InventoryLayout.Click(cells, 3, single: false);
        Assert.Equal((50, null), (cells[3]!.Quantity, cells[50]));
        // The whole 50-dirt stack leaves slot 3 and lands in slot 10.
        InventoryLayout.QuickMove(cells, 3);
        Assert.Equal((null, 50), (cells[3], cells[10]!.Quantity));
        // Clicking slot 50 itself is rejected.
        Assert.Throws<ArgumentException>(() => InventoryLayout.Click(cells, 50, single: false));
    }
}
