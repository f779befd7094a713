using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

/// <summary>
/// How gear is made. An item takes its tier's bars, one per unit of its slot's size; each grade adds
/// the essence, the catalyst and the biome material, names its station and attachment, and sets the
/// profession level and the timer. The Ancient Forge charges a fee per tier and size; dismantling returns
/// a share of what the plan spends.
/// </summary>
public sealed class GearCraftingCatalog
{
    public const int SupportedSchemaVersion = 1;
    public const string Forge = "forge";
    public const string AncientForge = "ancient_forge";
    private const int MaximumJsonBytes = 32 * 1024;
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 6,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    /// <summary>The bar of each item tier, keyed by the tier as text ("0" to "4").</summary>
    public required IReadOnlyDictionary<string, string> TierBars { get; init; }
    public required string Essence { get; init; }
    public required string Catalyst { get; init; }
    public required string BiomeMaterial { get; init; }
    /// <summary>How many bars an item of each slot takes.</summary>
    public required IReadOnlyDictionary<string, int> SlotSizes { get; init; }
    public required IReadOnlyList<CraftGrade> Grades { get; init; }
    public required IReadOnlyList<AttachmentRecipe> Attachments { get; init; }
    public required AncientForgeRules AncientForgeRules { get; init; }
    public required ProfessionRules Profession { get; init; }
    public required DismantleRules Dismantle { get; init; }

    public static GearCraftingCatalog LoadDefault(ItemCatalog? items = null, MaterialCatalog? materials = null)
    {
        using var stream = typeof(GearCraftingCatalog).Assembly.GetManifestResourceStream("Quavenia.Domain.gear_crafting.v1.json")
            ?? throw new InvalidOperationException("Embedded gear_crafting.v1.json is missing.");
        using var reader = new StreamReader(stream);
        return Deserialize(reader.ReadToEnd(), items ?? ItemCatalog.LoadDefault(), materials ?? MaterialCatalog.LoadDefault());
    }

    public static GearCraftingCatalog Deserialize(string json, ItemCatalog items, MaterialCatalog materials)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes) throw new JsonException("Gear crafting content is too large.");
        var catalog = JsonSerializer.Deserialize<GearCraftingCatalog>(json, JsonOptions) ?? throw new JsonException("Gear crafting content cannot be null.");
        return catalog.Validate(items, materials);
    }

    /// <summary>Equipment and tools are made at a forge; consumables are brewed, never forged.</summary>
    public bool IsCraftable(ItemDefinitionV1 item) =>
        item.Kind is "weapon" or "armour" or "accessory" or "tool"
        && TierBars.ContainsKey(TierKey(item.Tier)) && SlotSizes.ContainsKey(item.Slot);

    public AttachmentRecipe? AttachmentOf(string id) => Attachments.FirstOrDefault(a => a.Id == id);

    /// <summary>What one craft of an item at a crafted grade spends, where, and for how long.</summary>
    public CraftPlan Plan(ItemCatalog items, string itemId, string rarity)
    {
        var item = items.Find(itemId) ?? throw new ArgumentException($"Unknown item '{itemId}'.", nameof(itemId));
        if (!IsCraftable(item)) throw new ArgumentException($"'{item.Id}' cannot be crafted.", nameof(itemId));
        var grade = Grades.FirstOrDefault(g => g.Rarity == rarity)
            ?? throw new ArgumentException($"'{rarity}' is not a crafted grade.", nameof(rarity));
        var size = SlotSizes[item.Slot];
        var ingredients = new Dictionary<string, int>(StringComparer.Ordinal);
        void Add(string material, int count) { if (count > 0) ingredients[material] = ingredients.GetValueOrDefault(material) + count; }
        Add(TierBars[TierKey(item.Tier)], size);
        Add(Essence, grade.Essence);
        Add(Catalyst, grade.Catalyst);
        Add(BiomeMaterial, grade.Biome);
        long fee = grade.Station == AncientForge ? (long)AncientForgeRules.FeePerTierSize * item.Tier * size : 0;
        return new CraftPlan(item.Id, grade.Rarity, item.Tier, size, ingredients, grade.Level, grade.TimerSeconds,
            grade.Station, grade.Attachment, fee, grade.XpFactor);
    }

    /// <summary>What taking the planned item apart gives back: each ingredient's share, rounded down; lines that round to nothing are left out.</summary>
    public IReadOnlyDictionary<string, int> DismantleReturns(CraftPlan plan) =>
        plan.Ingredients.Select(i => (i.Key, Count: i.Value * Dismantle.ReturnPercent / 100))
            .Where(i => i.Count > 0).ToDictionary(i => i.Key, i => i.Count, StringComparer.Ordinal);

    private static string TierKey(int tier) => tier.ToString(CultureInfo.InvariantCulture);

    public GearCraftingCatalog Validate(ItemCatalog items, MaterialCatalog materials)
    {
        if (SchemaVersion != SupportedSchemaVersion) throw new JsonException($"Unsupported gear crafting schema {SchemaVersion}.");
        if (ContentVersion < 1) throw new JsonException("Gear crafting content version must be positive.");
        if (Profession is not { MaximumLevel: >= 2 and <= 200, CoefficientMilli: >= 1, ExponentMilli: >= 1000 and <= 4000, BaseXp: >= 0, FullXpCrafts: >= 0, RepeatXpPercent: >= 0 and <= 100 }
            || AncientForgeRules is not { QueueSlots: >= 1 and <= 8, FeePerTierSize: >= 0 and <= 100_000 }
            || Dismantle is not { ReturnPercent: >= 0 and <= 100 })
            throw new JsonException("Profession, forge or dismantle rules are out of range.");
        // Every tier items are made in needs a bar: repair quotes look the bar up by the item's tier.
        if (TierBars is null || items.ItemTiers.Any(t => materials.Find(TierBars.GetValueOrDefault(TierKey(t)) ?? "") is null)
            || TierBars.Values.Any(b => materials.Find(b ?? "") is null))
            throw new JsonException("Every item tier needs a known bar.");
        if (materials.Find(Essence ?? "") is null || materials.Find(Catalyst ?? "") is null || materials.Find(BiomeMaterial ?? "") is null)
            throw new JsonException("The essence, the catalyst and the biome material must be known materials.");
        if (SlotSizes is null || ItemCatalog.Slots.Any(s => SlotSizes.GetValueOrDefault(s) is < 1 or > 20))
            throw new JsonException("Every slot needs a size of 1 to 20.");
        if (Attachments is null or { Count: > 8 } || Attachments.Select(a => a.Id).Distinct().Count() != Attachments.Count
            || Attachments.Any(a => !IdPattern.IsMatch(a.Id ?? "") || a.Level < 1 || a.Level > Profession.MaximumLevel
                || a.Ingredients is null or { Count: < 1 or > 8 } || a.Ingredients.Any(i => materials.Find(i.Key) is null || i.Value is < 1 or > 99)))
            throw new JsonException("Attachments are invalid.");
        // A recipe shows at most four grades, one per crafted rarity; relics are never crafted.
        if (Grades is null or { Count: < 1 or > 4 } || Grades.Select(g => g.Rarity).Distinct().Count() != Grades.Count)
            throw new JsonException("Grades are empty, too many or repeat a rarity.");
        foreach (var grade in Grades)
        {
            if (items.Rarities.FirstOrDefault(r => r.Id == grade.Rarity) is not { IsRelic: false })
                throw new JsonException($"Grade '{grade.Rarity}' is not a crafted rarity.");
            if (grade.Station is not (Forge or AncientForge) || grade.Level < 1 || grade.Level > Profession.MaximumLevel
                || grade.Essence is < 0 or > 99 || grade.Catalyst is < 0 or > 99 || grade.Biome is < 0 or > 99
                || grade.TimerSeconds is < 0 or > 3600 || grade.XpFactor is < 1 or > 10
                || grade.Attachment != "" && AttachmentOf(grade.Attachment) is null)
                throw new JsonException($"Grade '{grade.Rarity}' has an invalid field.");
        }
        return this;
    }
}
