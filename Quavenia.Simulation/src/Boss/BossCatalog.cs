/*
 * Loads the boss list from embedded JSON, checks it and makes sure every reference it holds points
 * to real drop, mob and realm content. Deserialize caps the input size, reads the JSON with strict
 * options, and hands the result to Validate. Validate checks the versions, the list size and that
 * ids are unique, then passes each boss to ValidateBoss. It then applies per-realm rules for mini
 * boss slots and Cataclysm bosses. ValidateAttack checks one attack's timing, damage, count and
 * geometry, and the lookup helpers scan Bosses in list order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Quavenia.Domain;
using Quavenia.Simulation.Combat;

namespace Quavenia.Simulation.Boss;

/// <summary>
/// The boss compendium, validated and immutable, from embedded bosses.v1.json.
/// Every reference resolves to another content file.
/// </summary>
public sealed partial class BossCatalog
{
    public const int SupportedSchemaVersion = 1;
    public const int MinimumTelegraphTicks = 15;
    public const int PlayerHealth = 100;

    public static readonly IReadOnlyList<string> CrowdControls = ["stun", "slow", "root", "knockback", "fear"];
    public static readonly IReadOnlyList<string> Shapes = ["circle", "band", "sweep", "surge", "rain"];
    public static readonly IReadOnlyList<string> TargetingRules = ["threat", "nearest", "random_alive"];
    /// <summary>
    /// An id starts with a lowercase letter and is followed by up to 47 lowercase letters, digits
    /// or underscores, so it is 1 to 48 characters long.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);
    /// <summary>
    /// The Web defaults match camelCase property names without regard to case, and Disallow makes
    /// any unknown JSON property an error instead of silently dropping it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 12,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };
    private const int MaximumJsonBytes = 65536;

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    public required IReadOnlyList<BossDefinition> Bosses { get; init; }

    public static BossCatalog LoadDefault()
    {
        using var stream = typeof(BossCatalog).Assembly
            .GetManifestResourceStream("Quavenia.Simulation.bosses.v1.json")
            ?? throw new InvalidOperationException("Embedded bosses.v1.json is missing.");
        using var reader = new StreamReader(stream);
        // No catalogs are passed here, so the default content is always validated against the
        // embedded drop, mob and realm catalogs.
        return Deserialize(reader.ReadToEnd());
    }

    public static BossCatalog Deserialize(
        string json,
        DropCatalog? drops = null,
        MobCatalog? mobs = null,
        RealmCatalog? realms = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The limit counts UTF-8 bytes, not characters. For example, 30000 characters that each
        // take 3 bytes come to 90000 bytes and are rejected.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
        {
            throw new JsonException("Boss content is too large.");
        }
        var catalog = JsonSerializer.Deserialize<BossCatalog>(json, JsonOptions)
            ?? throw new JsonException("Boss content cannot be null.");
        // A catalog left null falls back to its embedded default, so references are always
        // resolved against some catalog.
        return catalog.Validate(
            drops ?? DropCatalog.LoadDefault(),
            mobs ?? MobCatalog.LoadDefault(),
            realms ?? RealmCatalog.LoadDefault());
    }

    /// <summary>
    /// Returns null when nothing matches. After Validate, ids are unique, so at most one boss can
    /// match.
    /// </summary>
    public BossDefinition? Find(string id) => Bosses.FirstOrDefault(b => b.Id == id);

    /// <summary>The mini bosses of one realm, in slot order (0 to 2).</summary>
    public IReadOnlyList<BossDefinition> MiniBossesOf(string realm) => Bosses
        .Where(b => b.Realm == realm && b.Kind == "mini")
        .OrderBy(b => b.Slot)
        .ToArray();

    /// <summary>The realm's single Cataclysm boss, or null if it has none.</summary>
    public BossDefinition? CataclysmOf(string realm) => Bosses
        .FirstOrDefault(b => b.Realm == realm && b.IsCataclysm);

    public BossCatalog Validate(DropCatalog drops, MobCatalog mobs, RealmCatalog realms)
    {
        if (SchemaVersion != SupportedSchemaVersion)
        {
            throw new JsonException($"Unsupported boss schema {SchemaVersion}.");
        }
        if (ContentVersion < 1)
        {
            throw new JsonException("Boss content version must be positive.");
        }
        // The list must hold 1 to 32 bosses. Counting distinct ids against the total catches any
        // repeated id.
        if (Bosses is null || Bosses.Count is < 1 or > 32 ||
            Bosses.Select(b => b.Id).Distinct().Count() != Bosses.Count)
        {
            throw new JsonException("Boss list is empty, too large or repeats an id.");
        }

        foreach (var boss in Bosses)
        {
            ValidateBoss(boss, drops, mobs, realms);
        }

        // Mini boss slots are distinct within 0 to 2, and a realm has at most one Cataclysm boss.
        foreach (var group in Bosses.Where(b => b.Kind == "mini").GroupBy(b => b.Realm))
        {
            // Mini bosses of one realm with slots 0, 2, 2 give 2 distinct slots for 3 bosses, so
            // they are rejected.
            if (group.Select(b => b.Slot).Distinct().Count() != group.Count() ||
                group.Any(b => b.Slot is < 0 or > 2))
            {
                throw new JsonException($"{group.Key}: mini boss slots must be distinct, 0 to 2.");
            }
        }
        foreach (var group in Bosses.Where(b => b.IsCataclysm).GroupBy(b => b.Realm))
        {
            if (group.Count() > 1)
            {
                throw new JsonException($"{group.Key}: one Cataclysm boss per realm.");
            }
        }
        // Returning the same instance lets Deserialize return the checked catalog directly.
        return this;
    }

    internal static void ValidateAttack(string where, BossAttack a)
    {
        var here = $"{where}/{a.Id}";
        // A null id is replaced with an empty string, so it fails the pattern instead of throwing.
        if (!IdPattern.IsMatch(a.Id ?? "") || !Shapes.Contains(a.Shape))
        {
            throw new JsonException($"{here}: id or shape is invalid.");
        }
        if (a.TelegraphTicks is < MinimumTelegraphTicks or > 150)
        {
            throw new JsonException(
                $"{here}: the telegraph must be {MinimumTelegraphTicks} to 150 ticks so it is readable.");
        }
        // A recovery of at least 12 ticks means every attack leaves a gap before the next one.
        if (a.ActiveTicks is < 1 or > 20 || a.RecoverTicks is < 12 or > 150)
        {
            throw new JsonException($"{here}: active or recovery ticks are out of range (a boss always recovers).");
        }
        if (a.Damage is < 1 or > 60)
        {
            throw new JsonException(
                $"{here}: damage must be 1 to 60, so no single attack takes most of a player's health.");
        }
        // Only rain attacks may use a count above 1; every other shape needs a count of exactly 1.
        if (a.Count is < 1 or > 6 || !(a.Shape == "rain" || a.Count == 1))
        {
            throw new JsonException($"{here}: count is invalid.");
        }
        // The final arm handles surge, because the earlier Shapes check already limits the shape
        // to the five listed values.
        bool shapeOk = a.Shape switch
        {
            "circle" or "rain" => a.RadiusPixels is >= 16 and <= 200,
            "band" => a.RadiusPixels is >= 60
                      and <= 400
                      && a.BandPixels is >= 12 and <= 80 && a.HeightPixels is >= 16 and <= 64,
            "sweep" => a.ReachPixels is >= 40 and <= 320 && a.HalfHeightPixels is >= 16 and <= 96,
            _ => a.SafeAbovePixels is >= 24 and <= 160,                 // surge
        };
        if (!shapeOk) throw new JsonException($"{here}: the {a.Shape} geometry is out of range.");
    }
}
