using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Quavenia.Domain;

namespace Quavenia.Simulation.Combat;

/// <summary>
/// The realm mobs as content: families with their health, damage, telegraph,
/// speed and cadence, plus each combat realm's standard slots and elite. A
/// family's drop table must match its role and be gated to its realm. The live
/// mobs of a week are drawn from this catalog.
/// </summary>
public sealed class MobCatalog
{
    /// <summary>The only schema this simulation reads.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>No shipping mob telegraphs for less than this — players need to read a swing.</summary>
    public const int MinimumTelegraphTicks = 15;

    /// <summary>
    /// Ids are lowercase, start with a letter and run at most 48 characters.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);

    /// <summary>
    /// Unknown fields are rejected instead of silently ignored, and the depth cap bounds nesting.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 10,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    private const int MaximumJsonBytes = 65_536;

    private static readonly string[] Roles = ["swarm", "standard", "elite"];

    /// <summary>Must be 1.</summary>
    public int SchemaVersion { get; init; }

    /// <summary>Folded into the live mobs' seed.</summary>
    public int ContentVersion { get; init; }

    public required IReadOnlyList<RealmMobs> Realms { get; init; }

    /// <summary>Reads the catalog the simulation ships with.</summary>
    public static MobCatalog LoadDefault()
    {
        using Stream stream = typeof(MobCatalog).Assembly.GetManifestResourceStream("Quavenia.Simulation.mobs.v1.json")
            ?? throw new InvalidOperationException("Embedded mobs.v1.json is missing.");
        using StreamReader reader = new(stream);
        return Deserialize(reader.ReadToEnd());
    }

    /// <summary>
    /// Parses and validates mob content. Pass the drop and realm catalogs to
    /// check cross-references; leave them null to read the shipped ones.
    /// </summary>
    /// <exception cref="JsonException">Malformed input, wrong version or broken constraints.</exception>
    public static MobCatalog Deserialize(string json, DropCatalog? drops = null, RealmCatalog? realms = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The size is checked in UTF-8 bytes before parsing, so oversized input is rejected
        // without being deserialized.
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
        {
            throw new JsonException("Mob content is too large.");
        }

        MobCatalog catalog = JsonSerializer.Deserialize<MobCatalog>(json, JsonOptions)
            ?? throw new JsonException("Mob content cannot be null.");
        // Null catalogs fall back to the shipped ones, so cross-references are always checked
        // against something.
        return catalog.Validate(drops ?? DropCatalog.LoadDefault(), realms ?? RealmCatalog.LoadDefault());
    }

    public RealmMobs? Find(string realm) => Realms.FirstOrDefault(r => r.Realm == realm);

    public MobCatalog Validate(DropCatalog drops, RealmCatalog realms)
    {
        if (SchemaVersion != SupportedSchemaVersion)
        {
            throw new JsonException($"Unsupported mob schema {SchemaVersion}.");
        }

        if (ContentVersion < 1)
        {
            throw new JsonException("Mob content version must be positive.");
        }

        // Realm names must be unique because Find returns the first match.
        if (Realms == null || Realms.Count is < 1 or > 8
            || Realms.Select(r => r.Realm).Distinct().Count() != Realms.Count)
        {
            throw new JsonException("Mob realms are missing or repeated.");
        }

        foreach (RealmMobs realm in Realms)
        {
            string name = realm.Realm;
            // Only combat realms from the realm catalog may carry mobs.
            if (realms.Combat.All(r => r.Id != realm.Realm))
            {
                throw new JsonException($"{name}: not a combat realm.");
            }

            if (realm.Tier is < 1 or > 4 || realm.Families == null || realm.Families.Count is < 2 or > 16)
            {
                throw new JsonException($"{name}: tier or family count is out of range.");
            }

            if (realm.Families.Select(f => f.Id).Distinct().Count() != realm.Families.Count)
            {
                throw new JsonException($"{name}: family ids repeat.");
            }

            foreach (MobFamily family in realm.Families)
            {
                ValidateFamily(name, realm.Tier, family, drops);
            }

            MobFamily[] standard = realm.Families.Where(f => !f.IsElite).ToArray();
            MobFamily[] elites = realm.Families.Where(f => f.IsElite).ToArray();
            // Plan promotes slots to the single EliteFamily, so a realm needs exactly one.
            if (standard.Length == 0 || elites.Length != 1)
            {
                throw new JsonException($"{name}: needs standard families and exactly one elite family.");
            }

            MobFamily elite = elites[0];
            // With a strongest standard family of 500 health, the elite needs at least 1000 health
            // and strictly more damage and telegraph than every standard family.
            if (elite.MaximumHealth < standard.Max(f => f.MaximumHealth) * 2
                || elite.AttackDamage <= standard.Max(f => f.AttackDamage)
                || elite.TelegraphTicks <= standard.Max(f => f.TelegraphTicks))
            {
                throw new JsonException($"{name}: the elite must have at least double the health, more damage and a longer windup than every standard family.");
            }

            ValidateSpawn(name, realm, standard, elite);
        }

        return this;
    }

    private static void ValidateFamily(string realm, int tier, MobFamily f, DropCatalog drops)
    {
        string name = $"{realm}/{f.Id}";
        if (!IdPattern.IsMatch(f.Id ?? "") || string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 40 || f.Description?.Length > 200
            || !Roles.Contains(f.Role))
        {
            throw new JsonException($"{name}: id, name or role is invalid.");
        }

        DropTable table = drops.Find(f.DropTable ?? "") ?? throw new JsonException($"{name}: unknown drop table '{f.DropTable}'.");
        if (table.Class != f.Role)
        {
            throw new JsonException($"{name}: drop table class '{table.Class}' does not match role '{f.Role}'.");
        }

        // An entry with no realm gates drops anywhere. Any gated entry must include this realm.
        if (table.Entries.Any(e => e.Gates.Realms.Count > 0 && !e.Gates.Realms.Contains(realm)))
        {
            throw new JsonException($"{name}: drop table is gated to another realm.");
        }

        // Ungated entries alone are not enough; at least one entry must be tied to this realm.
        if (!table.Entries.Any(e => e.Gates.Realms.Contains(realm)))
        {
            throw new JsonException($"{name}: the drop table has no entry gated to the realm.");
        }

        int maxHealth = 2000 * tier;
        // At tier 2 a standard family may hit for 80 and an elite for 90.
        int maxDamage = 40 * tier + (f.IsElite ? 10 : 0);
        if (f.MaximumHealth is < 1 || f.MaximumHealth > maxHealth || f.AttackDamage < 1 || f.AttackDamage > maxDamage
            || f.FighterXp is < 0 or > 1000)
        {
            throw new JsonException($"{name}: health, damage or experience is out of range for tier {tier}.");
        }

        if (f.HalfWidthPixels is < 4 or > 32 || f.HalfHeightPixels is < 4 or > 48)
        {
            throw new JsonException($"{name}: size is out of range.");
        }

        if (f.TelegraphTicks is < MinimumTelegraphTicks or > 90)
        {
            throw new JsonException($"{name}: the telegraph must be {MinimumTelegraphTicks} to 90 ticks so it is readable.");
        }

        if (f.AttackActiveTicks is < 1 or > 12
            || f.RecoverTicks is < 6 or > 120
            || f.DetectTicks is < 3 or > 60)
        {
            throw new JsonException($"{name}: phase ticks are out of range.");
        }

        if (f.RunSpeedPixelsPerSecond is < 20 or > 140)
        {
            throw new JsonException($"{name}: speed is out of range (players must be able to outrun it).");
        }

        if (f.DetectRadiusPixels is < 40 or > 400
            || f.LeashRadiusPixels < f.DetectRadiusPixels || f.LeashRadiusPixels > 600)
        {
            throw new JsonException($"{name}: detect and leash radii are invalid.");
        }

        if (f.AttackRangePixels < 8
            || f.AttackReachPixels < f.AttackRangePixels || f.AttackReachPixels > 96
            || f.AttackHalfHeightPixels is < 4 or > 64)
        {
            // Reach below the approach range would let a mob stop and swing at a target it cannot
            // hit.
            throw new JsonException($"{name}: attack geometry is invalid (reach must cover the approach range).");
        }

        if (f.RespawnTicks is < 90 or > 36000)
        {
            throw new JsonException($"{name}: respawn is out of range.");
        }
    }

    private static void ValidateSpawn(string realm, RealmMobs r, IReadOnlyList<MobFamily> standard, MobFamily elite)
    {
        MobSpawnRules spawn = r.Spawn ?? throw new JsonException($"{realm}: spawn rules are missing.");
        if (spawn.StandardSlots is < 1 or > 24 || spawn.MinX >= spawn.MaxX
            || Math.Abs(spawn.MinX) > 20000 || Math.Abs(spawn.MaxX) > 20000
            || spawn.MinSpacing < 60)
        {
            throw new JsonException($"{realm}: spawn range is invalid.");
        }

        // Integer division, so 1000 pixels over 3 slots gives 333 and the remainder is left unused
        // at the top of the range.
        int slotSpan = (spawn.MaxX - spawn.MinX) / spawn.StandardSlots;
        if (slotSpan < spawn.MinSpacing)
        {
            throw new JsonException($"{realm}: the slots cannot keep the minimum spacing in the range.");
        }

        if (spawn.StandardWeights == null || spawn.StandardWeights.Count == 0
            || spawn.StandardWeights.Any(w => standard.All(f => f.Id != w.Key) || w.Value is < 1 or > 100))
        {
            throw new JsonException($"{realm}: spawn weights name unknown families.");
        }

        if (spawn.EliteFamily != elite.Id)
        {
            throw new JsonException($"{realm}: the elite family is wrong.");
        }

        // Exactly the three levels, each at most half the slots (two for five slots) and never
        // falling from low to high.
        if (spawn.ElitesByLevel == null || !new[] { "low", "normal", "high" }.All(spawn.ElitesByLevel.ContainsKey)
            || spawn.ElitesByLevel.Count != 3 || spawn.ElitesByLevel.Values.Any(v => v < 0 || v > spawn.StandardSlots / 2)
            || spawn.ElitesByLevel["low"] > spawn.ElitesByLevel["normal"] || spawn.ElitesByLevel["normal"] > spawn.ElitesByLevel["high"])
        {
            throw new JsonException($"{realm}: elite counts must rise from low to high and stay under half the slots.");
        }
    }

    /// <summary>
    /// The realm's standard mobs for a week, drawn from its own substream:
    /// one slot per stretch at a random spacing-respecting offset, a family
    /// drawn by weight, then the level's count of random slots become the elite.
    /// </summary>
    public IReadOnlyList<MobSpawn> Plan(string realm, long week, string eliteLevel)
    {
        RealmMobs r = Find(realm) ?? throw new ArgumentException($"No mobs for realm '{realm}'.", nameof(realm));
        MobSpawnRules s = r.Spawn;

        // String substream: stream = "wb-mobs|{version}|{realm}|{week}".
        DrawStream draw = new($"wb-mobs|{ContentVersion}|{realm}|{week}");
        // This is the same integer division ValidateSpawn checked against MinSpacing, so jitter is
        // never negative for validated content.
        int slot = (s.MaxX - s.MinX) / s.StandardSlots;
        int jitter = slot - s.MinSpacing;
        // Ordinal ordering fixes the index each weight gets, so the same seed picks the same
        // families whatever order the dictionary enumerates in.
        string[] keys = s.StandardWeights.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
        int[] weights = keys.Select(n => s.StandardWeights[n]).ToArray();

        List<MobSpawn> specs = [];
        // Each slot draws its offset and then its family, in slot order, and the elite picks come
        // only after every slot. Reordering these draws changes every week's layout for the same
        // seed.
        for (int i = 0; i < s.StandardSlots; i++)
        {
            // For MinX 0, MaxX 1200 and 6 slots, slot 0 is centred at 100 and slot 5 at 1100.
            int centre = s.MinX + (slot * i) + (slot / 2);
            // The raw draw spans -jitter/2 to jitter - jitter/2 and is then halved, so with a
            // 200-pixel slot and 60 spacing (jitter 140) a mob lands within 35 pixels of its slot
            // centre.
            int offset = jitter <= 0 ? 0 : draw.Next(jitter + 1) - jitter / 2;
            specs.Add(new MobSpawn(i, keys[draw.Weighted(weights)], centre + (offset / 2), false));
        }

        // An unknown level yields no elites rather than an error.
        int elites = s.ElitesByLevel.GetValueOrDefault(eliteLevel);
        List<int> pool = Enumerable.Range(0, s.StandardSlots).ToList();
        for (int e = 0; e < elites && pool.Count > 0; e++)
        {
            // Removing each picked index means no slot is promoted twice. Validation caps the
            // count at half the slots, so the pool never runs out for validated content.
            int pick = pool[draw.Next(pool.Count)];
            _ = pool.Remove(pick);
            // A promoted slot keeps its index and position and only swaps its family for the
            // realm's elite.
            specs[pick] = specs[pick] with {FamilyId = s.EliteFamily, Elite = true};
        }

        return specs;
    }
}

/// <summary>One combat realm's mobs: its ore tier, its families and how a week's mobs are placed.</summary>
public sealed record RealmMobs(string Realm, int Tier, IReadOnlyList<MobFamily> Families, MobSpawnRules Spawn);

/// <summary>
/// One mob family: its role (swarm, standard or elite), its drop table, and the numbers of its
/// body, its swing and its chase, in the units the cave goblin uses.
/// </summary>
public sealed record MobFamily
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Role { get; init; }
    public string? Description { get; init; }
    public required string DropTable { get; init; }
    public int MaximumHealth { get; init; }
    public int AttackDamage { get; init; }
    public int FighterXp { get; init; }
    public int HalfWidthPixels { get; init; }
    public int HalfHeightPixels { get; init; }
    public int TelegraphTicks { get; init; }
    public int AttackActiveTicks { get; init; }
    public int RecoverTicks { get; init; }
    public int DetectTicks { get; init; }
    public int RunSpeedPixelsPerSecond { get; init; }
    public int DetectRadiusPixels { get; init; }
    public int LeashRadiusPixels { get; init; }
    public int AttackRangePixels { get; init; }
    public int AttackReachPixels { get; init; }
    public int AttackHalfHeightPixels { get; init; }
    public int RespawnTicks { get; init; }

    /// <summary>Derived from the role, so it stays out of the JSON.</summary>
    [JsonIgnore]
    public bool IsElite => Role == "elite";
}

/// <summary>
/// A realm's placement rules: standard slots spread over MinX..MaxX at least MinSpacing apart,
/// families drawn by weight, and how many slots the elite family takes at each elite level.
/// </summary>
public sealed record MobSpawnRules(
    int StandardSlots,
    int MinX,
    int MaxX,
    int MinSpacing,
    IReadOnlyDictionary<string, int> StandardWeights,
    string EliteFamily,
    IReadOnlyDictionary<string, int> ElitesByLevel);

/// <summary>One planned mob of a week: its slot, family, X position and whether it is the elite.</summary>
public sealed record MobSpawn(int Slot, string FamilyId, int X, bool Elite);
