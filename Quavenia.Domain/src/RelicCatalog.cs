using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

/// <summary>
/// Relics are declared content layered over the item catalogue. Owner-only by construction —
/// every modifier is an effect the player can already feel during a fight — so nothing about a
/// relic ever crosses <see cref="PublicPlayerStats"/>.
/// </summary>
public sealed class RelicCatalog
{
    /// <summary>
    /// Ids start with a lowercase letter and run from 1 to 48 characters, so the ordinal
    /// comparisons used elsewhere need no case folding.
    /// </summary>
    private static readonly Regex IdPattern =
        new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    public const int SupportedSchemaVersion = 1;
    /// <summary>Corruption can exceed the uncorrupted ceiling, but nothing may pass this.</summary>
    public const int EffectiveCeilingPermille = 2_200;
    private const int MaximumJsonBytes = 65_536;

    /// <summary>modifier kind → (existing baseline key, hard maximum percent). Null target = an
    /// independent stat the fight reads directly; non-null scales that baseline key instead.</summary>
    public static readonly IReadOnlyDictionary<string, (string? Key, int Max)> Kinds =
        new Dictionary<string, (string?, int)>
        {
            ["damage_percent"] = ("damage", 60),
            ["effect_power_percent"] = ("effectPower", 60),
            ["defence_percent"] = ("defence", 60),
            ["health_percent"] = ("health", 60),
            ["stagger_percent"] = ("stagger", 50),
            ["threat_percent"] = (null, 40),
            ["cooldown_reduction_percent"] = (null, 15),
            ["move_speed_percent"] = (null, 10),
            ["guard_gain_percent"] = (null, 50),
            ["stamina_regen_percent"] = (null, 40),
            ["focus_regen_percent"] = (null, 40)
        };

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    public required IReadOnlyList<RelicDefinition> Relics { get; init; }

    public static RelicCatalog LoadDefault(ItemCatalog? items = null)
    {
        using var stream = typeof(RelicCatalog).Assembly
            .GetManifestResourceStream(typeof(RelicCatalog), "relics.v1.json")
            ?? throw new InvalidOperationException("Embedded relics.v1.json is missing.");
        using var reader = new StreamReader(stream);
        return Deserialize(reader.ReadToEnd(), items ?? ItemCatalog.LoadDefault());
    }

    public static RelicCatalog Deserialize(string json, ItemCatalog items)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(items);
        // The limit is on UTF-8 bytes, not string length, so non-ASCII content counts at its
        // encoded size.
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            throw new JsonException($"Relic content exceeds {MaximumJsonBytes} bytes.");
        var catalog = JsonSerializer.Deserialize<RelicCatalog>(json, JsonOptions)
            ?? throw new JsonException("Relic content cannot be null.");
        return catalog.Validate(items);
    }

    public string Serialize(ItemCatalog items) => JsonSerializer.Serialize(Validate(items), JsonOptions);
    public RelicDefinition? Find(string id) => Relics.FirstOrDefault(r => r.Id == id);

    /// <summary>Structural and cross-against-catalog validation: the catalogue the relics resolve
    /// against is the relic rarities and the items they are built on.</summary>
    public RelicCatalog Validate(ItemCatalog items)
    {
        if (SchemaVersion != SupportedSchemaVersion)
            throw new JsonException($"Unsupported relic schema {SchemaVersion}.");
        if (ContentVersion < 1) throw new JsonException("Relic content version must be positive.");
        if (Relics is null || Relics.Count is < 1 or > 500)
            throw new JsonException("Relic count is out of range.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var relic in Relics)
        {
            // A null id becomes an empty string, which fails the pattern before it can reach the
            // duplicate set.
            if (relic is null || !IdPattern.IsMatch(relic.Id ?? "") || !ids.Add(relic.Id))
                throw new JsonException($"Relic id '{relic?.Id}' is invalid or duplicated.");
            if (string.IsNullOrWhiteSpace(relic.Name) || relic.Name.Length > 48)
                throw new JsonException($"{relic.Id}: name is invalid.");
            var baseItem = items.Find(relic.BaseItem ?? "")
                ?? throw new JsonException($"{relic.Id}: base item '{relic.BaseItem}' does not exist.");
            // Anything other than a consumable or tool counts as equipment here.
            if (baseItem.Kind is "consumable" or "tool")
                throw new JsonException($"{relic.Id}: a relic must be equipment.");
            var rarity = items.Rarities.FirstOrDefault(r => r.Id == relic.Rarity);
            if (rarity is not { IsRelic: true })
                throw new JsonException($"{relic.Id}: '{relic.Rarity}' is not a relic rarity.");
            // The band bounds are inclusive at both ends.
            if (relic.BaseMultiplierPermille < rarity.BandMinPermille
                || relic.BaseMultiplierPermille > rarity.BandMaxPermille)
                throw new JsonException($"{relic.Id}: base multiplier is outside the {rarity.Name} band.");
            if (relic.Modifiers is null || relic.Modifiers.Count != rarity.Modifiers)
                throw new JsonException($"{relic.Id}: a {rarity.Name} relic carries exactly {rarity.Modifiers} modifiers.");
            var baseline = items.Stats(baseItem, relic.Rarity, relic.BaseMultiplierPermille);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var modifier in relic.Modifiers)
            {
                // Once the lookup has succeeded the id cannot be null, so it can go straight into
                // the repeat set.
                if (!Kinds.TryGetValue(modifier.Id ?? "", out var kind) || !seen.Add(modifier.Id!))
                    throw new JsonException($"{relic.Id}: modifier '{modifier.Id}' is unknown or repeated.");
                // The span must be an exact multiple of the step, so the maximum is always a
                // reachable roll.
                if (modifier.Min < 1 || modifier.Max <= modifier.Min || modifier.Max > kind.Max
                    || modifier.Step < 1 || (modifier.Max - modifier.Min) % modifier.Step != 0
                    || modifier.Steps > 200)
                    throw new JsonException(
                        $"{relic.Id}.{modifier.Id}: range {modifier.Min} to {modifier.Max} step {modifier.Step} "
                        + $"is invalid or above the hard maximum {kind.Max}.");
                // Scaling targets compose multiplicatively, so the top roll of a strong relic
                // must still sit under the corrupted ceiling before any corruption is applied.
                if (kind.Key is not null)
                {
                    // A scaling modifier is useful only if the base item already has the stat it
                    // scales.
                    if (!baseline.ContainsKey(kind.Key))
                        throw new JsonException($"{relic.Id}.{modifier.Id}: the base item has no '{kind.Key}' to scale.");
                    // For example, a base of 1,500 with a maximum of 60 gives 2,400, which is
                    // rejected; a base of 1,300 gives 2,080, which passes.
                    var top = (long)relic.BaseMultiplierPermille * (100 + modifier.Max) / 100;
                    if (top > EffectiveCeilingPermille)
                        throw new JsonException(
                            $"{relic.Id}.{modifier.Id}: a top roll would exceed 2.2 times the baseline.");
                }
            }
        }
        return this;
    }
}

/// <summary>Deterministic relic rolls and the derived stats the fight simulation is handed.</summary>
public static class RelicRules
{
    /// <summary>How many distinct rolls a relic has.</summary>
    public static long Combinations(RelicDefinition relic) => relic.Modifiers
        .Aggregate(1L, (acc, m) => checked(acc * m.Steps));

    /// <summary>
    /// Draw one value per modifier from <paramref name="nextInt"/> (exclusive bound, declared
    /// modifier order).
    /// </summary>
    public static RelicRoll Roll(RelicDefinition relic, int rollVersion, Func<int, int> nextInt)
    {
        ArgumentNullException.ThrowIfNull(nextInt);
        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var modifier in relic.Modifiers)
        {
            // The random source is supplied by the caller, so its result is checked rather than
            // trusted.
            var offset = nextInt(modifier.Steps);
            if (offset < 0 || offset >= modifier.Steps)
                throw new InvalidOperationException("The random source returned a value outside the requested range.");
            // For example, a minimum of 10, a step of 5 and an offset of 3 give 25.
            values[modifier.Id] = modifier.Min + offset * modifier.Step;
        }
        var (rolled, near) = Classify(relic, values);
        return new RelicRoll(relic.Id, rollVersion, values, rolled, near);
    }

    /// <summary>Presentation only — never clamps, narrows or rerolls to move the announcement.</summary>
    public static (bool Rolled, bool NearRolled) Classify(
        RelicDefinition relic, IReadOnlyDictionary<string, int> values)
    {
        if (!IsValid(relic, values)) throw new ArgumentException("The roll does not fit the relic.", nameof(values));
        // A modifier whose declared range is narrow still counts as rolled only at its exact
        // maximum.
        var rolled = relic.Modifiers.All(m => values[m.Id] == m.Max);
        // Near means every modifier sits in the top quarter of its range: with a minimum of 10 and
        // a maximum of 30, that needs 25 or more.
        var near = relic.Modifiers.All(m => (values[m.Id] - m.Min) * 4 >= (m.Max - m.Min) * 3);
        // A perfect roll is reported only as rolled, never as near as well.
        return (rolled, near && !rolled);
    }

    /// <summary>Every modifier present, in declared range and aligned to its step.</summary>
    public static bool IsValid(RelicDefinition relic, IReadOnlyDictionary<string, int> values) =>
        values.Count == relic.Modifiers.Count && relic.Modifiers.All(m =>
            values.TryGetValue(m.Id, out var v) && v >= m.Min && v <= m.Max && (v - m.Min) % m.Step == 0);

    public static int QualityPermille(RelicDefinition relic, IReadOnlyDictionary<string, int> values)
    {
        var span = relic.Modifiers.Sum(m => m.Max - m.Min);
        var from = relic.Modifiers.Sum(m => values[m.Id] - m.Min);
        // Offsets are pooled across all modifiers. For example, spans of 20 and 10 with offsets of
        // 15 and 5 give 20 * 1,000 / 30 = 666. The division truncates.
        return span == 0 ? 0 : (int)((long)from * 1_000 / span);
    }

    /// <summary>The item baseline under the relic multiplier, then each modifier laid on it.</summary>
    public static RelicStats Stats(ItemCatalog items, RelicDefinition relic, RelicRoll roll)
    {
        // A roll that is valid in shape still fails when it was made for another relic with the
        // same modifier ids.
        if (roll.RelicId != relic.Id || !IsValid(relic, roll.Values))
            throw new ArgumentException("The roll does not belong to this relic.", nameof(roll));
        // Validation of the relic against this catalogue already guarantees that the base item
        // exists.
        var baseItem = items.Find(relic.BaseItem)!;
        // The baseline is copied into a fresh dictionary so scaling never writes into the
        // catalogue's own values.
        var baseline = items.Stats(baseItem, relic.Rarity, relic.BaseMultiplierPermille).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var extras = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (id, value) in roll.Values)
        {
            var (key, _) = RelicCatalog.Kinds[id];
            if (key is null) extras[id] = value;
            else baseline[key] = (int)((((long)baseline[key]) * (100 + value) + 50) / 100);
        }
        return new RelicStats(baseline, extras);
    }
}

/// <summary>Resume tokens are independent random capabilities: 32 bytes from the operating
/// system, URL-safe base64 without padding, an opaque string to the client.</summary>
public static class ResumeToken
{
    /// <summary>
    /// 32 bytes encode as 44 base64 characters, one of them padding; with the padding trimmed, 43
    /// remain.
    /// </summary>
    public const int Length = 43;

    public static string Generate() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static bool IsWellFormed(string? token) =>
        token is not null && token.Length == Length && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Servers store this hash, never the token itself.</summary>
    public static byte[] Hash(string token)
    {
        if (!IsWellFormed(token)) throw new ArgumentException("Resume token is malformed.", nameof(token));
        // Well-formed tokens are pure ASCII, so this encoding maps each character to exactly one
        // byte.
        return SHA256.HashData(Encoding.ASCII.GetBytes(token));
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>The six-hour relic-victory lockout.</summary>
public static class RewardLockout
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(6);

    /// <summary>Trials a relic can be won from.</summary>
    public static readonly IReadOnlyList<string> Trials = ["broken_mine"];
}
