using System.Text.Json;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

// A repeat of RepairQuote in another shape; EconomyRules.cs holds the copy that is built.
#if false
public readonly record struct RepairQuote(
    int Durability, long Gold, string Bar, int Bars);
#endif

/// <summary>
/// Repair and the general shop.
/// Repair renders existing bars back into durability; the shop sells the things a
/// player cannot get otherwise — mainly basic materials for the first rung of the
/// ladder — and never a power item.
/// </summary>
public sealed class EconomyCatalog
{
    public const int SupportedSchemaVersion = 1;
    private const int MaximumJsonBytes = 16 * 1024;

    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 6,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    public const string Basic = "basic";
    public const string Cosmetic = "cosmetic";

    // Basic materials must be tier 0: the shop sells the way *up* the ladder, not
    // the top of it. Keeping this to tier 0 stops the shop undercutting the mine,
    // the woodcutter or the laboratory.
    private static readonly string[] BasicMaterialKinds = ["wood", "hide", "herb"];
    private static readonly string[] BasicConsumables = ["health_tonic"];

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    public required RepairRules Repair { get; init; }
    public required IReadOnlyList<ShopEntry> Shop { get; init; }

    public static EconomyCatalog LoadDefault(
        ItemCatalog? items = null, MaterialCatalog? materials = null, GearCraftingCatalog? crafting = null)
    {
        using Stream resource = typeof(EconomyCatalog).Assembly.GetManifestResourceStream("Quavenia.Domain.economy.v1.json")
            ?? throw new InvalidOperationException("Embedded economy.v1.json is missing.");
        using StreamReader reader = new(resource);
        return Deserialize(reader.ReadToEnd(), items, materials, crafting);
    }

    /// <summary>Throws on bad JSON, unsupported versions, oversized content or unsafe ids.</summary>
    public static EconomyCatalog Deserialize(
        string json, ItemCatalog? items = null, MaterialCatalog? materials = null, GearCraftingCatalog? crafting = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The size limit is measured in UTF-8 bytes rather than characters, so multi-byte text
        // cannot get past it.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            throw new JsonException("Economy content is too large.");
        // Unknown JSON members are rejected, so a misspelled field fails the load instead of being
        // quietly ignored.
        EconomyCatalog catalog = JsonSerializer.Deserialize<EconomyCatalog>(json, JsonOptions)
            ?? throw new JsonException("Economy content cannot be null.");
        items ??= ItemCatalog.LoadDefault();
        materials ??= MaterialCatalog.LoadDefault();
        // The default crafting catalog is built from the same item and material catalogs that are
        // used for validation.
        return catalog.Validate(items, materials, crafting ?? GearCraftingCatalog.LoadDefault(items, materials));
    }

    public string Serialize() => JsonSerializer.Serialize(this, JsonOptions);
    public ShopEntry? ShopEntryOf(string id) => Shop.FirstOrDefault(s => s.Id == id);

    /// <summary>What rendering the given item back into durability costs.</summary>
    public RepairQuote Quote(
        ItemCatalog items, GearCraftingCatalog crafting,
        string itemId, string rarity, int durability, int maximum)
    {
        ItemDefinitionV1 item = items.Find(itemId) ?? throw new ArgumentException($"Unknown item '{itemId}'.", nameof(itemId));
        if (item.Kind == "consumable") throw new ArgumentException("Consumables have no durability.", nameof(itemId));
        int missing = Math.Max(0, maximum - durability);
        // Durability at or above the maximum gives an empty quote before the rarity is checked, so
        // a full item with an unknown rarity does not throw.
        if (missing == 0) return new RepairQuote(0, 0L, "", 0);
        if (!Repair.RarityPercent.TryGetValue(rarity, out int percent))
            throw new ArgumentException($"Unknown rarity '{rarity}'.", nameof(rarity));
        // Gold is missing durability times the tier rate times the rarity percent, rounded up by
        // adding 99 before dividing by 100. With 7 missing, a rate of 3 and 150%, that is
        // (7*3*150+99)/100 = 32. The long cast keeps the product from overflowing int.
        long gold = ((long)missing * Repair.GoldPerDurabilityByTier[item.Tier] * percent + 99) / 100;
        // Ceiling: a partly used bar still counts as a whole bar.
        int bars = (missing + Repair.DurabilityPerBar - 1) / Repair.DurabilityPerBar;
        // Any repair that is actually needed costs at least 1 gold. The bar id is looked up by the
        // tier's decimal string, so the crafting catalog must hold a key for every tier an item
        // can have.
        return new RepairQuote(missing, Math.Max(1, gold), crafting.TierBars[item.Tier.ToString()], bars);
    }

    public EconomyCatalog Validate(ItemCatalog items, MaterialCatalog materials, GearCraftingCatalog crafting)
    {
        if (SchemaVersion != SupportedSchemaVersion)
            throw new JsonException($"Unsupported economy schema {SchemaVersion}.");
        if (ContentVersion < 1) throw new JsonException("Economy content version must be positive.");

        // Exactly five rates are required, so item tiers are expected to run from 0 to 4. Each
        // rate must be between 1 and 1000, and pairing each rate with the next one rejects any
        // drop, though equal neighbours are allowed.
        if (Repair.GoldPerDurabilityByTier.Count != 5
            || Repair.GoldPerDurabilityByTier.Any(g => g is < 1 or > 1000)
            || Repair.GoldPerDurabilityByTier.Zip(Repair.GoldPerDurabilityByTier.Skip(1), (a, b) => b < a).Any(x => x))
            throw new JsonException("Repair gold must be set for every tier and rise with tier.");
        if (Repair.DurabilityPerBar is < 1 or > 200) throw new JsonException("Durability per bar is out of range.");
        // Every rarity the item catalog knows must have a percentage here, so Quote never meets a
        // known rarity without one.
        foreach (RarityDefinition rarity in items.Rarities)
        {
            if (!Repair.RarityPercent.TryGetValue(rarity.Id, out int percent) || percent is < 50 or > 1000)
                throw new JsonException($"Repair needs a percentage for '{rarity.Id}'.");
        }
        // The reverse check also rejects percentages for rarities the item catalog does not
        // define.
        if (Repair.RarityPercent.Keys.Any(k => items.Rarities.All(r => r.Id != k)))
            throw new JsonException("Repair names an unknown rarity.");

        // The null check matters here because deserialization does not enforce the required
        // members.
        if (Shop is null or { Count: < 1 or > 60 } || Shop.Select(s => s.Id).Distinct().Count() != Shop.Count)
            throw new JsonException("Shop is empty or has duplicate ids.");
        foreach (ShopEntry entry in Shop)
        {
            if (!IdPattern.IsMatch(entry.Id ?? "") || !IdPattern.IsMatch(entry.Definition ?? ""))
                throw new JsonException($"Shop entry '{entry.Id}' is invalid.");
            if (entry.Price is < 1 or > 1000000 || entry.Quantity is < 1 or > 99)
                throw new JsonException($"Shop entry '{entry.Id}' has a bad price or quantity.");
            switch (entry.Kind)
            {
                case Basic:
                    // A basic entry passes if it is a tier 0 wood, hide or herb material, or if it
                    // is on the consumable list. Anything else counts as a power item.
                    bool material = materials.Find(entry.Definition) is { } m
                        && BasicMaterialKinds.Contains(m.Kind) && m.Tier == 0;
                    if (!material && !BasicConsumables.Contains(entry.Definition))
                        throw new JsonException($"'{entry.Definition}' is not a basic: the shop never sells power items.");
                    break;
                case Cosmetic:
                    if (entry.Quantity != 1) throw new JsonException($"Cosmetic '{entry.Id}' is sold one at a time.");
                    // A cosmetic id must not clash with any material or item id, so buying one can
                    // never hand out gear or materials.
                    if (materials.Find(entry.Definition) is not null || items.Find(entry.Definition) is not null)
                        throw new JsonException($"Cosmetic '{entry.Id}' must not be an item.");
                    break;
                default:
                    throw new JsonException($"Shop entry '{entry.Id}' has an unknown kind.");
            }
        }
        return this;
    }
}
