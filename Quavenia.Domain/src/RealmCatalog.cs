/*
 * Loads, checks and exposes the realm catalog. JSON from the embedded resource or from a caller's
 * string is size-checked, deserialized with strict options, and then run through Validate, which
 * throws JsonException at the first broken rule. Hub, Home, Combat and HubGateways are recomputed
 * from Realms on each access. Validate reads Hub, Home and Combat itself, but only after it has
 * confirmed there is exactly one hub and one home. The cycle helpers split the time since the
 * epoch into cycles that are Cycle.Days long.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

public sealed class RealmCatalog
{
    public const int SupportedSchemaVersion = 1;
    /// <summary>
    /// The limit is counted in UTF-8 bytes (16 KiB) and is checked before any parsing happens.
    /// </summary>
    private const int MaximumJsonBytes = 16 * 1024;
    private static readonly Regex IdPattern = new(@"^[a-z][a-z0-9_]{0,31}$", RegexOptions.Compiled);
    private static readonly Regex ColourPattern = new(@"^[0-9a-f]{6}$", RegexOptions.Compiled);
    /// <summary>
    /// Web defaults give camelCase names with case-insensitive matching. Unknown JSON members are
    /// rejected, and nesting deeper than six levels fails. Serialize uses the same options, so its
    /// output reads back through Deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 6,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static readonly IReadOnlyList<string> Roles =
    [
        "hub", "home", "combat", "arena"
    ];
    public static readonly IReadOnlyList<string> Twists =
    [
        "none", "flash_floods",
        "molten_surface", "tornadoes"
    ];
    public static readonly IReadOnlyList<string> Shapes =
    [
        "round", "arch", "pointed",
        "square", "spire", "diamond"
    ];

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    public required CycleRules Cycle { get; init; }
    public int CapacityPerRealm { get; init; }
    public required IReadOnlyList<RealmDefinition> Realms { get; init; }

    public static RealmCatalog LoadDefault()
    {
        using var stream = typeof(RealmCatalog).Assembly.GetManifestResourceStream("Quavenia.Domain.realms.v1.json")
                           ?? throw new InvalidOperationException("Embedded realms.v1.json is missing.");
        using var reader = new StreamReader(stream);
        return Deserialize(reader.ReadToEnd());
    }

    public static RealmCatalog Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            throw new JsonException("Realm content is too large.");
        var catalog = JsonSerializer.Deserialize<RealmCatalog>(json, JsonOptions)
                      ?? throw new JsonException("Realm content cannot be null.");
        return catalog.Validate();
    }

    public string Serialize() => JsonSerializer.Serialize(this, JsonOptions);
    /// <summary>
    /// Find and OfRegion return the first match, or default when nothing matches; after Validate,
    /// ids and regions are unique.
    /// </summary>
    public RealmDefinition Find(string id) => Realms.FirstOrDefault(r => r.Id == id);
    public RealmDefinition OfRegion(string region) => Realms.FirstOrDefault(r => r.Region == region);
    [JsonIgnore]
    public RealmDefinition Hub => Realms.Single(r => r.Role == "hub");
    [JsonIgnore]
    public RealmDefinition Home => Realms.Single(r => r.Role == "home");
    [JsonIgnore]
    public IReadOnlyList<RealmDefinition> Combat =>
        Realms.Where(r => r.IsCombat).OrderBy(r => r.Tier).ToArray();
    [JsonIgnore]
    public IReadOnlyList<RealmDefinition> HubGateways =>
        Realms.Where(r => r.Role is "home" or "combat")
              .OrderBy(r => r.Role == "home" ? 0 : 1).ThenBy(r => r.Tier).ToArray();

    public RealmCatalog Validate()
    {
        if (SchemaVersion != SupportedSchemaVersion)
            throw new JsonException($"Unsupported realm schema {SchemaVersion}.");
        if (ContentVersion < 1)
            throw new JsonException("Realm content version must be positive.");
        // Cycle?.Epoch makes a missing Cycle fail here as an invalid epoch, so the Cycle
        // dereferences below run only when Cycle is set.
        if (!DateTimeOffset.TryParse(Cycle?.Epoch, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var epoch) || epoch.Year < 2026)
            throw new JsonException("Cycle epoch is invalid.");
        // Doomsday must fall inside the cycle but not on its last day; with Days 7, DoomsdayDay
        // may be 1 to 6.
        if (Cycle.Days is < 2 or > 30 || Cycle.DoomsdayDay < 1 || Cycle.DoomsdayDay >= Cycle.Days)
            throw new JsonException("Cycle days are invalid.");
        if (CapacityPerRealm is < 1 or > 100)
            throw new JsonException("Capacity is out of range.");
        if (Realms is null || Realms.Count is < 3 or > 16)
            throw new JsonException("Realm list size is invalid.");
        if (Realms.Select(r => r.Id).Distinct().Count() != Realms.Count
            || Realms.Select(r => r.Region).Distinct().Count() != Realms.Count)
            throw new JsonException("Realm ids and regions must be unique.");

        foreach (RealmDefinition realm in Realms)
        {
            // Null ids and regions are matched as "", so they fail the pattern instead of
            // throwing.
            if (!IdPattern.IsMatch(realm.Id ?? "") || !IdPattern.IsMatch(realm.Region ?? "")
                || string.IsNullOrWhiteSpace(realm.Name) || realm.Name.Length > 40 || realm.Blurb is null
                || realm.Blurb.Length > 160)
                throw new JsonException($"Realm '{realm.Id}' is invalid.");
            if (!Roles.Contains(realm.Role) || !Twists.Contains(realm.Twist)
                || !WorldGenerationVersions.IsSupported(realm.GeneratorVersion) || realm.Tier is < 0 or > 4)
                throw new JsonException($"Realm '{realm.Id}' has an invalid role, twist, generator or tier.");
            // A null Gateway becomes "" and fails the colour check, and the short-circuit then
            // keeps the later Gateway accesses from running.
            if (!ColourPattern.IsMatch(realm.Gateway?.Colour ?? "")
                || !Shapes.Contains(realm.Gateway.Shape)
                || string.IsNullOrWhiteSpace(realm.Gateway.ColourName)
                || realm.Gateway.Meaning is null || realm.Gateway.Meaning.Length is < 1 or > 80)
                throw new JsonException($"Realm '{realm.Id}' has an invalid gateway.");
            // Resettable must be true for combat and arena realms and false for every other role.
            bool expectResettable = realm.Role is "combat" or "arena";
            if (realm.Resettable != expectResettable)
                throw new JsonException(
                    $"Realm '{realm.Id}': only combat realms and arenas may be resettable; the hub and the home never are.");
            if (realm.IsCombat && (realm.Twist == "none" || realm.Tier < 1))
                throw new JsonException($"Combat realm '{realm.Id}' needs a twist and an ore tier.");
            if (!realm.IsCombat && realm.Twist != "none")
                throw new JsonException($"Realm '{realm.Id}' has no twist.");
        }

        // This count runs before Home and Hub are read, because those properties use Single and
        // would throw with a different message.
        if (Realms.Count(r => r.Role == "hub") != 1
            || Realms.Count(r => r.Role == "home") != 1)
            throw new JsonException("There is exactly one hub and one home realm.");
        if (Home.GeneratorVersion != WorldGenerationVersions.Medium)
            throw new JsonException("The home realm is the medium world.");
        if (Hub.GeneratorVersion != WorldGenerationVersions.Hub)
            throw new JsonException("The hub is the hub platform.");
        if (Realms.Any(r => r.Role != "hub" && r.GeneratorVersion == WorldGenerationVersions.Hub))
            throw new JsonException("Only the hub uses the hub platform.");

        IReadOnlyList<RealmDefinition> combat = Combat;
        // Combat twists must differ and cannot be "none", which leaves three possible twists, so a
        // valid catalog has one to three combat realms.
        if (combat.Count < 1 || combat.Select(c => c.Tier).Distinct().Count() != combat.Count
            || combat.Select(c => c.Twist).Distinct().Count() != combat.Count)
            throw new JsonException("Combat realms have distinct tiers and twists.");
        // There are six shapes and every realm must use a different one, so a valid catalog holds
        // at most six realms even though the list limit is sixteen.
        if (Realms.Select(r => r.Gateway.Colour).Distinct().Count() != Realms.Count
            || Realms.Select(r => r.Gateway.Shape).Distinct().Count() != Realms.Count)
            throw new JsonException("Gateways must differ in both colour and shape.");
        return this;
    }

    public DateTimeOffset CycleEpoch => DateTimeOffset.Parse(Cycle.Epoch, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    /// <summary>
    /// Cycles count from 0 at the epoch and round downward. With Days 7, a time 10.5 days after the
    /// epoch gives 1, and 3.5 days before it gives -1.
    /// </summary>
    public long WeekOf(DateTimeOffset now) => (long)Math.Floor((now.ToUniversalTime() - CycleEpoch).TotalDays / Cycle.Days);
    public DateTimeOffset WeekStart(long week) => CycleEpoch.AddDays(week * Cycle.Days);
    /// <summary>
    /// Gives the day within the current cycle. At 10.5 days after the epoch with Days 7,
    /// WeekStart(1) is the epoch plus 7 days, so the result is 3.
    /// </summary>
    public int DayOf(DateTimeOffset now) => (int)Math.Floor((now.ToUniversalTime() - WeekStart(WeekOf(now))).TotalDays);
}
