/*
 * Checks crafting views on the wire. A recipe book built from catalogs, held stacks, professions
 * and a nearby bench reports per-grade blockers and job timers. Craft result, craft request and
 * recipe book messages refuse values outside their rules.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

public class CraftingTests
{
    [Fact]
    public void P4_TheRecipeBookReachesTheWireWithWhatBlocksEachGrade()
    {
        var items = ItemCatalog.LoadDefault();
        var crafting = GearCraftingCatalog.LoadDefault(items);
        var alchemy = AlchemyCatalog.LoadDefault(items);
        var stacks = new Dictionary<string, int> { ["herb"] = 5, ["iron_ingot"] = 1 };
        var bench = new NearbyStation(Guid.NewGuid(), "workbench", true, []);
        var view = RecipeBookBuilder.Build(items, crafting, alchemy, stacks, RecipeBookBuilder.Discover(stacks, items, crafting, alchemy).ToHashSet(),
            [new("alchemist", 0, 1)], [bench], 10);
        var now = DateTimeOffset.UnixEpoch;
        // Ten jobs become ready 2.1, 1.1, 0.1, -0.9 seconds and so on from now.
        var jobs = Enumerable.Range(0, 10).Select(i => new CraftJob(Guid.NewGuid(), "iron_blade", "common", bench.StationId, now, now.AddSeconds(2.1 - i), false, false));

        var book = Wire.Trip(CraftingViews.Book(Wire.V, view, [.. jobs], -5, now));

        Assert.Equal(("health_tonic", true), (book.Recipes[0].Id, book.Recipes[0].Grades[0].CanCraft));
        // The gear recipe's first grade lacks its station and the second its profession.
        Assert.Equal(["no_station", "profession_locked"], book.Recipes.First(r => r.Kind == "gear").Grades.Take(2).Select(g => g.Blocker));
        // Only eight jobs appear; remaining times round up to whole seconds (2.1 to 3, 0.1 to 1),
        // past-due jobs show 0, and the gold of -5 passed in shows as 0.
        Assert.Equal([3L, 2, 1, 0, 0, 0, 0, 0], book.Jobs.Select(j => j.ReadyInSeconds));
        Assert.Equal((0L, view.TotalDiscovered), (book.Gold, book.TotalDiscovered));
    }

    /// <summary>
    /// A result is valid when an acceptance has no code or a refusal has one, and the code must be
    /// id-shaped, so Not An Id is refused even on a refusal.
    /// </summary>
    [Theory]
    [InlineData(true, null, true)]
    [InlineData(false, "ingredients_missing", true)]
    [InlineData(true, "ingredients_missing", false)]
    [InlineData(false, null, false)]
    [InlineData(false, "Not An Id", false)]
    public void P4_ACraftResultIsAcceptedExactlyWhenItCarriesNoRejectionCode(bool accepted, string? code, bool valid)
    {
        // A local function, so Assert.Throws can run the constructor itself.
        CraftResultMessage Build() => new(Wire.V, Guid.NewGuid(), "craft", accepted, code, false, "", 0, 0);

        if (valid) Assert.Equal(code, Wire.Trip(Build()).RejectionCode);
        else Assert.Throws<ArgumentException>(Build);
    }

    [Fact]
    public void P4_CraftRequestsAndBookPagesOutsideTheirRulesAreRefused()
    {
        // Hyphens pass in a recipe id, while kind forge, spaces and capitals in the id, page
        // weapons and version 1.23 are refused.
        Assert.Equal("iron-blade", Wire.Trip(new CraftRequestMessage(Wire.V, Guid.NewGuid(), "craft", "iron-blade", "", Guid.Empty)).Id);
        Assert.Throws<ArgumentException>(() => new CraftRequestMessage(Wire.V, Guid.NewGuid(), "forge", "iron_blade", "", Guid.Empty));
        Assert.Throws<ArgumentException>(() => new CraftRequestMessage(Wire.V, Guid.NewGuid(), "craft", "Iron Blade", "", Guid.Empty));
        Assert.Throws<ArgumentException>(() => new RecipeBookRequest(Wire.V, 0, "weapons"));
        Assert.Throws<ArgumentException>(() => new RecipeBookRequest(new ProtocolVersion(1, 23)));
    }
}
