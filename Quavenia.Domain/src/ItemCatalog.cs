/*
 * Loads a versioned JSON item catalogue, from an embedded resource or a string, rejects any
 * content that breaks its rules, and expands the result into concrete items and armour sets.
 * Deserialize and Serialize both pass through Validate, which checks every field and then runs the
 * same expansion as Build to test each derived item at every rarity. The expansion crosses each
 * listed tier with each weapon, tool, armour class and part, and accessory, and adds consumables
 * once. It is cached on first query from Definitions, Sets or Find. Stats turns a derived item
 * plus a rarity into integer stat values through a single permille rounding rule.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

/// <summary>The data file behind equipment, tools and set pieces. The marketable items and sets are derived from it - nothing is hand written per crossing.</summary>
public sealed class ItemCatalog
{
    public const int SupportedSchemaVersion = 1;
    public const int MaximumTier = 4;
    public const int PiecesForSetBonus = 3;

    /// <summary>
    /// An id starts with a lowercase letter and runs to at most 48 lowercase letters, digits or
    /// underscores in total.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);
    /// <summary>
    /// Web defaults give camelCase property names matched case-insensitively. Any JSON property
    /// with no matching member makes deserialization throw, and nesting deeper than eight levels is
    /// refused.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
    };

    // The canonical orders; the catalogue itself carries none.
    public static readonly IReadOnlyList<string> Slots = ["main_hand", "off_hand", "head", "body", "legs", "gloves", "boots", "ring", "charm", "cloak", "tool"];
    /// <summary>
    /// These are the only baseline names BaselineOf can resolve, so validation limits every
    /// archetype's Baseline to this list.
    /// </summary>
    public static readonly IReadOnlyList<string> BaselineNames = ["weaponDamage", "bodyDefence", "staffPower", "pickaxePower"];

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    /// <summary>
    /// These are the tiers that actually produce items, while Tiers defines all five. The empty
    /// default fails validation, so content must list at least one.
    /// </summary>
    public int[] ItemTiers { get; init; } = Array.Empty<int>();
    public required IReadOnlyList<TierDefinition> Tiers { get; init; }
    public required IReadOnlyList<RarityDefinition> Rarities { get; init; }
    public required IReadOnlyList<WeaponArchetype> Weapons { get; init; }
    public required IReadOnlyList<ToolArchetype> Tools { get; init; }
    public required IReadOnlyList<ArmourPart> ArmourParts { get; init; }
    public required IReadOnlyList<ArmourClass> ArmourClasses { get; init; }
    public required IReadOnlyList<AccessoryArchetype> Accessories { get; init; }
    public required IReadOnlyList<ConsumableDefinition> Consumables { get; init; }
    /// <summary>
    /// Maps a retired id to the id that replaces it. Validation requires each target to be a
    /// current derived id.
    /// </summary>
    public required Dictionary<string, string> Aliases { get; init; }

    public static ItemCatalog LoadDefault()
    {
        // The resource name is the default namespace plus the file name, so moving or renaming the
        // JSON file changes it.
        using var stream = typeof(ItemCatalog).Assembly.GetManifestResourceStream("Quavenia.Domain.items.v1.json") ?? throw new InvalidOperationException("Embedded items.v1.json is missing.");
        using var reader = new StreamReader(stream);
        return Deserialize(reader.ReadToEnd());
    }

    /// <summary>
    /// At 131,072 UTF-8 bytes, i.e. 128 KiB, the limit counts encoded bytes, not characters, so
    /// multibyte text reaches it sooner.
    /// </summary>
    const int MaximumJsonBytes = 131_072;

    public static ItemCatalog Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The size is checked before parsing, so oversized input never reaches the deserializer.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes) { throw new JsonException($"Item content exceeds {MaximumJsonBytes} bytes."); }
        var catalog = JsonSerializer.Deserialize<ItemCatalog>(json, JsonOptions) ?? throw new JsonException("Item content cannot be null.");
        // A catalogue is only handed out after Validate passes. Any rule it breaks surfaces as a
        // JsonException from here.
        return catalog.Validate();
    }

    /// <summary>
    /// Validation runs first, so a catalogue that fails a rule throws instead of being written out.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(Validate(), JsonOptions);

    /// <summary>The derived marketable items, one per tier and archetype, plus the consumables.</summary>
    [JsonIgnore]
    public IReadOnlyCollection<ItemDefinitionV1> Definitions => Snapshot().Map.Values;
    [JsonIgnore]
    public IReadOnlyList<ItemSet> Sets => Snapshot().Sets;

    /// <summary>A derived item by id; an alias finds its current line.</summary>
    public ItemDefinitionV1? Find(string id) => Snapshot().Map.TryGetValue(Resolve(id), out var item) ? item : null;

    /// <summary>An old name now points at its new line, so a save never orphans.</summary>
    public string Resolve(string id) => Aliases.TryGetValue(id, out var current) ? current : id;

    /// <summary>
    /// Single throws if no tier or more than one tier matches. After validation, tiers 0 to 4 each
    /// match exactly once, so only a tier outside 0 to 4 throws.
    /// </summary>
    public TierDefinition TierOf(int tier) => Tiers.Single(t => t.Tier == tier);
    /// <summary>
    /// Rarity ids are unique after validation, so an unknown id throws rather than returning a
    /// default.
    /// </summary>
    public RarityDefinition RarityOf(string id) => Rarities.Single(r => r.Id == id);

    // Derivation happens once and is cached for every later query.
    sealed record Derived(Dictionary<string, ItemDefinitionV1> Map, List<ItemSet> Sets);
    /// <summary>
    /// Set once by Snapshot. Validate builds its own copy and does not store it here.
    /// </summary>
    Derived? _derived;

    Derived Snapshot() => _derived ??= Build();

    Derived Build()
    {
        var map = new Dictionary<string, ItemDefinitionV1>(StringComparer.Ordinal);
        var sets = new List<ItemSet>();

        // Tiers are expanded in ascending order. Consumables are added after all tiers, so a
        // consumable whose id equals a derived id replaces that entry.
        foreach (var tierNumber in ItemTiers.Order())
        {
            var tier = TierOf(tierNumber);

            foreach (var weapon in Weapons)
            {
                // The same slug from different tiers would overwrite earlier entries. Validation
                // does not catch such collisions here; a tool whose derived id matches a weapon's
                // is rejected below.
                var id = Slug(tier.WeaponPrefix) + "_" + weapon.Id;
                // Name, id and stackability come from the weapon archetype. The null armour fields
                // mark a non-armour item.
                map[id] = new ItemDefinitionV1(id, tier.WeaponPrefix + " " + weapon.Name, "weapon", weapon.Family, weapon.Id, tierNumber, weapon.Slot, weapon.Discipline, weapon.TwoHanded, null, null, null, weapon.Stackable);
            }
            foreach (var tool in Tools)
            {
                var id = Slug(tier.ToolPrefix) + "_" + tool.Id;
                // Only a clash with an existing weapon entry throws. For example, tier prefix
                // "Iron" and tool "pick" give "iron_pick", which fails if a weapon already derived
                // that id.
                if (map.TryGetValue(id, out var existing) && existing.Kind == "weapon") { throw new JsonException("Tool '" + tool.Id + "' derives the same id as a weapon: '" + id + "'."); }
                // Tools carry no discipline, so RequirementLevel returns 0 for them.
                map[id] = new ItemDefinitionV1(id, tier.ToolPrefix + " " + tool.Name, "tool", "tools", tool.Id, tierNumber, "tool", null, false, null, null, null, false);
            }
            foreach (var armourClass in ArmourClasses)
            {
                // The class's Prefix field only chooses between the tier's robe and armour
                // wording; validation allows no other value.
                var prefix = armourClass.Prefix == "robe" ? tier.RobePrefix : tier.ArmourPrefix;
                var setId = Slug(prefix) + "_" + armourClass.Id + "_set";
                var pieceIds = new List<string>();
                foreach (var part in ArmourParts)
                {
                    // The id joins the slugged prefix, class id and part id, e.g. "iron", "heavy"
                    // and "helm" give "iron_heavy_helm".
                    var id = Slug(prefix) + "_" + armourClass.Id + "_" + part.Id;
                    // PartNames is validated to hold exactly one name per armour part, so this
                    // lookup cannot miss after Validate.
                    map[id] = new ItemDefinitionV1(id, prefix + " " + armourClass.PartNames[part.Id], "armour", "armour", armourClass.Id + "_" + part.Id, tierNumber, part.Slot, armourClass.Discipline, false, armourClass.Id, part.Id, setId, false);
                    pieceIds.Add(id);
                }
                // A set lists the piece ids in ArmourParts order and carries the class's set bonus
                // unchanged.
                sets.Add(new ItemSet(setId, prefix + " " + armourClass.Name + " Set", armourClass.Discipline, armourClass.Id, tierNumber, pieceIds, armourClass.SetBonus));
            }
            foreach (var accessory in Accessories)
            {
                // Accessories reuse the tier's armour prefix, so they share the armour naming for
                // each tier.
                var id = Slug(tier.ArmourPrefix) + "_" + accessory.Id;
                map[id] = new ItemDefinitionV1(id, tier.ArmourPrefix + " " + accessory.Name, "accessory", "accessories", accessory.Id, tierNumber, accessory.Slot, null, false, null, null, null, false);
            }
        }
        // Consumables exist once, outside the tiers.
        foreach (var consumable in Consumables)
        {
            // Tier 0 and an empty slot mark a consumable. It keeps its own id with no tier prefix.
            map[consumable.Id] = new ItemDefinitionV1(consumable.Id, consumable.Name, "consumable", "consumables", consumable.Id, 0, "", null, false, null, null, null, Stackable: true);
        }
        return new Derived(map, sets);
    }

    /// <summary>
    /// Lowercases the text, collapses each run of other characters to one underscore and trims the
    /// ends, e.g. "Rune-Forged " becomes "rune_forged".
    /// </summary>
    static string Slug(string text) => Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');

    /// <summary>The stats of an item at a rarity and, for a relic, the permille actually drawn within its band.</summary>
    public IReadOnlyDictionary<string, int> Stats(ItemDefinitionV1 item, string rarityId, int? relicMultiplierPermille = null)
    {
        var rarity = RarityOf(rarityId);
        // A relic with no drawn value falls back to the bottom of its band. A crafted grade always
        // uses its fixed multiplier.
        var multiplier = rarity.IsRelic ? relicMultiplierPermille ?? rarity.BandMinPermille : rarity.MultiplierPermille;
        if (!rarity.IsRelic && relicMultiplierPermille is not null) { throw new ArgumentException("A crafted rarity has one fixed multiplier.", nameof(relicMultiplierPermille)); }
        // The band is inclusive at both ends, so BandMinPermille and BandMaxPermille themselves
        // are accepted.
        if (rarity.IsRelic && (multiplier < rarity.BandMinPermille || multiplier > rarity.BandMaxPermille)) { throw new ArgumentOutOfRangeException(nameof(relicMultiplierPermille), "Outside the relic band."); }

        var tier = TierOf(item.Tier);
        // Scales the tier baseline named by an archetype by its share and the chosen multiplier.
        int Line(string baseline, long permille) => Scaled(BaselineOf(tier, baseline), permille, multiplier);

        var stats = new Dictionary<string, int>(StringComparer.Ordinal);
        // A Kind outside these five cases yields an empty dictionary.
        switch (item.Kind)
        {
            case "weapon":
                var weapon = Weapons.Single(x => x.Id == item.Archetype);
                stats[weapon.Stat] = Line(weapon.Baseline, weapon.Permille);
                // Flat bonuses are added unscaled by tier or rarity, and replace the scaled value
                // if they share its stat name.
                foreach (var (stat, value) in weapon.Flat) { stats[stat] = value; }
                break;
            case "tool":
                var tool = Tools.Single(x => x.Id == item.Archetype);
                stats[tool.Stat] = Line(tool.Baseline, tool.Permille);
                break;
            case "armour":
                var armourClass = ArmourClasses.Single(x => x.Id == item.ArmourClass);
                var part = ArmourParts.Single(x => x.Id == item.ArmourPart);
                // The part share and class share multiply in permille. For example, part 400 and
                // class 1500 give a 600 share of the tier's body defence.
                var defence = Scaled(tier.Baseline.BodyDefence, (long)part.Permille * armourClass.DefencePermille / 1000, multiplier);
                stats["defence"] = defence;
                // Health follows the already rounded defence, e.g. defence 12 with 5 health per
                // defence gives 60.
                stats["health"] = defence * armourClass.HealthPerDefence;
                break;
            case "accessory":
                var accessory = Accessories.Single(x => x.Id == item.Archetype);
                stats[accessory.Stat] = Line(accessory.Baseline, accessory.Permille);
                break;
            case "consumable":
                var consumable = Consumables.Single(x => x.Id == item.Id);
                stats[consumable.Effect] = consumable.Value;
                break;
        }
        return stats;
    }

    /// <summary>
    /// An unknown name throws. Validation keeps every archetype's baseline within BaselineNames,
    /// which this switch covers in full.
    /// </summary>
    static int BaselineOf(TierDefinition tier, string name) => name switch
    {
        "weaponDamage" => tier.Baseline.WeaponDamage,
        "bodyDefence" => tier.Baseline.BodyDefence,
        "staffPower" => tier.Baseline.StaffPower,
        "pickaxePower" => tier.Baseline.PickaxePower,
        _ => throw new ArgumentException("Unknown baseline '" + name + "'."),
    };

    // The one rounding rule: half up, and at least one when baseline and share are positive.
    static int Scaled(int baseline, long sharePermille, int multiplierPermille)
    {
        // The long share makes the product long, so it cannot overflow int. For example, baseline
        // 7, share 1000 and multiplier 1100 give 7,700,000 plus 500,000, which divides to 8.
        var result = (baseline * sharePermille * multiplierPermille + 500_000) / 1_000_000;
        // The floor of one keeps small items from rounding to nothing: baseline 1, share 100 and
        // multiplier 1000 compute 0 and return 1.
        return baseline <= 0 || sharePermille <= 0 ? 0 : (int)Math.Max(1, result);
    }

    /// <summary>
    /// Items without a discipline have no requirement. Others add the rarity bonus to the tier
    /// level and cap at 100, e.g. 90 plus 15 gives 100.
    /// </summary>
    public int RequirementLevel(ItemDefinitionV1 item, string rarityId)
        => item.Discipline is null ? 0 : Math.Min(100, TierOf(item.Tier).RequirementLevel + RarityOf(rarityId).RequirementBonus);

    public string DisplayName(ItemDefinitionV1 item, string rarityId)
    {
        var rarity = RarityOf(rarityId);
        // Relics and grades with an empty grade name keep the plain item name. Other grades are
        // prefixed, e.g. "Fine Iron Sword".
        return rarity.IsRelic || rarity.GradeName.Length == 0 ? item.Name : rarity.GradeName + " " + item.Name;
    }

    public ItemCatalog Validate()
    {
        if (SchemaVersion != SupportedSchemaVersion) { throw new JsonException("Unsupported item schema " + SchemaVersion + "."); }
        if (ContentVersion < 1) { throw new JsonException("Item content version must be positive."); }
        // Item tiers must be non-empty, distinct and within 0 to MaximumTier.
        if (ItemTiers.Length == 0 || ItemTiers.Distinct().Count() != ItemTiers.Length || ItemTiers.Any(t => t is < 0 or > MaximumTier)) { throw new JsonException("Item tiers are invalid."); }
        // Sorting the tier numbers and comparing them with 0 to 4 rejects gaps and duplicates
        // together.
        if (Tiers.Count != 5 || !Tiers.Select(t => t.Tier).Order().SequenceEqual(Enumerable.Range(0, 5))) { throw new JsonException("Tiers 0 to 4 must each be defined once."); }
        if (!ItemTiers.All(t => Tiers.Any(x => x.Tier == t))) { throw new JsonException("An item tier is not defined."); }

        // Tiers climb in every baseline, and requirement levels never fall as tiers rise.
        var previous = new TierBaseline(0, 0, 0, 0);
        foreach (var tier in Tiers.OrderBy(t => t.Tier))
        {
            // Starting from a zero baseline means tier 0 must have all four baselines positive,
            // and each higher tier must be strictly larger in each one.
            var b = tier.Baseline;
            if (b.WeaponDamage <= previous.WeaponDamage || b.BodyDefence <= previous.BodyDefence || b.StaffPower <= previous.StaffPower || b.PickaxePower <= previous.PickaxePower) { throw new JsonException($"Tier {tier.Tier}: every baseline must exceed the tier below it."); }
            if (tier.RequirementLevel is < 1 or > 100 || string.IsNullOrWhiteSpace(tier.Name) || new[] { tier.WeaponPrefix, tier.ArmourPrefix, tier.RobePrefix, tier.ToolPrefix }.Any(string.IsNullOrWhiteSpace)) { throw new JsonException($"Tier {tier.Tier}: name, prefixes or requirement are invalid."); }
            previous = b;
        }
        // Pairs each tier with the next by number, so equal requirement levels are allowed but a
        // drop is not.
        if (Tiers.OrderBy(t => t.Tier).Zip(Tiers.OrderBy(t => t.Tier).Skip(1)).Any(p => p.Second.RequirementLevel < p.First.RequirementLevel)) { throw new JsonException("Requirement levels must not fall as tiers rise."); }

        var idSet = new HashSet<string>(StringComparer.Ordinal);

        // The grades climb from one, and a relic band starts above the best crafted grade.
        var lastCrafted = 0;
        var lastRelic = 0;
        foreach (var rarity in Rarities.OrderBy(r => r.Order))
        {
            // Rarity ids share one set, so a repeated id fails here.
            if (!IdPattern.IsMatch(rarity.Id) || !idSet.Add(rarity.Id) || string.IsNullOrWhiteSpace(rarity.Name)) { throw new JsonException("Rarity '" + rarity.Id + "' is invalid or duplicated."); }
            if (rarity.RequirementBonus is < 0 or > 30 || rarity.Modifiers is < 0 or > 6 || rarity.BindPolicy is not ("none" or "unique" or "trophy")) { throw new JsonException("Rarity '" + rarity.Id + "': requirement bonus, modifiers or bind policy is out of range."); }
            switch (rarity.Kind)
            {
                case "crafted":
                    // Crafted multipliers must strictly increase in Order within 1000 to 1600,
                    // e.g. 1000 then 1150 then 1300, and carry no band and no modifiers.
                    if (rarity.MultiplierPermille <= lastCrafted || rarity.MultiplierPermille is < 1000 or > 1600 || rarity.BandMinPermille != 0 || rarity.BandMaxPermille != 0 || rarity.Modifiers != 0) { throw new JsonException("Rarity '" + rarity.Id + "': crafted grades rise from 1.00 and never reach the relic band."); }
                    lastCrafted = rarity.MultiplierPermille;
                    break;
                case "relic":
                    // Each relic band lies within 1600 to 2400 with min below max, and may start
                    // where the previous relic band ended but not below it.
                    if (rarity.BandMinPermille is < 1600 or > 2400 || rarity.BandMaxPermille is < 1600 or > 2400 || rarity.BandMinPermille >= rarity.BandMaxPermille || rarity.BandMinPermille < lastRelic || rarity.MultiplierPermille != 0 || rarity.Modifiers < 1) { throw new JsonException("Rarity '" + rarity.Id + "': relic bands must be ordered, inside 1.60 to 2.40 and carry modifiers."); }
                    // Only the band's top is carried forward, so the next relic's minimum is
                    // compared with this maximum.
                    lastRelic = rarity.BandMaxPermille;
                    break;
                default:
                    throw new JsonException("Rarity '" + rarity.Id + "': kind must be crafted or relic.");
            }
        }
        // Checked after the loop so it uses the highest crafted multiplier regardless of where
        // relics fall in Order.
        if (Rarities.Where(r => r.Kind == "relic").Any(r => r.BandMinPermille <= lastCrafted)) { throw new JsonException("A relic band must start above the best crafted grade."); }
        // Among crafted grades taken in Order, each requirement bonus must be at least the
        // previous one.
        if (Rarities.Where(r => !r.IsRelic).OrderBy(r => r.Order).Zip(Rarities.Where(r => !r.IsRelic).OrderBy(r => r.Order).Skip(1)).Any(p => p.Second.RequirementBonus < p.First.RequirementBonus)) { throw new JsonException("Requirement bonuses must not fall as rarity rises."); }
        if (Rarities.Count(r => !r.IsRelic) < 2) { throw new JsonException("At least two crafted grades are required."); }

        // A fresh set so archetype ids are not compared with rarity ids.
        idSet = new HashSet<string>(StringComparer.Ordinal);
        // Keys carry the category, so the same id may appear once in each category, e.g. a weapon
        // and a tool both named "axe".
        void CheckUnique(string id, string what) { if (!IdPattern.IsMatch(id) || !idSet.Add(what + ":" + id)) { throw new JsonException(what + " id '" + id + "' is invalid or duplicated."); } }

        foreach (var weapon in Weapons)
        {
            CheckUnique(weapon.Id, "weapon");
            // Enum.TryParse ignores case and accepts numeric strings. IsDefined rejects undefined
            // numbers, and the lowercase comparison rejects other casings.
            var ok = Enum.TryParse<Discipline>(weapon.Discipline, true, out var discipline) && Enum.IsDefined(discipline) && weapon.Discipline == weapon.Discipline.ToLowerInvariant() && Slots.Contains(weapon.Slot) && BaselineNames.Contains(weapon.Baseline) && weapon.Permille is >= 1 and <= 3_000
                && weapon.Flat is not null && !weapon.Flat.Values.Any(v => v < 0 || v > 10_000) && !string.IsNullOrWhiteSpace(weapon.Name) && string.IsNullOrWhiteSpace(weapon.Stat) is false;
            if (!ok) { throw new JsonException("Weapon '" + weapon.Id + "' has an invalid field."); }
            // Two-handedness is only meaningful in the main hand, so any other slot with the flag
            // set is refused.
            if (weapon.TwoHanded && weapon.Slot != "main_hand") { throw new JsonException("Weapon '" + weapon.Id + "': only a main-hand weapon can be two-handed."); }
        }
        foreach (var tool in Tools)
        {
            CheckUnique(tool.Id, "tool");
            // A tool's slot is fixed to "tool" by Build, so only its baseline and share are
            // checked here.
            if (!BaselineNames.Contains(tool.Baseline) || tool.Permille is < 1 or > 3_000) { throw new JsonException("Tool '" + tool.Id + "' has an invalid field."); }
        }
        foreach (var part in ArmourParts)
        {
            CheckUnique(part.Id, "part");
            // Parts use a narrower share range, up to 2000 permille, than weapons and tools.
            if (!Slots.Contains(part.Slot) || part.Permille is < 1 or > 2_000) { throw new JsonException("Armour part '" + part.Id + "' has an invalid field."); }
        }
        foreach (var armourClass in ArmourClasses)
        {
            CheckUnique(armourClass.Id, "class");
            // PartNames must name every armour part and nothing else, which keeps Build's lookup
            // and set sizes consistent.
            var ok = Enum.TryParse<Discipline>(armourClass.Discipline, true, out var discipline) && Enum.IsDefined(discipline) && armourClass.DefencePermille is >= 100 and <= 3_000 && armourClass.HealthPerDefence is >= 0 and <= 20 && armourClass.Prefix is "armour" or "robe"
                && armourClass.PartNames is not null && ArmourParts.All(p => armourClass.PartNames.ContainsKey(p.Id)) && armourClass.PartNames.Count == ArmourParts.Count && armourClass.SetBonus is not null
                && armourClass.SetBonus.Value is >= 1 and <= 100 && string.IsNullOrWhiteSpace(armourClass.SetBonus.Stat) is false;
            if (!ok) { throw new JsonException("Armour class '" + armourClass.Id + "' has an invalid field."); }
        }
        foreach (var accessory in Accessories)
        {
            CheckUnique(accessory.Id, "accessory");
            // Accessories allow a share up to 6000 permille, the widest range of any archetype.
            if (!Slots.Contains(accessory.Slot) || !BaselineNames.Contains(accessory.Baseline) || accessory.Permille is < 1 or > 6_000) { throw new JsonException("Accessory '" + accessory.Id + "' has an invalid field."); }
        }
        foreach (var consumable in Consumables)
        {
            CheckUnique(consumable.Id, "consumable");
            // DurationTicks is only range-checked; Stats uses Effect and Value.
            if (consumable.Value is < 0 or > 10_000 || consumable.DurationTicks is < 0 or > 1_000_000 || string.IsNullOrWhiteSpace(consumable.Effect)) { throw new JsonException("Consumable '" + consumable.Id + "' has an invalid field."); }
        }

        // Every derived item is checked here once, at every rarity.
        var built = Build();
        var map = built.Map;
        var sets = built.Sets;
        // Caps the derived catalogue at 1000 entries, counted after overwrites by duplicate ids.
        if (map.Count > 1000) { throw new JsonException("Too many derived items."); }
        foreach (var (old, current) in Aliases)
        {
            // Because a target must be a current id and an old id must not be one, no alias points
            // at another alias. Resolve's single lookup therefore always ends on a current id.
            if (!IdPattern.IsMatch(old) || !map.ContainsKey(current) || map.ContainsKey(old)) { throw new JsonException("Alias '" + old + "' must point at a current item and must not shadow one."); }
        }
        // Consumables have fixed values, so only scaled items are checked.
        foreach (var item in map.Values.Where(i => i.Kind != "consumable"))
        {
            var tier = TierOf(item.Tier);
            foreach (var rarity in Rarities)
            {
                var stats = Stats(item, rarity.Id);
                // A relic is checked at the bottom and the top of its band. A crafted grade has
                // one multiplier, so both views are the same.
                var maximum = rarity.IsRelic ? Stats(item, rarity.Id, rarity.BandMaxPermille) : stats;
                foreach (var (stat, value) in stats.Concat(maximum))
                {
                    if (value < 0) { throw new JsonException($"{item.Id} at {rarity.Id}: '{stat}' is negative."); }
                }
                // A weapon's damage stays within one of its baseline times its share times the multiplier band.
                if (item.Kind == "weapon" && Weapons.Single(w => w.Id == item.Archetype).Stat == "damage")
                {
                    var baseline = BaselineOf(tier, Weapons.Single(w => w.Id == item.Archetype).Baseline);
                    var share = Weapons.Single(w => w.Id == item.Archetype).Permille;
                    var multiplier = rarity.IsRelic ? rarity.BandMaxPermille : rarity.MultiplierPermille;
                    var floor = rarity.IsRelic ? rarity.BandMinPermille : rarity.MultiplierPermille;
                    // Allows one point of rounding either side, e.g. baseline 20, share 1000 and
                    // multiplier 1200 give a ceiling of 24 plus 1, so 25.
                    if (maximum["damage"] > (long)baseline * share * multiplier / 1_000_000 + 1 || stats["damage"] < (long)baseline * share * floor / 1_000_000 - 1) { throw new JsonException(item.Id + " at " + rarity.Id + ": damage is outside its band."); }
                }
            }
        }
        // Each set must list one piece per armour part, e.g. five parts give five-piece sets.
        if (sets.Any(s => s.Pieces.Count != ArmourParts.Count)) { throw new JsonException("Every set holds one piece per armour part."); }

        // Returns the same instance so Deserialize and Serialize can chain on it.
        return this;
    }
}
