using System.Text.Json;
using System.Text.RegularExpressions;
using Quavenia.Domain;
using Quavenia.Simulation.Boss;
using Quavenia.Simulation.Combat;

namespace Quavenia.Simulation.Colossus;

/// <summary>
/// The anvil colossus: one boss in parts, a heart, a head and at least two arms.
///
/// Everything about it is a constant of the shard. The parts and their hitboxes are sized here, the
/// attacks and their pacing are fixed per phase, and each attack passes the same checks as an ordinary
/// boss attack in <see cref="BossCatalog"/>.
///
/// Terrain is deterministic: the platforms are a fixed allowlist of at most six, and a phase may only
/// destroy platforms from that list, no more in total than the terrain change cap.
///
/// Objectives (mining, engineering or supply) help the fight by a bounded percentage, and every one of
/// them has an in-arena fallback so that a missing profession never blocks the fight.
/// </summary>
public sealed class ColossusCatalog
{
    public static readonly IReadOnlyList<string> ObjectiveKinds = ["mining", "engineering", "supply"];
    public static readonly IReadOnlyList<string> Effects =
    [
        "armour_damage_percent", "window_extra_percent", "incoming_damage_reduction_percent"
    ];

    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// The longest an awakening may last, and the longest time between two weak point openings.
    /// </summary>
    public const int MaximumAwakeningTicks = 900;

    /// <summary>JSON documents are admitted up to this many bytes.</summary>
    private const int MaximumJsonBytes = 64 * 1024;

    /// <summary>
    /// Ids are 1 to 48 characters: a lowercase letter first, then lowercase letters, digits or
    /// underscores.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);

    /// <summary>
    /// Web defaults make property names camelCase and case-insensitive. Any unknown property fails
    /// deserialization instead of being silently dropped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        MaxDepth = 12,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    public int SchemaVersion { get; init; }

    public int ContentVersion { get; init; }

    public required ColossusDefinition Colossus { get; init; }

    public static ColossusCatalog LoadDefault()
    {
        using var stream = typeof(ColossusCatalog).Assembly.GetManifestResourceStream("Quavenia.Simulation.colossus.v1.json")
                           ?? throw new InvalidOperationException("Embedded colossus.v1.json is missing.");
        using var reader = new StreamReader(stream);
        return Deserialize(reader.ReadToEnd());
    }

    /// <summary>
    /// Reads and validates the colossus. Parts, attacks and terrain can never name anything outside
    /// their own document: there is exactly one colossus, and an unknown part id is an error rather
    /// than an empty space on the hurt check.
    /// </summary>
    public static ColossusCatalog Deserialize(string json, DropCatalog? drops = null, MobCatalog? mobs = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The size limit counts UTF-8 bytes, not characters, and is checked before parsing.
        // Non-ASCII text therefore reaches the limit in fewer characters.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            throw new JsonException("Colossus content is too large.");

        var document = JsonSerializer.Deserialize<ColossusCatalog>(json, JsonOptions)
                       ?? throw new JsonException("Colossus content cannot be null.");
        // When no catalogs are passed, the embedded defaults are loaded, so drop tables and add
        // families must exist there.
        return document.Validate(drops ?? DropCatalog.LoadDefault(), mobs ?? MobCatalog.LoadDefault());
    }

    public ColossusCatalog Validate(DropCatalog drops, MobCatalog mobs)
    {
        if (SchemaVersion != SupportedSchemaVersion) throw new JsonException($"Unsupported Colossus schema {SchemaVersion}.");
        if (ContentVersion < 1) throw new JsonException("Colossus content version must be positive.");

        // A null id is tested as an empty string, which the pattern rejects.
        if (!IdPattern.IsMatch(Colossus.Id ?? "")
            || string.IsNullOrWhiteSpace(Colossus.Name) || Colossus.Name.Length > 40
            || Colossus.Description?.Length > 240)
            throw new JsonException($"{Colossus.Id}: id or name is invalid.");

        if (Colossus.HealthPerExtraPlayerPercent is < 0 or > 30
            || Colossus.HalfWidthPixels is < 24 or > 200
            || Colossus.HalfHeightPixels is < 24 or > 240
            || Colossus.DetectRadiusPixels is < 100 or > 1000
            || Colossus.FighterXp is < 0 or > 5000)
            throw new JsonException($"{Colossus.Id}: size, scaling or experience is out of range.");

        var drop = drops.Find(Colossus.DropTable ?? "")
                   ?? throw new JsonException($"{Colossus.Id}: unknown drop table '{Colossus.DropTable}'.");
        // A colossus drops from a boss table that has a Mythic entry.
        if (drop.Class != "boss" || drop.Entries.All(entry => entry.Rarity != "mythic"))
            throw new JsonException($"{Colossus.Id}: the drop table must be a boss table with a Mythic entry.");

        // Duplicate ids are found before the per-part id check, so a null id is only rejected by
        // the pattern check inside the loop.
        if (Colossus.Parts is not { Count: >= 3 and <= 8 } || Colossus.Parts.Select(part => part.Id).Distinct().Count() != Colossus.Parts.Count)
            throw new JsonException($"{Colossus.Id}: parts are missing or repeat an id.");

        foreach (var part in Colossus.Parts)
        {
            if (!IdPattern.IsMatch(part.Id ?? "")
                || part.Kind is not ("arm" or "head" or "heart")
                || part.Health is < 500 or > 50000)
                throw new JsonException($"{Colossus.Id}/{part.Id}: id, kind or health is invalid.");
            // Relative to the body centre.
            if (part.HitboxWidth is < 8 or > 400 || part.HitboxHeight is < 8 or > 400
                || Math.Abs(part.HitboxX) > 400 || Math.Abs(part.HitboxY) > 400)
                throw new JsonException($"{Colossus.Id}/{part.Id}: the hitbox is out of range.");
        }

        // With three to eight parts, exactly one heart and one head leave room for two to six
        // arms.
        if (Colossus.Parts.Count(part => part.Kind == "heart") != 1
            || Colossus.Parts.Count(part => part.Kind == "head") != 1
            || Colossus.Parts.Count(part => part.Kind == "arm") < 2)
            throw new JsonException($"{Colossus.Id}: one heart, one head and at least two arms.");

        if (Colossus.Attacks is not { Count: >= 3 and <= 12 }
            || Colossus.Attacks.Select(attack => attack.Id).Distinct().Count() != Colossus.Attacks.Count)
            throw new JsonException($"{Colossus.Id}: attacks are missing or repeat an id.");
        // Each attack passes the same checks as an ordinary boss attack.
        foreach (var attack in Colossus.Attacks)
            BossCatalog.ValidateAttack(Colossus.Id!, attack);

        // Passing falls through the empty block; anything else throws. A platform is at most 400
        // wide, and both of its ends lie within 2000 of the centre.
        if (Colossus.Platforms is not null && Colossus.Platforms.Count <= 6
            && Colossus.Platforms.Select(platform => platform.Id).Distinct().Count() == Colossus.Platforms.Count
            && !Colossus.Platforms.Any(platform => !IdPattern.IsMatch(platform.Id ?? "") || platform.MaxX <= platform.MinX
                || platform.MaxX - platform.MinX > 400 || Math.Abs(platform.MinX) > 2000 || Math.Abs(platform.MaxX) > 2000))
        { }
        else throw new JsonException($"{Colossus.Id}: platforms are invalid.");

        if (Colossus.MaximumTerrainChanges is < 0 or > 12)
            throw new JsonException($"{Colossus.Id}: terrain change cap is out of range.");

        // The phases are matched by position, so reordering them in the document is an error even
        // when the ids are correct.
        if (Colossus.Phases is not { Count: 4 } || Colossus.Phases.Select(phase => phase.Id).Distinct().Count() != 4
            || Colossus.Phases[0].Id != "awakening" || Colossus.Phases[1].Id != "armour"
            || Colossus.Phases[2].Id != "weak_point" || Colossus.Phases[3].Id != "exposed_heart")
            throw new JsonException($"{Colossus.Id}: the four phases are awakening, armour, weak_point and exposed_heart, in that order.");

        // This running total covers every phase, not just the current one.
        var destroyed = 0;
        foreach (var phase in Colossus.Phases)
        {
            var where = $"{Colossus.Id}/{phase.Id}";
            // Every attack a phase names must be defined in the colossus attack list.
            if (phase.Attacks is not { Count: >= 1 and <= 6 } || phase.Attacks.Any(a => Colossus.Attacks.All(x => x.Id != a)))
                throw new JsonException($"{where}: attacks are missing or unknown.");

            if (phase.GapTicks is < 30 or > 300 || phase.DamagePercent is < 50 or > 150)
                throw new JsonException($"{where}: gap or damage percent is out of range.");
            // The per-attack cap is checked against the damage the attacks can actually deal in this
            // phase, because each phase scales them by its damage percent.
            if (Colossus.Attacks.Where(a => phase.Attacks.Contains(a.Id))
                    .Any(a => (int)Math.Ceiling(a.Damage * phase.DamagePercent / 100.0) > 60))
                throw new JsonException($"{where}: scaled damage exceeds the per-attack cap.");

            if (phase.Hittable is null || phase.Hittable.Any(h => Colossus.Parts.All(x => x.Id != h)))
                throw new JsonException($"{where}: it names a part that does not exist.");
            // The awakening has nothing to hurt and ends by time; every fighting phase has a hittable
            // part and ends when it is defeated.
            if (phase.Id == "awakening")
            {
                // The awakening alone ends by time, lasting 60 to MaximumAwakeningTicks. The same
                // constant bounds the weak point interval, so neither wait can exceed 900 ticks.
                if (phase.Hittable.Count != 0 || phase.DurationTicks is not (>= 60 and <= MaximumAwakeningTicks))
                    throw new JsonException($"{where}: the awakening is short ({60} to {MaximumAwakeningTicks} ticks) and nothing can be hurt during it, and nothing else is ever invulnerable for a set time.");
            }
            else if (phase.Hittable.Count == 0 || phase.DurationTicks != 0)
                throw new JsonException($"{where}: a fighting phase has a hittable part and ends by defeating it, not by time.");

            if (phase.Window is { } window)
            {
                // The weak point must stay closed for a while between openings: the open time plus
                // 30 percent, plus the warning, must fall short of the interval. With integer
                // division, OpenTicks 200 gives 260, and WarnTicks 30 brings it to 290, so
                // OpenEveryTicks must be at least 291.
                if (phase.Id != "weak_point" || window.OpenEveryTicks is not (>= 150 and <= MaximumAwakeningTicks)
                    || window.OpenTicks is not (>= 60 and <= 400) || window.WarnTicks is not (>= 15 and <= 90)
                    || window.OpenTicks * 130 / 100 + window.WarnTicks >= window.OpenEveryTicks
                    || window.DamagePercent is not (>= 100 and <= 250))
                    throw new JsonException($"{where}: the weak point window is invalid (warned at least {15} ticks ahead, and closed for a while between openings).");
            }
            else if (phase.Id == "weak_point") throw new JsonException($"{where}: the weak point phase needs a window.");

            // Destroyed platforms are summed across all phases and checked against the cap only
            // after the loop. Every listed id counts, so an id named in two phases counts twice.
            destroyed += phase.DestroyPlatforms.Count;
            // Platforms cannot be null here, because the platform check before the phases rejects
            // a null list. An empty list is allowed, but then any destroyed id fails this check.
            if (phase.DestroyPlatforms.Any(id => Colossus.Platforms!.All(platform => platform.Id != id)))
                throw new JsonException($"{where}: it destroys a platform outside the allowlist.");

            if (phase.Summon is { } summon)
            {
                // The family is looked up across all realms, and the first family with a matching
                // id wins.
                var family = mobs.Realms.SelectMany(realm => realm.Families).FirstOrDefault(f => f.Id == summon.Family)
                             ?? throw new JsonException($"{where}: unknown add family '{summon.Family}'.");
                // MaximumAlive must be at least Count, so one full wave always fits under the
                // alive cap. Elite families cannot be used as adds.
                if (family.IsElite || summon.Count is not (>= 1 and <= 6)
                    || summon.EveryTicks is not (>= 300 and <= 6000) || summon.MaximumAlive is not (>= 1 and <= 12)
                    || summon.MaximumAlive < summon.Count)
                    throw new JsonException($"{where}: the add wave is out of range.");
            }
        }

        // Every part must be hittable in at least one phase. The awakening has no hittable parts,
        // so this rests on the three fighting phases.
        if (Colossus.Parts.Any(part => Colossus.Phases.All(ph => !ph.Hittable.Contains(part.Id))))
            throw new JsonException($"{Colossus.Id}: a part can never be hurt.");
        if (destroyed > Colossus.MaximumTerrainChanges)
            throw new JsonException($"{Colossus.Id}: it destroys more platforms than the terrain change cap allows.");

        if (Colossus.Objectives is not { Count: >= 1 and <= 4 } || Colossus.Objectives.Select(o => o.Id).Distinct().Count() != Colossus.Objectives.Count)
            throw new JsonException($"{Colossus.Id}: objectives are missing or repeat an id.");
        foreach (var objective in Colossus.Objectives)
        {
            var where = $"{Colossus.Id}/{objective.Id}";
            // Kinds and effects must match these lists exactly, including case.
            if (!IdPattern.IsMatch(objective.Id ?? "") || !ObjectiveKinds.Contains(objective.Kind)
                || !Effects.Contains(objective.Effect))
                throw new JsonException($"{where}: id, kind or effect is invalid.");
            // An objective helps the fight by 1 to 30 percent.
            if (objective.Required is < 1 or > 60 || objective.PerCharacterCap is < 1 or > 10
                || objective.CooldownTicks is < 15 or > 300 || objective.EffectPercent is < 1 or > 30)
                throw new JsonException($"{where}: requirement, cap, rate or effect is out of range (an objective helps by at most 30 percent).");
            // Every objective has a fallback, and its requirement is within reach of ten characters.
            if (objective.FallbackAfterTicks is < 600 or > 6000)
                throw new JsonException($"{where}: every objective has an in-arena fallback between 600 and 6000 ticks, so an absent profession never blocks the fight.");
            // A requirement must be reachable by ten characters each giving up to their cap. With
            // a cap of 2, ten characters give at most 20, so Required 25 is rejected.
            if (objective.Required > objective.PerCharacterCap * 10)
                throw new JsonException($"{where}: it needs more than ten characters could ever give.");
        }

        var stage = Colossus.Stage ?? throw new JsonException($"{Colossus.Id}: stage is missing.");
        if (!IdPattern.IsMatch(stage.Sky ?? "") || stage.CameraZoomPercent is < 60 or > 100 || stage.SectionCount is < 1 or > 24)
            throw new JsonException($"{Colossus.Id}: stage is out of range.");
        // The same instance is returned once every check has passed, so a caller can chain this
        // after deserialization.
        return this;
    }
}
