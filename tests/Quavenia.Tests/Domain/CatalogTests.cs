using Quavenia.Domain;

namespace Quavenia.Tests.Domain;

public class CatalogTests
{
    [Fact]
    public void D1_EveryEmbeddedCatalogLoadsAndValidates()
    {
        var items = ItemCatalog.LoadDefault();
        var materials = MaterialCatalog.LoadDefault();
        var realms = RealmCatalog.LoadDefault();
        var relics = RelicCatalog.LoadDefault(items);
        var crafting = GearCraftingCatalog.LoadDefault(items, materials);
        Assert.NotNull(AbilityCatalog.LoadDefault().Find("ironheart"));
        Assert.NotNull(DisciplineSettings.LoadDefault());
        Assert.NotNull(DropCatalog.Deserialize(Read("drops"), items, relics, materials).Find("colossus"));
        Assert.NotNull(EconomyCatalog.LoadDefault(items, materials, crafting).ShopEntryOf("tonic"));
        Assert.NotNull(AlchemyCatalog.LoadDefault(items, materials).RecipeOf("health_tonic"));
        Assert.NotNull(ConditionCatalog.LoadDefault(realms).RealmPools["drowned_reach"]);
    }

    internal static string Read(string name)
    {
        using var stream = typeof(ItemCatalog).Assembly.GetManifestResourceStream($"Quavenia.Domain.{name}.v1.json")!;
        return new StreamReader(stream).ReadToEnd();
    }
}
