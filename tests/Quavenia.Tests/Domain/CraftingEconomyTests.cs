/*
 * Exercises crafting and economy rules over the default catalogs: craft plans and dismantling,
 * recipe discovery and the paged recipe book, per-grade blockers, repair quotes, shop prices and
 * gold conservation. Items, Materials and Crafting come from CatalogTests; Alchemy is built from
 * Items and Materials, and Novice holds level-1 blacksmith and alchemist standings for the book
 * checks.
 */
using Quavenia.Domain;
using static Quavenia.Tests.Domain.CatalogTests;

namespace Quavenia.Tests.Domain;

public class CraftingEconomyTests
{
    static readonly AlchemyCatalog Alchemy = AlchemyCatalog.LoadDefault(Items, Materials);
    static readonly ProfessionStanding[] Novice = [new("blacksmith", 0, 1), new("alchemist", 0, 1)];

    [Fact]
    public void D8_CraftPlanSpendsTierBarsAndGradeExtrasAndDismantlesForHalf()
    {
        // The fingerprint joins item, grade and ingredients sorted by name with counts.
        // Dismantling the epic blade returns 1 of each ingredient, which is half of every count
        // (3, 3, 2, 2) rounded down.
        var plan = Crafting.Plan(Items, "ironblade", "epic");
        Assert.Equal("iron_blade|epic|deep_crystal=3,iron_ingot=3,obsidian=2,palm_wood=2", plan.Fingerprint);
        Assert.Equal((1, 3, 30, 900, "ancient_forge", 75L, 4), (plan.Tier, plan.Size, plan.RequiredLevel, plan.TimerSeconds, plan.Station, plan.GoldFee, plan.XpFactor));
        Assert.All(Crafting.DismantleReturns(plan).Values, count => Assert.Equal(1, count));
        // A common steel body takes only its 4 tier ingots and no gold fee, and dismantling gives
        // back 2.
        var common = Crafting.Plan(Items, "steel_plate_body", "common");
        Assert.Equal(("iron_ingot", 4, 0L), (common.Ingredients.Single().Key, common.Ingredients.Single().Value, common.GoldFee));
        Assert.Equal(2, Crafting.DismantleReturns(common)["iron_ingot"]);
        Assert.False(Crafting.IsCraftable(Items.Find("health_tonic")!));
        // Profession level 3 needs 200 experience, so 199 is level 2 and 200 is level 3.
        Assert.Equal((200L, 2, 3), (Crafting.Profession.ExperienceFor(3), Crafting.Profession.LevelOf(199), Crafting.Profession.LevelOf(200)));
    }

    /// <summary>
    /// Each pairing of item and grade makes Plan throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("health_tonic", "common")]
    [InlineData("iron_blade", "legendary")]
    [InlineData("mithril_blade", "common")]
    public void D8_PlanRefusesWhatCannotBeForged(string item, string rarity) =>
        Assert.Throws<ArgumentException>(() => Crafting.Plan(Items, item, rarity));

    [Fact]
    public void D8_RecipeBookListsDiscoveredRecipesCraftableFirstAndPages()
    {
        // Holding herb reveals only the tonic, while holding obsidian reveals 42 of the 44
        // recipes.
        Assert.Equal(44, RecipeBookBuilder.AllRecipes(Items, Crafting, Alchemy).Count);
        Assert.Equal(["potion:health_tonic"], RecipeBookBuilder.Discover(new Dictionary<string, int> { ["herb"] = 1 }, Items, Crafting, Alchemy));
        Assert.Equal(42, RecipeBookBuilder.Discover(new Dictionary<string, int> { ["obsidian"] = 1 }, Items, Crafting, Alchemy).Count);

        var stacks = new Dictionary<string, int> { ["herb"] = 2, ["iron_ingot"] = 3 };
        // Known recipes come back as tonic, blade and anvil; two herbs make the tonic craftable,
        // and a novice's anvil is profession_locked.
        var known = new HashSet<string> { "potion:health_tonic", "gear:iron_blade", "attachment:tempering_anvil" };
        NearbyStation[] stations = [new(Guid.NewGuid(), "forge", true, []), new(Guid.NewGuid(), "workbench", true, [])];
        var book = RecipeBookBuilder.Build(Items, Crafting, Alchemy, stacks, known, Novice, stations, 0);
        Assert.Equal(["health_tonic", "iron_blade", "tempering_anvil"], book.Recipes.Select(r => r.Id));
        Assert.True(book.Recipes[0].Grades[0].CanCraft);
        Assert.Equal("profession_locked", book.Recipes[2].Grades[0].Blocker);

        // With all 44 known, asking for page 9 returns page 3 with its last 8 recipes, and the
        // potion filter narrows the total to 1.
        var everything = RecipeBookBuilder.AllRecipes(Items, Crafting, Alchemy).Select(r => RecipeBookBuilder.Key(r.Kind, r.Id)).ToHashSet();
        var last = RecipeBookBuilder.Build(Items, Crafting, Alchemy, stacks, everything, Novice, stations, 0, page: 9);
        Assert.Equal((3, 8, 44), (last.Page, last.Recipes.Count, last.TotalDiscovered));
        Assert.Equal(1, RecipeBookBuilder.Build(Items, Crafting, Alchemy, stacks, everything, Novice, stations, 0, 0, "potion").TotalDiscovered);
    }

    /// <summary>Each grade names the first thing that stops it: level, station, attachment, materials, gold.</summary>
    [Theory]
    [InlineData(20, false, false, 100, "-,-,attachment_missing,profession_locked")]
    [InlineData(50, true, false, 100, "-,-,-,no_station")]
    [InlineData(50, true, true, 10, "-,-,-,insufficient_gold")]
    [InlineData(50, true, true, 100, "-,-,-,-")]
    public void D8_GradeBlockers(int blacksmith, bool anvil, bool ancient, long gold, string expected)
    {
        // The stacks hold exactly the epic blade's ingredients, so materials never block here;
        // each grade's blocker is joined in order, with "-" for none. Blacksmith 20 fails the top
        // grade on level, and gold 10 is below the 75 fee.
        var stacks = new Dictionary<string, int> { ["iron_ingot"] = 3, ["deep_crystal"] = 3, ["obsidian"] = 2, ["palm_wood"] = 2 };
        List<NearbyStation> stations = [new(Guid.NewGuid(), "forge", true, anvil ? ["tempering_anvil"] : [])];
        if (ancient) stations.Add(new(Guid.NewGuid(), "ancient_forge", true, []));
        var book = RecipeBookBuilder.Build(Items, Crafting, Alchemy, stacks, new HashSet<string> { "gear:iron_blade" },
            [new("blacksmith", 0, blacksmith)], stations, gold);
        Assert.Equal(expected, string.Join(",", book.Recipes.Single().Grades.Select(g => g.Blocker ?? "-")));
        // With empty stacks even the first grade is ingredients_missing.
        var poor = RecipeBookBuilder.Build(Items, Crafting, Alchemy, new Dictionary<string, int>(), new HashSet<string> { "gear:iron_blade" },
            [new("blacksmith", 0, 1)], stations, gold);
        Assert.Equal("ingredients_missing", poor.Recipes.Single().Grades[0].Blocker);
    }

    [Theory]
    [InlineData("iron_blade", "rare", 93, 18L, "iron_ingot", 1)]
    [InlineData("steel_plate_head", "common", 59, 123L, "iron_ingot", 3)]
    [InlineData("silver_blade", "mythic", 99, 10L, "silver_bar", 1)]
    [InlineData("iron_blade", "rare", 100, 0L, "", 0)]
    public void D9_RepairQuotesGoldByTierAndRarityAndWholeBars(string item, string rarity, int durability, long gold, string bar, int bars)
    {
        // Durability is measured against a maximum of 100, and a full item quotes no gold, no
        // material and no bars.
        var economy = EconomyCatalog.LoadDefault(Items, Materials, Crafting);
        var quote = economy.Quote(Items, Crafting, item, rarity, durability, 100);
        Assert.Equal((gold, bar, bars), (quote.Gold, quote.Material, quote.Bars));
    }

    [Fact]
    public void D9_EconomyShopRefusalsAndGoldConservation()
    {
        var economy = EconomyCatalog.LoadDefault(Items, Materials, Crafting);
        // The tonic sells for 15 and the iron blade is not stocked. Quoting an uncraftable item or
        // an unknown rarity throws ArgumentException.
        Assert.Equal(15, economy.ShopEntryOf("tonic")!.Price);
        Assert.Null(economy.ShopEntryOf("iron_blade"));
        Assert.Throws<ArgumentException>(() => economy.Quote(Items, Crafting, "health_tonic", "common", 0, 100));
        Assert.Throws<ArgumentException>(() => economy.Quote(Items, Crafting, "iron_blade", "ancient", 0, 100));
        // A report is conserved only when 1000 equals 300 plus 700 and its issue list is empty.
        Assert.True(new GoldConservationReport(1000, 300, 700, []).Conserved);
        Assert.False(new GoldConservationReport(1000, 300, 600, []).Conserved);
        Assert.False(new GoldConservationReport(1000, 300, 700, ["ledger 7 unbalanced"]).Conserved);
    }
}
