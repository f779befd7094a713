/*
 * Loads, checks and serializes the ability catalog from JSON, and applies it to discipline levels
 * and loadouts. Deserialize and LoadDefault build the catalog through the JSON constructor, which
 * also indexes abilities by id. Validate then enforces every range and cross-field rule, so
 * callers only get a checked catalog. Validate also runs before each Serialize. The catalog is
 * never changed after construction. Lookups, unlock tests and power scaling read it, and
 * LoadoutRules checks six-slot loadouts against it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

/// <summary>
/// The discipline-ability catalog, loaded from data rather than compiled in.
/// </summary>
public sealed class AbilityCatalog
{
    public const int SupportedSchemaVersion = 1;
    public const int MaximumLevel = 100;
    private const int MaximumJsonBytes = 64 * 1024;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names. Unknown properties throw
    /// instead of being ignored, and nesting deeper than 8 levels is rejected.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
    };

    /// <summary>
    /// Id index built once in the JSON constructor, keyed with ordinal, case-sensitive comparison,
    /// so Find runs in constant time.
    /// </summary>
    private readonly Dictionary<string, AbilityDefinition> _byId;

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    public AbilityResources Resources { get; init; }
    public required IReadOnlyList<AbilityDefinition> Abilities { get; init; }

    private AbilityCatalog()
    {
        _byId = new Dictionary<string, AbilityDefinition>();
    }

    [JsonConstructor]
    public AbilityCatalog(int schemaVersion, int contentVersion, AbilityResources resources, IReadOnlyList<AbilityDefinition> abilities)
    {
        SchemaVersion = schemaVersion;
        ContentVersion = contentVersion;
        // A missing resources block is reported as a JSON error, so it surfaces the same way as
        // the checks in Validate.
        Resources = resources ?? throw new JsonException("Ability resources are required.");
        // A missing list becomes empty here and is then rejected by the count check in Validate.
        Abilities = abilities ?? Array.Empty<AbilityDefinition>();
        // Grouping keeps the first ability for a repeated id so the dictionary build cannot throw.
        // Validate still rejects the duplicate afterwards.
        _byId = Abilities.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    public static AbilityCatalog LoadDefault()
    {
        using Stream stream = typeof(AbilityCatalog).Assembly
            .GetManifestResourceStream("Quavenia.Domain.abilities.v1.json")
            ?? throw new InvalidOperationException("Embedded abilities.v1.json is missing.");
        using var reader = new StreamReader(stream);
        // The embedded resource goes through the same size limit and validation as any external
        // content.
        return Deserialize(reader.ReadToEnd());
    }

    public static AbilityCatalog Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The limit counts UTF-8 bytes, not characters, and is checked before parsing. A 64 KiB
        // ceiling means 65,536 bytes.
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            throw new JsonException($"Ability content exceeds {MaximumJsonBytes} bytes.");
        AbilityCatalog catalog = JsonSerializer.Deserialize<AbilityCatalog>(json, JsonOptions)
            ?? throw new JsonException("Ability content cannot be null.");
        return catalog.Validate();
    }

    /// <summary>
    /// Validating first means a catalog that breaks a rule can never be written out.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(Validate(), JsonOptions);

    public AbilityCatalog Validate()
    {
        if (SchemaVersion != SupportedSchemaVersion)
            throw new JsonException($"Unsupported ability schema {SchemaVersion}.");
        if (ContentVersion < 1) throw new JsonException("Ability content version must be positive.");
        if (Abilities.Count is < 1 or > 200) throw new JsonException("Ability count is out of range.");

        AbilityResources r = Resources;
        if (r.StaminaMaximum is < 10 or > 1000 || r.StaminaRegenPerSecond is < 1 or > 1000
            || r.StaminaRegenDelayTicks is < 0 or > 300
            || r.GuardMaximum is < 10 or > 1000 || r.GuardGainPercentOfDamage is < 0 or > 500
            || r.GuardDecayPerSecond is < 0 or > 1000 || r.GuardDecayDelayTicks is < 0 or > 900)
            throw new JsonException("Ability resources are out of range.");

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (AbilityDefinition ability in Abilities)
        {
            // One check covers a null entry, an id that is not 1 to 32 lowercase letters, digits
            // or underscores starting with a letter, and a repeated id. Set.Add returns false for
            // the repeat.
            if (ability is null || !Regex.IsMatch(ability.Id ?? "", "^[a-z][a-z0-9_]{0,31}$") || !seen.Add(ability.Id!))
                throw new JsonException($"Ability id '{ability?.Id}' is invalid or duplicated.");
            if (string.IsNullOrWhiteSpace(ability.Name) || ability.Name.Length > 40)
                throw new JsonException($"{ability.Id}: name is invalid.");
            // Parsing ignores case, but the extra comparison still demands the lowercase spelling
            // in the content.
            if (!Enum.TryParse(ability.Discipline, true, out Discipline discipline) || !Enum.IsDefined(discipline)
                || ability.Discipline != ability.Discipline.ToLowerInvariant())
                throw new JsonException($"{ability.Id}: unknown discipline.");
            if (!Enum.TryParse(ability.Resource, true, out AbilityResource resource) || !Enum.IsDefined(resource)
                || ability.Resource != ability.Resource.ToLowerInvariant())
                throw new JsonException($"{ability.Id}: unknown resource.");
            if (ability.UnlockLevel is < 1 or > MaximumLevel)
                throw new JsonException($"{ability.Id}: unlock level is out of range.");
            // Cost must be zero exactly when the resource is None. For example, None with cost 5
            // fails, and stamina with cost 0 also fails.
            if (ability.Cost is < 0 or > 200 || (resource == AbilityResource.None) != (ability.Cost == 0))
                throw new JsonException($"{ability.Id}: cost must be zero exactly when there is no resource, and at most 200.");
            if (ability.CooldownTicks is < 1 or > 100000 || ability.RangePixels is < 0 or > 1000)
                throw new JsonException($"{ability.Id}: cooldown or range is out of range.");

            if (!Kinds.TryGetValue(ability.Kind ?? "", out (string Name, int Min, int Max)[]? definition))
                throw new JsonException($"{ability.Id}: unknown kind '{ability.Kind}'.");
            // Requiring an equal count and then finding every required name means the params are
            // exactly the kind's set, with no extras.
            if (ability.Params is null || ability.Params.Count != definition.Length)
                throw new JsonException($"{ability.Id}: parameters must be exactly the {definition.Length} its kind needs.");
            // Bounds are inclusive. A melee_hit with damage 0 fails because its minimum is 1.
            foreach ((string name, int minimum, int maximum) in definition)
                if (!ability.Params.TryGetValue(name, out int value) || value < minimum || value > maximum)
                    throw new JsonException($"{ability.Id}: parameter '{name}' is missing or outside {minimum} to {maximum}.");

            // Only these two kinds carry the three target percentages that ValidateFalloff reads.
            if (ability.Kind is "stream" or "line_burst")
                ValidateFalloff(ability);
        }

        // Every Discipline value needs at least one ability with unlock level 1. Without it, a new
        // character in that discipline would have nothing to use.
        foreach (Discipline discipline in Enum.GetValues<Discipline>())
            if (!Abilities.Any(a => a.DisciplineValue == discipline && a.UnlockLevel == 1))
                throw new JsonException($"{discipline} needs an ability available at level 1.");

        return this;
    }

    private static void ValidateFalloff(AbilityDefinition a)
    {
        int t1 = a.Param("target1Percent"), t2 = a.Param("target2Percent"), t3 = a.Param("target3Percent");
        // Percentages must be non-increasing. For example, 100/60/30 passes, and 100/30/60 fails
        // at the second comparison.
        if (t1 < t2 || t2 < t3)
            throw new JsonException($"{a.Id}: each further target must receive no more than the one before.");
    }

    /// <summary>
    /// A null or unknown id returns null rather than throwing. Matching is case-sensitive.
    /// </summary>
    public AbilityDefinition? Find(string id) => id is not null && _byId.TryGetValue(id, out AbilityDefinition? a) ? a : null;

    /// <summary>
    /// Sorting by unlock level, then ordinal id, gives a stable order no matter how the content
    /// lists its abilities.
    /// </summary>
    public IReadOnlyList<AbilityDefinition> OfDiscipline(Discipline discipline) => Abilities
        .Where(a => a.DisciplineValue == discipline)
        .OrderBy(a => a.UnlockLevel).ThenBy(a => a.Id, StringComparer.Ordinal).ToArray();

    /// <summary>Unlocked means the discipline has reached the ability's level.</summary>
    public bool IsUnlocked(AbilityDefinition ability, DisciplineSnapshot levels) =>
        levels.Of(ability.DisciplineValue).Level >= ability.UnlockLevel;

    /// <summary>
    /// Sorts by the discipline's numeric value, then unlock level. Ties keep catalog order because
    /// LINQ OrderBy is stable.
    /// </summary>
    public IReadOnlyList<AbilityDefinition> UnlockedFor(DisciplineSnapshot levels) => Abilities
        .Where(a => IsUnlocked(a, levels))
        .OrderBy(a => (byte)a.DisciplineValue).ThenBy(a => a.UnlockLevel).ToArray();

    /// <summary>Power grows linearly from 1.0× at unlock to 1.6× by level 100.</summary>
    public static int PowerPermille(AbilityDefinition ability, int level)
    {
        if (level < ability.UnlockLevel) return 0;       // not unlocked, no power
        // This guard prevents a division by zero in the formula below when unlock level equals the
        // maximum.
        if (ability.UnlockLevel >= MaximumLevel) return 1000;
        int clamped = Math.Min(level, MaximumLevel);
        // Integer division rounds down. Unlocked at 1 and at level 50, the result is 1000 +
        // 29400/99 = 1296. At level 100 or above (clamped), it is 1600.
        return 1000 + (600 * (clamped - ability.UnlockLevel)) / (MaximumLevel - ability.UnlockLevel);
    }

    /// <summary>Scales a base integer by a power permille with round-half-up, staying an integer.</summary>
    public static int Scale(int baseValue, int powerPermille)
    {
        if (baseValue <= 0) return 0;                    // a zero base is a balanced zero, never "minimum 1"
        // The long product avoids int overflow, and adding 500 rounds half up. For example, base 7
        // at 1296 gives (9072 + 500) / 1000 = 9. Any positive base yields at least 1, even at a
        // permille of 0.
        return Math.Max(1, (int)(((long)baseValue * powerPermille + 500L) / 1000));
    }

    /// <summary>Each kind's required params with their bounds. Validation and the client must agree.</summary>
    public static readonly IReadOnlyDictionary<string, (string Name, int Min, int Max)[]> Kinds =
        new Dictionary<string, (string Name, int Min, int Max)[]>
    {
        // Keys are matched exactly against each ability's kind and param names. The bounds are the
        // inclusive minimum and maximum that Validate enforces.
        ["melee_hit"] = [("damage", 1, 500), ("flatThreat", 0, 10000)],
        ["projectile"] = [("damage", 1, 500), ("count", 1, 5), ("spreadPixels", 0, 60)],
        ["taunt"] = [("durationTicks", 1, 900)],
        ["self_mitigation"] = [("mitigationPercent", 1, 60), ("durationTicks", 1, 900), ("movePenaltyPercent", 0, 90)],
        ["aura_mitigation"] = [("mitigationPercent", 1, 60), ("radiusPixels", 1, 400), ("durationTicks", 1, 900)],
        ["charge"] = [("damage", 0, 500), ("knockbackPixels", 0, 200), ("flatThreat", 0, 10000)],
        ["group_absorb"] = [("absorb", 1, 500), ("radiusPixels", 1, 400), ("durationTicks", 1, 900)],
        ["redirect"] = [("redirectPercent", 1, 60), ("durationTicks", 1, 900)],
        ["survive_lethal"] = [("healthLeft", 1, 10)],
        ["capstone_vanguard"] = [("mitigationPercent", 1, 70), ("durationTicks", 1, 300), ("knockImmune", 0, 1)],
        ["area_melee"] = [("damage", 1, 500), ("radiusPixels", 1, 200)],
        ["weak_point_hit"] = [("damage", 1, 500), ("exposedBonusPercent", 0, 150)],
        ["dash_strike"] = [("damage", 1, 500), ("dodgeWindowTicks", 0, 30)],
        ["execute_hit"] = [("damage", 1, 500), ("lowHealthPercent", 1, 50), ("bonusPercent", 0, 150)],
        ["reposition_buff"] = [("buffPercent", 1, 50), ("buffTicks", 1, 300)],
        ["channel_spin"] = [("damagePerPulse", 1, 200), ("pulseEveryTicks", 1, 60), ("durationTicks", 1, 300), ("radiusPixels", 1, 200)],
        ["capstone_striker"] = [("movementCapBonusPercent", 0, 50), ("weakPointCapBonusPercent", 0, 50), ("durationTicks", 1, 300)],
        ["stream"] = [("widthPixels", 1, 64), ("maxTargets", 1, 3), ("target1Percent", 1, 100), ("target2Percent", 0, 100),
            ("target3Percent", 0, 100), ("tickEveryTicks", 1, 30), ("baseHeal", 1, 200), ("baseDamage", 1, 200), ("perTargetPerSecondCap", 1, 1000)],
        ["shield_target"] = [("absorb", 1, 500), ("durationTicks", 1, 900)],
        ["targeted_heal"] = [("amount", 1, 500)],
        ["heal_over_time"] = [("healPerPulse", 1, 200), ("pulses", 1, 20), ("pulseEveryTicks", 1, 120)],
        ["area_heal"] = [("amount", 1, 500), ("maxTargets", 1, 5), ("radiusPixels", 1, 400)],
        ["regen_zone"] = [("radiusPixels", 1, 400), ("durationTicks", 1, 900), ("regenBonusPercent", 1, 200)],
        ["purge"] = [("removes", 1, 5)],
        ["sanctuary_zone"] = [("radiusPixels", 1, 400), ("mitigationPercent", 1, 60), ("healPerPulse", 0, 100), ("pulseEveryTicks", 1, 120), ("durationTicks", 1, 900)],
        ["line_burst"] = [("damage", 1, 500), ("widthPixels", 1, 64), ("maxTargets", 1, 3), ("target1Percent", 1, 100),
            ("target2Percent", 0, 100), ("target3Percent", 0, 100), ("chargeTicks", 0, 120)],
        ["capstone_warden"] = [("holdTicks", 1, 300), ("healAmount", 1, 500)],
    };
}

public static class LoadoutRules
{
    /// <summary>
    /// Loadouts must have exactly this many entries, with null marking an empty slot.
    /// </summary>
    public const int Slots = 6;

    /// <summary>Null when valid; otherwise a rejection reason.</summary>
    public static string? Validate(AbilityCatalog catalog, DisciplineSnapshot levels, IReadOnlyList<string> slots)
    {
        // A wrong length is rejected before any slot is looked at.
        if (slots is null || slots.Count != Slots) return "slots_invalid";
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Slots are checked in order, and the first failure decides the returned reason. For
        // example, an unknown id in slot 1 hides a duplicate in slot 4.
        foreach (string id in slots)
        {
            if (id is null) continue;                    // a deliberately empty slot
            AbilityDefinition? ability = catalog.Find(id);
            if (ability is null) return "ability_unknown";
            if (!catalog.IsUnlocked(ability, levels)) return "ability_locked";
            // Duplicates are only detected among known, unlocked ids. Any number of empty slots is
            // allowed, since nulls never reach this set.
            if (!seen.Add(id)) return "ability_duplicate";
        }
        return null;
    }

    /// <summary>A sane default: up to six level-1 abilities.</summary>
    public static IReadOnlyList<string?> Default(AbilityCatalog catalog)
    {
        // Slots left unfilled stay null, which Validate accepts as empty.
        var defaults = new string?[Slots];
        int index = 0;
        // Takes at most six level-1 abilities, ordered by discipline value, then ordinal id. With
        // fewer candidates, the trailing slots remain empty.
        foreach (AbilityDefinition ability in catalog.Abilities
            .Where(a => a.UnlockLevel == 1)
            .OrderBy(a => (byte)a.DisciplineValue).ThenBy(a => a.Id, StringComparer.Ordinal).Take(Slots))
            defaults[index++] = ability.Id;
        return defaults;
    }
}
