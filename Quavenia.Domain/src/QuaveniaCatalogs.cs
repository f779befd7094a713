/*
 * Loads, checks and rolls loot tables. A DropCatalog is parsed from JSON, either the embedded
 * resource or text passed in, and Validate then checks its class rules, tables and entries against
 * item, relic and material catalogs, throwing JsonException at the first problem. DropRoller walks
 * one table's entries in order. For each entry it applies DropRules.Passes for gating and
 * EffectivePpm for the chance, and takes its sample and amount from the hash-based Draw, so the
 * same inputs always give the same rolls. An optional remaining hit cap turns later successful
 * rolls into misses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

/// <summary>Loot tables. Pure: no I/O beyond the embedded default.</summary>
public sealed class DropCatalog
{
    public const int SupportedSchemaVersion = 1;
    public const int OneMillion = 1_000_000;
    /// <summary>
    /// The limit is counted in UTF-8 bytes, so a character that encodes to several bytes uses up
    /// more of the 128 KiB than an ASCII one.
    /// </summary>
    private const int MaximumJsonBytes = 128 * 1024;
    /// <summary>
    /// An id starts with a lowercase letter and is at most 48 characters long; "iron_ore" matches,
    /// while "2x" and "Iron" do not.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);

    public static readonly IReadOnlyList<string> Kinds =
        ["material", "consumable", "gear", "relic", "gold"];

    public static readonly IReadOnlyList<string> Classes =
        ["swarm", "standard", "elite", "miniboss", "boss", "add", "chest"];

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    public required IReadOnlyList<DropClass> ClassRules { get; init; }
    public required IReadOnlyList<DropTable> Tables { get; init; }

    /// <summary>
    /// The web defaults give camelCase, case-insensitive property names. Disallow makes any JSON
    /// property without a matching member throw, and MaxDepth caps nesting at 10 levels.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        MaxDepth = 10,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static DropCatalog LoadDefault()
    {
        // The resource name must match the embedded manifest name exactly, or this throws instead
        // of returning an empty catalog.
        using var stream = typeof(DropCatalog).Assembly.GetManifestResourceStream("Quavenia.Domain.drops.v1.json")
            ?? throw new InvalidOperationException("Embedded drops.v1.json is missing.");
        using var reader = new StreamReader(stream);
        // No catalogs are passed, so Deserialize loads the default item, relic and material
        // catalogs.
        return Deserialize(reader.ReadToEnd());
    }

    /// <summary>Parses and validates; refuses anything malformed or unknown rather than guessing.</summary>
    public static DropCatalog Deserialize(string json, ItemCatalog? items = null,
        RelicCatalog? relics = null, MaterialCatalog? materials = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The size is checked before parsing, so oversized text is rejected without being
        // deserialized.
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes) throw new JsonException("Drop content is too large.");
        var catalog = JsonSerializer.Deserialize<DropCatalog>(json, JsonOptions) ?? throw new JsonException("Drop content cannot be null.");
        // Items are resolved first because the default relic catalog is built from them.
        items ??= ItemCatalog.LoadDefault();
        return catalog.Validate(items, relics ?? RelicCatalog.LoadDefault(items), materials ?? MaterialCatalog.LoadDefault());
    }

    public string Serialize() => JsonSerializer.Serialize(this, JsonOptions);
    /// <summary>
    /// Returns the first table with that id, or null; Validate guarantees ids are unique.
    /// </summary>
    public DropTable? Find(string id) => Tables.FirstOrDefault(t => t.Id == id);

    /// <summary>The per-encounter hit cap for a table class; 0 when the class has no rule.</summary>
    public int EncounterHitCapOf(string tableClass) =>
        ClassRules.FirstOrDefault(c => c.Id == tableClass)?.EncounterHitCap ?? 0;

    public DropCatalog Validate(ItemCatalog items, RelicCatalog relics, MaterialCatalog materials)
    {
        // Checks run top-down, and the first failure ends validation. On success the same instance
        // is returned so it can be chained.
        if (SchemaVersion != SupportedSchemaVersion) throw new JsonException($"Unsupported drop schema {SchemaVersion}.");
        if (ContentVersion < 1) throw new JsonException("Drop content version must be positive.");
        // A catalog needs 1 to 200 tables. An empty ClassRules list is allowed.
        if (ClassRules is null || Tables is null || Tables.Count is < 1 or > 200)
            throw new JsonException("Drop content is empty or too large.");
        // Class rule ids must be unique and listed in Classes, with caps from 0 to 1000.
        if (ClassRules.Select(c => c.Id).Distinct().Count() != ClassRules.Count
            || ClassRules.Any(c => !Classes.Contains(c.Id) || c.EncounterHitCap is < 0 or > 1000))
            throw new JsonException("Drop classes are invalid.");
        if (Tables.Select(t => t.Id).Distinct().Count() != Tables.Count)
            throw new JsonException("Drop table ids must be unique.");
        foreach (var table in Tables)
        {
            if (!IdPattern.IsMatch(table.Id ?? "") || !Classes.Contains(table.Class))
                throw new JsonException($"Table '{table.Id}' is invalid.");
            // Because EncounterHitCapOf returns 0 when there is no rule, an "add" table needs an
            // "add" rule with a cap of at least 1.
            if (table.Class == "add" && EncounterHitCapOf("add") == 0)
                throw new JsonException("Boss-wave adds must have a per-encounter hit cap.");
            // A table holds 1 to 60 entries with ids unique inside it. The same entry id may
            // appear in other tables.
            if (table.Entries is null || table.Entries.Count is < 1 or > 60
                || table.Entries.Select(e => e.Id).Distinct().Count() != table.Entries.Count)
                throw new JsonException($"Table '{table.Id}' entries are invalid.");
            foreach (var entry in table.Entries) ValidateEntry(table, entry, items, relics, materials);
        }
        return this;
    }

    private static void ValidateEntry(DropTable table, DropEntry e, ItemCatalog items,
        RelicCatalog relics, MaterialCatalog materials)
    {
        var where = $"{table.Id}/{e.Id}";
        if (!IdPattern.IsMatch(e.Id ?? "") || !Kinds.Contains(e.Kind))
            throw new JsonException($"{where}: id or kind is invalid.");
        // Chance is in parts per million, so 250,000 means 25% and 1,000,000 means certain.
        if (e.ChancePpm is < 1 or > OneMillion)
            throw new JsonException($"{where}: chance must be 1 to 1,000,000 parts per million.");
        // Gold allows up to one million per drop; every other kind stops at 999.
        if (e.Min < 1 || e.Max < e.Min || e.Max > (e.Kind == "gold" ? OneMillion : 999))
            throw new JsonException($"{where}: quantity range is invalid.");
        if (e.Kind is "gear" or "relic" && (e.Min != 1 || e.Max != 1))
            throw new JsonException($"{where}: gear and relics drop one at a time.");
        if (e.ScaleAmount && e.Kind != "gold")
            throw new JsonException($"{where}: only gold amounts scale with contribution.");
        // Every kind, gold included, must name a rarity known to the item catalog.
        var rarity = items.Rarities.FirstOrDefault(r => r.Id == e.Rarity)
            ?? throw new JsonException($"{where}: unknown rarity '{e.Rarity}'.");
        switch (e.Kind)
        {
            case "material":
                if (materials.Find(e.Definition) is null)
                    throw new JsonException($"{where}: unknown material '{e.Definition}'.");
                break;
            case "consumable":
                if (items.Consumables.All(c => c.Id != e.Definition))
                    throw new JsonException($"{where}: unknown consumable '{e.Definition}'.");
                // The Anchor Scroll is found in chests only, so a drop table may never roll it.
                if (e.Definition == "anchor_scroll")
                    throw new JsonException($"{where}: the Anchor Scroll is found in chests only.");
                break;
            case "gear":
                // The property pattern fails both for an unknown id (null) and for an item of some
                // other kind.
                if (items.Find(e.Definition) is not { Kind: "weapon" or "armour" or "accessory" or "tool" })
                    throw new JsonException($"{where}: unknown gear '{e.Definition}'.");
                if (rarity.IsRelic) throw new JsonException($"{where}: relic rarities come from relic definitions.");
                break;
            case "relic":
                if (relics.Find(e.Definition) is not { } relic)
                    throw new JsonException($"{where}: unknown relic '{e.Definition}'.");
                if (relic.Rarity != e.Rarity) throw new JsonException($"{where}: rarity must match the relic's ({relic.Rarity}).");
                break;
            case "gold":
                if (e.Definition != "gold") throw new JsonException($"{where}: gold entries are named 'gold'.");
                break;
        }
        // This runs after the kind checks, so gear and relics are the only kinds that may carry a
        // non-common rarity.
        if (e.Kind is "material" or "consumable" or "gold" && e.Rarity != "common")
            throw new JsonException($"{where}: {e.Kind} drops are common.");
        var gates = e.Gates ?? throw new JsonException($"{where}: gates are missing.");
        // Tiers must be 0 to 4, with no limit on how many. Each id list holds at most 16 entries,
        // and each entry must match the id pattern.
        if (gates.Tiers.Any(t => t is < 0 or > 4)
            || new[] { gates.Realms, gates.Conditions, gates.RareBiomes, gates.Modifiers }
                .Any(list => list.Any(v => !IdPattern.IsMatch(v ?? "")) || list.Count > 16))
            throw new JsonException($"{where}: gates are invalid.");
    }
}

/// <summary>Turns contribution and encounter context into drops (pure).</summary>
public static class DropRules
{
    /// <summary>Items at `rare` or above are protected.</summary>
    public static bool IsProtected(ItemCatalog items, string rarity) =>
        items.RarityOf(rarity).Order >= items.RarityOf("rare").Order;

    /// <summary>
    /// An empty gate list means no restriction. Tiers and realms need the context value to be in
    /// the list, while the other lists need at least one shared value. FirstClear only restricts
    /// when it is set.
    /// </summary>
    public static bool Passes(DropGates gates, DropContext context) =>
        (gates.Tiers.Count == 0 || gates.Tiers.Contains(context.Tier))
        && (gates.Realms.Count == 0 || gates.Realms.Contains(context.Realm))
        && (gates.Conditions.Count == 0 || gates.Conditions.Any(context.Conditions.Contains))
        && (gates.RareBiomes.Count == 0 || gates.RareBiomes.Any(context.RareBiomes.Contains))
        && (gates.Modifiers.Count == 0 || gates.Modifiers.Any(context.Modifiers.Contains))
        && (!gates.FirstClear || context.FirstClear);

    /// <summary>Weighted entries scale with the multiplier; rolls cap strictly below one million.</summary>
    public static int EffectivePpm(DropEntry entry, int multiplierPermille)
    {
        // Certain and unweighted entries keep their chance. For a weighted entry, if the clamp
        // leaves 1500 unchanged, a chance of 200,000 becomes 200,000 × 1500 / 1000 = 300,000. The
        // result is capped at 999,999, so scaling can never make an entry certain.
        if (entry.ChancePpm >= DropCatalog.OneMillion || !entry.Weighted) return entry.ChancePpm;
        return (int)Math.Min(DropCatalog.OneMillion - 1L,
            (long)entry.ChancePpm * Math.Clamp(multiplierPermille, ContributionScoring.MinimumMultiplierPermille, ContributionScoring.MaximumMultiplierPermille) / 1000);
    }

    /// <summary>Two independent deterministic V1 uniforms; never a live RNG.</summary>
    public static (int ppm, int amount) Draw(int contentVersion, string tableId, Guid sourceId, Guid characterId,
        string entryId, int min, int max)
    {
        // The key covers content version, table, source, character and entry, so changing any of
        // them gives a new, independent draw.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"wb-drop|{contentVersion}|{tableId}|{sourceId:N}|{characterId:N}|{entryId}"));
        // The first 8 hash bytes give a sample from 0 to 999,999, and the next 8 give the amount.
        // For min 2 and max 5 the span is 4, so the amount falls between 2 and 5.
        var ppm = (int)(BitConverter.ToUInt64(hash, 0) % DropCatalog.OneMillion);
        ulong span = (ulong)(max - min + 1);
        return (ppm, min + (int)(BitConverter.ToUInt64(hash, 8) % span));
    }
}

/// <summary>Rolls a whole table for one source, character, and contribution multiplier.</summary>
public static class DropRoller
{
    public static IReadOnlyList<DropRoll> Roll(DropCatalog catalog, ItemCatalog items, string tableId,
        Guid sourceId, Guid characterId, int multiplierPermille, DropContext context, int? remainingHitCap = null)
    {
        var table = catalog.Find(tableId) ?? throw new ArgumentException($"Unknown drop table '{tableId}'.", nameof(tableId));
        if (sourceId == Guid.Empty || characterId == Guid.Empty)
            throw new ArgumentException("Source and character are required.");
        var rolls = new List<DropRoll>();
        // The cap only applies when remainingHitCap is given. A value of 0 clips every hit.
        int hits = 0, cap = remainingHitCap ?? 0;
        foreach (var entry in table.Entries)
        {
            // Entries that fail their gates leave no record. Every other entry is recorded,
            // whether it hits or misses.
            if (!DropRules.Passes(entry.Gates, context)) continue;
            int ppm = DropRules.EffectivePpm(entry, multiplierPermille);
            var (sample, rawAmount) = DropRules.Draw(catalog.ContentVersion, table.Id, sourceId, characterId,
                entry.Id, entry.Min, entry.Max);
            // The sample is below 1,000,000, so a ppm of 1,000,000 always hits and a ppm of 1 hits
            // only on a sample of 0.
            bool roll = sample < ppm;
            int amount = rawAmount;
            // This uses the unclamped multiplier and floors the result, with a minimum of 1. A raw
            // amount of 40 at 1500 becomes 60.
            if (entry.ScaleAmount) amount = (int)Math.Max(1, (long)rawAmount * multiplierPermille / 1_000);
            bool capClip = false;
            if (roll && remainingHitCap is not null)
            {
                // Hits are counted in table order, so earlier entries win. With a cap of 2, a
                // third hit is recorded as a miss with capClip set.
                if (hits >= cap) { roll = false; capClip = true; } else hits++;
            }
            // Each record keeps the base chance, multiplier, effective ppm and sample, so its
            // outcome can be recomputed from the record alone.
            rolls.Add(new DropRoll(table.Id, catalog.ContentVersion, entry.Id, entry.Kind, entry.Definition,
                entry.Rarity, amount, entry.ChancePpm, multiplierPermille, ppm, sample, roll, capClip,
                DropRules.IsProtected(items, entry.Rarity)));
        }
        return rolls;
    }
}
