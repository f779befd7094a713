/*
 * Turns authored JSON into an integer-only group-combat configuration and checks it before anyone
 * can use it. LoadDefault reads the embedded resource and passes the text to Deserialize.
 * Deserialize applies a byte cap, parses with strict serializer options and then calls Validate.
 * Serialize also runs Validate before writing, so both reading and writing reject out-of-range
 * data. Validate checks inclusive ranges and cross-field relationships and returns the same
 * instance; every failure surfaces as a JsonException that names the offending section.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavenia.Simulation.Group;

/// <summary>Authored group-combat configuration. Every value is an integer.</summary>
public sealed record GroupCombatSettings
{
    /// <summary>Reader-supported schema version.</summary>
    public const int SupportedSchemaVersion = 1;
    /// <summary>The fixed simulation rate used by every authored time.</summary>
    public const int SimulationHz = 30;
    /// <summary>
    /// The cap counts UTF-8 bytes (16 × 1024 = 16384), not characters, so text with non-ASCII
    /// characters reaches the limit sooner than its length suggests.
    /// </summary>
    private const int MaximumJsonBytes = 16 * 1024;

    /// <summary>Configuration schema version.</summary>
    public int SchemaVersion { get; init; }
    /// <summary>Authored content version.</summary>
    public int ContentVersion { get; init; }
    /// <summary>Threat rules.</summary>
    public required ThreatSettings Threat { get; init; }
    /// <summary>Vanguard ability values.</summary>
    public required VanguardSettings Vanguard { get; init; }
    /// <summary>Warden ability values.</summary>
    public required WardenSettings Warden { get; init; }
    /// <summary>Striker ability values.</summary>
    public required StrikerSettings Striker { get; init; }
    /// <summary>Mine encounter values.</summary>
    public required MineSettings Mine { get; init; }

    /// <summary>
    /// The Web defaults give camelCase property names, case-insensitive matching and numbers
    /// accepted from quoted strings. Disallow turns any unknown JSON property into an error, and
    /// MaxDepth caps nesting. Deserialize and Serialize share these options, so written output uses
    /// the same shape that reading accepts.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    /// <summary>Loads the embedded validated deployment settings.</summary>
    public static GroupCombatSettings LoadDefault()
    {
        using Stream stream = typeof(GroupCombatSettings).Assembly.GetManifestResourceStream(
            "Quavenia.Simulation.group_combat.v1.json")
            ?? throw new InvalidOperationException("Embedded group_combat.v1.json is missing.");
        using StreamReader reader = new(stream);
        // The embedded text goes through the same size check and validation as external input, so
        // a bad resource fails here rather than later in combat.
        return Deserialize(reader.ReadToEnd());
    }

    /// <summary>Deserializes and validates configuration data in one accepted shape.</summary>
    public static GroupCombatSettings Deserialize(string json)
    {
        // A null argument raises ArgumentNullException rather than JsonException, unlike every
        // other rejection in this path.
        ArgumentNullException.ThrowIfNull(json);
        // The size is checked before parsing, so oversized input is rejected without being parsed.
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes)
            throw new JsonException($"Group combat configuration exceeds {MaximumJsonBytes} bytes.");
        // A JSON literal null deserializes to a null reference, which this turns into an error. A
        // missing required section is rejected by the serializer itself.
        GroupCombatSettings settings = JsonSerializer.Deserialize<GroupCombatSettings>(json, JsonOptions)
            ?? throw new JsonException("Group combat configuration cannot be null.");
        // Parsed values are only returned after Validate accepts them; Validate returns this same
        // instance.
        return settings.Validate();
    }

    /// <summary>Serializes a validated configuration in the same accepted shape.</summary>
    public string Serialize() => JsonSerializer.Serialize(Validate(), JsonOptions);

    /// <summary>Validates public bounds and combat-safety relationships.</summary>
    public GroupCombatSettings Validate()
    {
        // The version must match exactly; newer and older schemas are both refused.
        if (SchemaVersion != SupportedSchemaVersion)
            throw new JsonException($"Unsupported group combat schema {SchemaVersion}.");
        if (ContentVersion <= 0) throw new JsonException("Content version must be positive.");

        // Every "is >= a and <= b" pattern is inclusive at both ends.
        Require(Threat.DamageThreatMilli is >= 1 and <= 100000, "threat.damageThreatMilli");
        Require(Threat.VanguardMultiplierMilli is >= 1000 and <= 10000, "threat.vanguardMultiplierMilli");
        Require(Threat.MaximumThreat is >= 1000 and <= 1000000000, "threat.maximumThreat");
        Require(Threat.SwitchPercent is >= 100 and <= 300, "threat.switchPercent");
        Require(Threat.HealingThreatMilli is >= 0 and <= 10000, "threat.healingThreatMilli");

        ShieldBashSettings bash = Vanguard.ShieldBash;
        Require(bash.Damage is >= 1 and <= 1000 && bash.RangePixels is >= 1 and <= 400
            && bash.CooldownTicks is >= 1 and <= 3600 && bash.FlatThreat is >= 0 and <= 100000,
            "vanguard.shieldBash");
        TauntSettings taunt = Vanguard.Taunt;
        Require(taunt.RangePixels is >= 1 and <= 1000 && taunt.CooldownTicks is >= 1 and <= 3600
            && taunt.DurationTicks is >= 1 and <= 900,
            "vanguard.taunt");
        // Equality is allowed here: a 90-tick taunt with a 90-tick cooldown passes. Brace below
        // needs a strictly greater cooldown.
        Require(taunt.CooldownTicks >= taunt.DurationTicks,
            "vanguard.taunt cooldown must be at least its duration");
        BraceSettings brace = Vanguard.Brace;
        Require(brace.DurationTicks is >= 1 and <= 900 && brace.CooldownTicks is >= 1 and <= 3600
            && brace.MitigationPercent is >= 1 and <= 90,
            "vanguard.brace");
        // Brace duration 90 with cooldown 90 fails; cooldown 91 passes and leaves one unprotected
        // tick per cycle.
        Require(brace.CooldownTicks > brace.DurationTicks,
            "vanguard.brace cooldown must exceed its duration, so protection can never be permanent");
        // The cap must be at least the brace value, so brace mitigation is never cut down by the
        // cap.
        Require(Vanguard.MitigationCapPercent is >= 1 and <= 90
            && Vanguard.MitigationCapPercent >= brace.MitigationPercent,
            "vanguard.mitigationCapPercent");

        WardenSettings warden = Warden;
        Require(warden.PowerPercent is >= 10 and <= 400, "warden.powerPercent");
        Require(warden.Focus.Maximum is >= 1 and <= 1000
            && warden.Focus.RegenPerSecond is >= 0 and <= 100
            && warden.Focus.RegenDelayTicks is >= 0 and <= 900,
            "warden.focus");
        Require(warden.Heal.Amount is >= 1 and <= 1000 && warden.Heal.RangePixels is >= 1 and <= 1000
            && warden.Heal.CooldownTicks is >= 1 and <= 3600 && warden.Heal.FocusCost is >= 0
            && warden.Heal.FocusCost <= warden.Focus.Maximum, "warden.heal");
        Require(warden.AreaHeal.Amount is >= 1 and <= 1000 && warden.AreaHeal.RadiusPixels is >= 1 and <= 1000
            && warden.AreaHeal.MaximumTargets is >= 1 and <= 5
            && warden.AreaHeal.CooldownTicks is >= 1 and <= 3600 && warden.AreaHeal.FocusCost is >= 0
            && warden.AreaHeal.FocusCost <= warden.Focus.Maximum, "warden.areaHeal");
        Require(warden.Shield.Absorb is >= 1 and <= 1000 && warden.Shield.DurationTicks is >= 1 and <= 900
            && warden.Shield.RangePixels is >= 1 and <= 1000 && warden.Shield.CooldownTicks is >= 1 and <= 3600
            && warden.Shield.FocusCost is >= 0 && warden.Shield.FocusCost <= warden.Focus.Maximum,
            "warden.shield");
        // Focus regenerated during one heal cooldown must be below the heal's cost. The
        // multiplication happens before the division, and the division truncates. Example: 5 per
        // second over 60 ticks is 5 × 60 / 30 = 10, so a cost of 10 fails and 11 passes. The range
        // checks above have already bounded these fields.
        Require((long)warden.Focus.RegenPerSecond * warden.Heal.CooldownTicks / SimulationHz
            < warden.Heal.FocusCost,
            "warden.heal focus cost must exceed regeneration over its cooldown");

        StrikerSettings striker = Striker;
        Require(striker.Lunge.Damage is >= 1 and <= 1000 && striker.Lunge.RangePixels is >= 1 and <= 400
            && striker.Lunge.CooldownTicks is >= 1 and <= 3600, "striker.lunge");
        Require(striker.Knife.Damage is >= 1 and <= 1000 && striker.Knife.CooldownTicks is >= 1 and <= 3600
            && striker.Knife.SpeedPixelsPerTick is >= 1 and <= 50
            && striker.Knife.MaximumRangePixels is >= 1 and <= 400
            && striker.Knife.LifetimeTicks is >= 1 and <= 120 && striker.Knife.MaximumActive is >= 1 and <= 8,
            "striker.knife");
        Require(striker.Movement.WindowTicks is >= 1 and <= 90
            && striker.Movement.BonusPercentPer10Pixels is >= 0 and <= 100
            && striker.Movement.MaximumBonusPercent is >= 0 and <= 100, "striker.movement");
        // The maximum may equal the base percent but never falls below it, and both stay within
        // 500.
        Require(striker.WeakPoint.DamagePercent is >= 100 and <= 500
            && striker.WeakPoint.MaximumDamagePercent >= striker.WeakPoint.DamagePercent
            && striker.WeakPoint.MaximumDamagePercent <= 500, "striker.weakPoint");
        Require(striker.MaximumTotalPercent is >= 100 and <= 1000,
            "striker.maximumTotalPercent");
        // With a total cap below the weak-point percent, the weak-point value could never be
        // reached, so that pairing is refused.
        Require(striker.MaximumTotalPercent >= striker.WeakPoint.DamagePercent,
            "striker.maximumTotalPercent must allow the weak point bonus");

        MineSettings mine = Mine;
        Require(mine.PlayerHealth is >= 1 and <= 10000 && mine.MaximumPlayers is >= 1 and <= 5, "mine.player");
        Require(mine.EntryHall.Goblins is >= 1 and <= 8 && mine.EntryHall.GoblinHealth is >= 1 and <= 10000
            && mine.EntryHall.GoblinDamage is >= 1 and <= 1000 && mine.EntryHall.GoblinReachPixels is >= 1 and <= 200
            && mine.EntryHall.GoblinAttackIntervalTicks is >= 1 and <= 600, "mine.entryHall");
        CollapseSettings collapse = mine.Gallery.Collapse;
        Require(mine.Gallery.RubbleTicksRequired is >= 1 and <= 3600
            && collapse.TelegraphTicks is >= 1 and <= 300 && collapse.ActiveTicks is >= 1 and <= 60
            && collapse.Damage is >= 1 and <= 1000 && collapse.RadiusPixels is >= 1 and <= 300
            && collapse.Sites is >= 1 and <= 8, "mine.gallery");
        // SimulationHz doubles as a one-second tick count here. Telegraph 45 and active 15 need an
        // interval of at least 45 + 15 + 30 = 90 ticks.
        Require(collapse.IntervalTicks >= collapse.TelegraphTicks + collapse.ActiveTicks + SimulationHz,
            "mine.gallery.collapse interval must leave a 30 tick gap after each hazard");

        GuardianSettings guardian = mine.Guardian;
        Require(guardian.Health is >= 1 and <= 1000000 && guardian.OpeningDelayTicks is >= 0 and <= 900
            && guardian.ExposeTicks is >= 1 and <= 900, "mine.guardian");
        // The guardian's expose multiplier is bounded by the striker's weak-point maximum, tying
        // mine content to striker settings.
        Require(guardian.ExposeDamagePercent >= 100
            && guardian.ExposeDamagePercent <= striker.WeakPoint.MaximumDamagePercent,
            "mine.guardian.exposeDamagePercent must fit the weak-point cap");
        // At 30 Hz, 15 ticks is half a second of warning. Guardian telegraphs have only this lower
        // bound; collapse telegraphs are also capped at 300 above.
        Require(guardian.Smash.TelegraphTicks >= 15 && guardian.Shockwave.TelegraphTicks >= 15
            && guardian.Sweep.TelegraphTicks >= 15 && collapse.TelegraphTicks >= 15,
            "mine telegraphs must be at least 15 ticks");
        Require(guardian.Smash.ActiveTicks is >= 1 and <= 60 && guardian.Shockwave.ActiveTicks is >= 1 and <= 60
            && guardian.Sweep.ActiveTicks is >= 1 and <= 60, "mine.guardian active ticks");
        // Recover ticks have only a lower bound of 1; no upper limit is enforced.
        Require(guardian.Smash.RecoverTicks >= 1 && guardian.Shockwave.RecoverTicks >= 1
            && guardian.Sweep.RecoverTicks >= 1, "mine.guardian recover ticks");
        Require(guardian.Smash.Damage is >= 1 and <= 1000 && guardian.Shockwave.Damage is >= 1 and <= 1000
            && guardian.Sweep.Damage is >= 1 and <= 1000, "mine.guardian damage");
        // The shockwave band may not be wider than its radius; a band equal to the radius is
        // accepted.
        Require(guardian.Smash.RadiusPixels is >= 1 and <= 400
            && guardian.Shockwave.RadiusPixels is >= 1 and <= 600
            && guardian.Shockwave.BandPixels >= 1 && guardian.Shockwave.BandPixels <= guardian.Shockwave.RadiusPixels
            && guardian.Sweep.ReachPixels is >= 1 and <= 400 && guardian.Sweep.HalfHeightPixels is >= 1 and <= 200,
            "mine.guardian shapes");
        // Returning the instance lets Deserialize and Serialize chain on Validate.
        return this;
    }

    /// <summary>
    /// All range failures share one exception type and message prefix; the label is the only thing
    /// that tells which check failed.
    /// </summary>
    private static void Require(bool condition, string what)
    {
        if (!condition) throw new JsonException("Group combat setting out of range: " + what + ".");
    }
}

/// <summary>One active hazard displayed to clients.</summary>
public sealed record HazardStatus(string Kind, long ExpiresTick);
