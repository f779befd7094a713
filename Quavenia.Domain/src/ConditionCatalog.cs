/*
 * Loads the content of the weekly draw from embedded JSON or a given string and checks it against
 * the realm catalog. LoadDefault reads the resource, and Deserialize caps the size and binds
 * strictly before calling Validate. Validate throws a JsonException at the first broken rule and
 * otherwise returns the same instance. The lookup helpers scan the lists on each call. They rely
 * on that validated shape: every clash pair holds exactly two known ids, and every pool entry
 * names a known condition.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

/// <summary>
/// What the weekly draw picks from: each combat realm's condition pool, the modifiers and how many a
/// week rolls, which pairs clash, the rare biomes and the calm days (<see cref="WeeklyDraw"/>).
/// </summary>
public sealed class ConditionCatalog
{
    public const int SupportedSchemaVersion = 1;
    private const int MaximumJsonBytes = 32 * 1024;
    /// <summary>
    /// Ids start with a lowercase letter, followed by up to 47 lowercase letters, digits or
    /// underscores, so they run from 1 to 48 characters.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 6,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    public required IReadOnlyList<ConditionDefinition> Conditions { get; init; }
    /// <summary>Combat realm id → its pool.</summary>
    public required IReadOnlyDictionary<string, RealmPool> RealmPools { get; init; }
    public required IReadOnlyList<RealmModifier> Modifiers { get; init; }
    /// <summary>Weight of rolling 0, 1, 2, ... modifiers in a week.</summary>
    public required IReadOnlyList<int> ModifierCountWeights { get; init; }
    /// <summary>Pairs of modifiers that never roll together, in either order.</summary>
    public IReadOnlyList<IReadOnlyList<string>> ModifierClashes { get; init; } = [];
    /// <summary>Pairs of condition then modifier that never roll together.</summary>
    public IReadOnlyList<IReadOnlyList<string>> ConditionClashes { get; init; } = [];
    public required IReadOnlyList<RareBiomeDefinition> RareBiomes { get; init; }
    /// <summary>
    /// Validate keeps this between 0 and 1000 and requires it plus the rare biome weights to total
    /// at least 1.
    /// </summary>
    public int NoBiomeWeight { get; init; }
    public required CalmDayRange CalmDays { get; init; }

    public static ConditionCatalog LoadDefault(RealmCatalog? realms = null)
    {
        using var stream = typeof(ConditionCatalog).Assembly.GetManifestResourceStream("Quavenia.Domain.conditions.v1.json")
            ?? throw new InvalidOperationException("Embedded conditions.v1.json is missing.");
        using var reader = new StreamReader(stream);
        return Deserialize(reader.ReadToEnd(), realms ?? RealmCatalog.LoadDefault());
    }

    public static ConditionCatalog Deserialize(string json, RealmCatalog realms)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes) throw new JsonException("Condition content is too large.");
        var catalog = JsonSerializer.Deserialize<ConditionCatalog>(json, JsonOptions) ?? throw new JsonException("Condition content cannot be null.");
        return catalog.Validate(realms);
    }

    /// <summary>Throws on an unknown id; validation makes every pool entry known.</summary>
    public ConditionDefinition Condition(string id) =>
        Conditions.FirstOrDefault(c => c.Id == id) ?? throw new ArgumentException($"Unknown condition '{id}'.", nameof(id));

    /// <summary>
    /// Both orders are tested, so a stored pair ["x", "y"] also blocks ("y", "x"). Indexing p[0]
    /// and p[1] is safe because Validate requires every pair to hold two ids.
    /// </summary>
    public bool ModifiersClash(string a, string b) =>
        ModifierClashes.Any(p => p[0] == a && p[1] == b || p[0] == b && p[1] == a);

    /// <summary>
    /// Unlike ModifiersClash, this test is one-directional: the condition must come first and the
    /// modifier second.
    /// </summary>
    public bool ConditionClashesModifier(string condition, string modifier) =>
        ConditionClashes.Any(p => p[0] == condition && p[1] == modifier);

    public ConditionCatalog Validate(RealmCatalog realms)
    {
        if (SchemaVersion != SupportedSchemaVersion) throw new JsonException($"Unsupported condition schema {SchemaVersion}.");
        if (ContentVersion < 1) throw new JsonException("Condition content version must be positive.");
        // One rule is shared by conditions and modifiers. A null id is tested as empty text, which
        // the pattern rejects. Weight must be 1 to 1000, and threat and elite bonus must each be
        // −2 to 2.
        static bool Bad(string? id, int weight, int threat, int elite) =>
            !IdPattern.IsMatch(id ?? "") || weight is < 1 or > 1000 || threat is < -2 or > 2 || elite is < -2 or > 2;
        // Conditions need 1 to 32 entries with unique ids.
        if (Conditions is null or { Count: < 1 or > 32 } || Conditions.Select(c => c.Id).Distinct().Count() != Conditions.Count
            || Conditions.Any(c => Bad(c.Id, c.Weight, c.Threat, c.EliteBonus)))
            throw new JsonException("Conditions are invalid.");
        // Modifiers, unlike conditions, may be an empty list.
        if (Modifiers is null or { Count: > 32 } || Modifiers.Select(m => m.Id).Distinct().Count() != Modifiers.Count
            || Modifiers.Any(m => Bad(m.Id, m.Weight, m.Threat, m.EliteBonus)))
            throw new JsonException("Modifiers are invalid.");
        // One to four weights cover counts 0 to 3. No weight may be negative, and the total must
        // be at least 1; for example, [0, 0] fails.
        if (ModifierCountWeights is null or { Count: < 1 or > 4 } || ModifierCountWeights.Any(w => w < 0) || ModifierCountWeights.Sum() < 1)
            throw new JsonException("Modifier count weights are invalid.");
        // An explicit null in the JSON overrides the [] defaults and is rejected here. A condition
        // clash must name a known condition first and a known modifier second.
        if (ModifierClashes is null || ModifierClashes.Any(p => p is not { Count: 2 } || p.Any(id => Modifiers.All(m => m.Id != id)))
            || ConditionClashes is null || ConditionClashes.Any(p => p is not { Count: 2 }
                || Conditions.All(c => c.Id != p[0]) || Modifiers.All(m => m.Id != p[1])))
            throw new JsonException("Clashes must name known pairs.");
        // Every combat realm draws from its own pool, and only combat realms have one.
        if (RealmPools is null || realms.Combat.Any(r => !RealmPools.ContainsKey(r.Id))
            || RealmPools.Keys.Any(k => realms.Find(k) is not { IsCombat: true }))
            throw new JsonException("Every combat realm, and only a combat realm, has a pool.");
        // Each pool needs at least one condition, with no repeats and no unknown ids. Its excluded
        // modifiers may be empty but not null, and each must be a known modifier.
        foreach (var (realm, pool) in RealmPools)
        {
            if (pool?.Conditions is not { Count: >= 1 } || pool.Conditions.Distinct().Count() != pool.Conditions.Count
                || pool.Conditions.Any(c => Conditions.All(x => x.Id != c))
                || pool.ExcludedModifiers is null || pool.ExcludedModifiers.Any(m => Modifiers.All(x => x.Id != m)))
                throw new JsonException($"The pool of '{realm}' is invalid.");
        }
        // Up to 16 biomes, each with a unique matching id and a weight of 1 to 1000. A biome's
        // Realm must not be null, and unless it is empty it must name a combat realm.
        if (RareBiomes is null or { Count: > 16 } || RareBiomes.Select(b => b.Id).Distinct().Count() != RareBiomes.Count
            || RareBiomes.Any(b => !IdPattern.IsMatch(b.Id ?? "") || b.Weight is < 1 or > 1000
                || b.Realm is null || b.Realm != "" && realms.Find(b.Realm) is not { IsCombat: true })
            || NoBiomeWeight is < 0 or > 1000 || NoBiomeWeight + RareBiomes.Sum(b => b.Weight) < 1)
            throw new JsonException("Rare biomes are invalid.");
        // Calm days are drawn without replacement from the days before doomsday, so there must be enough of them.
        if (CalmDays is null || CalmDays.Minimum < 0 || CalmDays.Maximum < CalmDays.Minimum
            || CalmDays.Maximum > realms.Cycle.DoomsdayDay)
            throw new JsonException("Calm days are out of range.");
        return this;
    }
}
