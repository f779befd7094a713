/*
 * Loads the default crafting content and checks the ironblade recipe's station, iron cost and
 * output durability, and how experience maps to a level.
 */
using Quavenia.Inventory;

namespace Quavenia.Tests.Inventory;

public class WorkshopTests
{
    [Fact]
    public void P5_TheWorkshopContentLoadsAndItsXpThresholdsGiveTheLevel()
    {
        var content = CraftingContent.LoadDefault();
        var blade = content.Recipes.Single(r => r.Id == "ironblade");
        Assert.Equal(("forge", 3, 250), (blade.Station, blade.Ingredients["iron_ingot"], content.Items.Single(i => i.Id == blade.Output).MaximumDurability));
        // Negative and small totals stay at level 1, 10 reaches level 2, and 500 gives 5.
        Assert.Equal([1, 1, 2, 5], new[] { -3, 9, 10, 500 }.Select(content.Level));
    }
}
