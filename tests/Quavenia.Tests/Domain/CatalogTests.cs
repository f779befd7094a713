/*
 * Loads every embedded default catalog and checks that the ids the code names exist and that links
 * between catalogs hold. Each catalog's validation is then tested by loading its default JSON with
 * one text edit and expecting a JsonException. Catalogs that refer to others load against the
 * shared ones held in static fields.
 */
using System.Text.Json;
using Quavenia.Domain;

namespace Quavenia.Tests.Domain;

public class CatalogTests
{
    /// <summary>
    /// These loaded catalogs are shared with the catalogs that depend on them and with other test
    /// classes in the assembly.
    /// </summary>
    internal static readonly ItemCatalog Items = ItemCatalog.LoadDefault();
    internal static readonly MaterialCatalog Materials = MaterialCatalog.LoadDefault();
    internal static readonly RealmCatalog Realms = RealmCatalog.LoadDefault();
    /// <summary>
    /// Relics and crafting load against the item and material fields above, so these fields must
    /// stay in this order for static initialisation.
    /// </summary>
    internal static readonly RelicCatalog Relics = RelicCatalog.LoadDefault(Items);
    internal static readonly GearCraftingCatalog Crafting = GearCraftingCatalog.LoadDefault(Items, Materials);

    internal static string Read(string name)
    {
        // Reads the raw JSON from the Domain assembly's resource named
        // Quavenia.Domain.{name}.v1.json; a wrong name leaves the stream null and the reader
        // throws.
        using var stream = typeof(ItemCatalog).Assembly.GetManifestResourceStream($"Quavenia.Domain.{name}.v1.json")!;
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void D1_EveryEmbeddedCatalogLoadsAndHoldsTheIdsTheCodeNames()
    {
        // Abilities and drops are loaded only here; the other catalogs come from the shared
        // fields.
        var abilities = AbilityCatalog.LoadDefault();
        var drops = DropCatalog.LoadDefault();
        Assert.All(new[] { "ironheart", "lifebloom", "shield_bash", "stream", "lunge" }, id => Assert.NotNull(abilities.Find(id)));
        Assert.All(new[] { "health_tonic", "anchor_scroll", "colossus_vault", "copper_pickaxe", "ironblade" }, id => Assert.NotNull(Items.Find(id)));
        // Resolve maps the alias ironblade to its definition id.
        Assert.Equal("iron_blade", Items.Resolve("ironblade"));
        Assert.True(Items.RarityOf("rare").Order > Items.RarityOf("common").Order);
        Assert.Equal("first_landing", Realms.Hub.Region);
        // The broken mine encounter's region must belong to drowned_reach.
        Assert.Equal("drowned_reach", Realms.OfRegion(EncounterCatalog.Default.Find(EncounterCatalog.BrokenMineId)!.RegionId).Id);
        Assert.Equal("arena", Realms.OfRegion(ColossusRules.ArenaRegion).Role);
        Assert.Contains(drops.Find("colossus")!.Entries, e => e.Rarity == "mythic");
        // Every combat realm needs an elite drop table named after it.
        Assert.All(Realms.Combat, r => Assert.NotNull(drops.Find(r.Id + "_elite")));
        // The discipline, economy and alchemy content must load and hold the named entries.
        Assert.NotNull(DisciplineSettings.LoadDefault());
        Assert.NotNull(EconomyCatalog.LoadDefault(Items, Materials, Crafting).ShopEntryOf("tonic"));
        Assert.NotNull(AlchemyCatalog.LoadDefault(Items, Materials).RecipeOf("health_tonic"));
        // Condition pools must exist for exactly as many realms as there are combat realms.
        Assert.Equal(Realms.Combat.Count, ConditionCatalog.LoadDefault(Realms).RealmPools.Count);
    }

    /// <summary>Each catalog refuses content that breaks one of its rules: the default file with one edit.</summary>
    [Theory]
    [InlineData("items", "\"schemaVersion\": 1", "\"schemaVersion\": 2")]
    [InlineData("items", "\"discipline\": \"striker\"", "\"discipline\": \"Striker\"")]
    [InlineData("items", "\"discipline\": \"striker\"", "\"discipline\": \"7\"")]
    [InlineData("items", "\"multiplierPermille\": 1100", "\"multiplierPermille\": 1000")]
    [InlineData("items", "\"bandMinPermille\": 1600", "\"bandMinPermille\": 1300")]
    [InlineData("items", "\"ironblade\": \"iron_blade\"", "\"iron_mace\": \"iron_blade\"")]
    [InlineData("items", "\"twoHanded\": true", "\"twoHanded\": true, \"unknown\": 1")]
    [InlineData("items", "\"weaponDamage\": 20", "\"weaponDamage\": 10")]
    [InlineData("abilities", "\"kind\": \"taunt\"", "\"kind\": \"tease\"")]
    [InlineData("abilities", "\"flatThreat\": 40}", "\"flatThreat\": 40, \"extra\": 1}")]
    [InlineData("abilities", "\"resource\": \"none\", \"cost\": 0, \"cooldownTicks\": 300", "\"resource\": \"none\", \"cost\": 5, \"cooldownTicks\": 300")]
    [InlineData("abilities", "\"target3Percent\": 30", "\"target3Percent\": 70")]
    [InlineData("abilities", "\"unlockLevel\": 1,", "\"unlockLevel\": 2,")]
    [InlineData("abilities", "\"id\": \"taunt\"", "\"id\": \"brace\"")]
    [InlineData("relics", "\"baseItem\": \"iron_blade\"", "\"baseItem\": \"copper_pickaxe\"")]
    [InlineData("relics", "\"rarity\": \"legendary\"", "\"rarity\": \"epic\"")]
    [InlineData("relics", "\"max\": 10, \"step\": 2 } ] }", "\"max\": 30, \"step\": 2 } ] }")]
    [InlineData("relics", "{ \"id\": \"damage_percent\", \"min\": 2, \"max\": 10, \"step\": 2 }", "{ \"id\": \"damage_percent\", \"min\": 2, \"max\": 9, \"step\": 2 }")]
    [InlineData("relics", "\"baseMultiplierPermille\": 1700", "\"baseMultiplierPermille\": 1500")]
    [InlineData("drops", "\"definition\": \"health_tonic\"", "\"definition\": \"anchor_scroll\"")]
    [InlineData("drops", "\"definition\": \"iron_blade\", \"rarity\": \"common\"", "\"definition\": \"iron_blade\", \"rarity\": \"legendary\"")]
    [InlineData("drops", "\"definition\": \"copper_ore\", \"rarity\": \"common\"", "\"definition\": \"copper_ore\", \"rarity\": \"rare\"")]
    [InlineData("drops", "\"definition\": \"copper_ore\"", "\"definition\": \"mithril\"")]
    [InlineData("drops", "\"encounterHitCap\": 3}],\n  \"tables\": [\n    {\"id\": \"drowned_reach_swarm\", \"class\": \"swarm\"", "\"encounterHitCap\": 0}],\n  \"tables\": [\n    {\"id\": \"drowned_reach_swarm\", \"class\": \"add\"")]
    [InlineData("drops", "\"chancePpm\": 200000", "\"chancePpm\": 0")]
    [InlineData("drops", "\"chancePpm\": 200000, \"min\": 1, \"max\": 2, \"weighted\": true", "\"chancePpm\": 200000, \"min\": 1, \"max\": 2, \"weighted\": true, \"scaleAmount\": true")]
    [InlineData("realms", "\"doomsdayDay\": 6", "\"doomsdayDay\": 7")]
    [InlineData("realms", "\"epoch\": \"2026-01-05T00:00:00Z\"", "\"epoch\": \"2025-01-06T00:00:00Z\"")]
    [InlineData("realms", "\"shape\": \"spire\"", "\"shape\": \"square\"")]
    [InlineData("realms", "\"twist\": \"tornadoes\"", "\"twist\": \"none\"")]
    [InlineData("realms", "\"role\": \"home\", \"region\": \"dev_region_1\", \"resettable\": false", "\"role\": \"home\", \"region\": \"dev_region_1\", \"resettable\": true")]
    [InlineData("disciplines", "\"maximumLevel\": 100", "\"maximumLevel\": 1")]
    [InlineData("disciplines", "\"untrainedPermille\": 500", "\"untrainedPermille\": 1000")]
    [InlineData("disciplines", "\"experiencePerHour\": 600", "\"experiencePerHour\": 60, \"hoursAtMaximum\": 1")]
    [InlineData("materials", "\"kind\": \"ore\", \"tier\": 1", "\"kind\": \"ore\", \"tier\": 5")]
    [InlineData("materials", "\"id\": \"coal\"", "\"id\": \"timber\"")]
    [InlineData("gear_crafting", "\"2\": \"iron_ingot\"", "\"2\": \"mithril\"")]
    [InlineData("gear_crafting", "\"rarity\": \"epic\"", "\"rarity\": \"mythic\"")]
    [InlineData("gear_crafting", "\"station\": \"ancient_forge\"", "\"station\": \"campfire\"")]
    [InlineData("gear_crafting", "\"attachment\": \"tempering_anvil\"", "\"attachment\": \"vice\"")]
    [InlineData("gear_crafting", "\"tool\": 2", "\"tool\": 0")]
    [InlineData("gear_crafting", "\"level\": 30", "\"level\": 51")]
    [InlineData("alchemy", "\"consumable\": \"health_tonic\"", "\"consumable\": \"anchor_scroll\"")]
    [InlineData("alchemy", "{ \"herb\": 2 }", "{ \"moss\": 2 }")]
    [InlineData("economy", "[1, 2, 3, 4, 5]", "[1, 2, 3, 5, 4]")]
    [InlineData("economy", "\"mythic\": 250", "\"mythic\": 250, \"ancient\": 300")]
    [InlineData("economy", "\"definition\": \"timber\"", "\"definition\": \"iron_ingot\"")]
    [InlineData("economy", "\"definition\": \"crimson_dye\"", "\"definition\": \"iron_blade\"")]
    [InlineData("conditions", "\"storm_peaks\": { \"conditions\": [\"still_air\", \"bright_veins\"], \"excludedModifiers\": [] }", "\"hub\": { \"conditions\": [\"still_air\"], \"excludedModifiers\": [] }")]
    [InlineData("conditions", "\"conditions\": [\"gloom\", \"still_air\"]", "\"conditions\": [\"gloom\", \"fog\"]")]
    [InlineData("conditions", "[[\"hardened_foes\", \"rich_veins\"]]", "[[\"hardened_foes\", \"ghosts\"]]")]
    [InlineData("conditions", "\"maximum\": 2", "\"maximum\": 7")]
    [InlineData("conditions", "\"realm\": \"drowned_reach\"", "\"realm\": \"hub\"")]
    public void Catalogs_RefuseBrokenContent(string file, string from, string to)
    {
        // The from text must occur in the default file, so a change to that file fails here
        // instead of turning the edit into a no-op that passes for the wrong reason.
        var json = Read(file);
        Assert.Contains(from, json);
        // Picks the loader: dependent catalogs get the shared loaded ones, and any file name not
        // listed falls to the condition catalog.
        Func<string, object> load = file switch
        {
            "items" => ItemCatalog.Deserialize,
            "abilities" => AbilityCatalog.Deserialize,
            "relics" => j => RelicCatalog.Deserialize(j, Items),
            "drops" => j => DropCatalog.Deserialize(j, Items, Relics, Materials),
            "realms" => RealmCatalog.Deserialize,
            "disciplines" => DisciplineSettings.Deserialize,
            "materials" => MaterialCatalog.Deserialize,
            "gear_crafting" => j => GearCraftingCatalog.Deserialize(j, Items, Materials),
            "alchemy" => j => AlchemyCatalog.Deserialize(j, Items, Materials),
            "economy" => j => EconomyCatalog.Deserialize(j, Items, Materials, Crafting),
            _ => j => ConditionCatalog.Deserialize(j, Realms),
        };
        // The edits include a raised schema version, a changed name casing, added unknown
        // properties, references to ids the linked catalogs lack, and numbers moved out of range
        // or order. ThrowsAny also accepts types derived from JsonException.
        Assert.ThrowsAny<JsonException>(() => load(json.Replace(from, to)));
    }
}
