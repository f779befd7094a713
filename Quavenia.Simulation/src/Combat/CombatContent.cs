using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quavenia.Protocol;

namespace Quavenia.Simulation.Combat;

public sealed record DodgeSettings(int DurationTicks, int ProtectionStartTick, int ProtectionTicks, int TravelPixels, int MinimumIntervalTicks, int StaminaCost);
public sealed record StaminaSettings(int Maximum, int RegenPerSecond, int RegenDelayTicks, int LightAttackCost, int HeavyAttackCost)
{
    /// <summary>
    /// Multiplies in long so large tick counts cannot overflow midway, and truncates the result.
    /// For example, 45 ticks at 10 per second and 30 Hz gives 15. A zero rate throws.
    /// </summary>
    public int RegeneratedAfterTicks(int ticksSinceDelayEnded, int simulationHz) { if (ticksSinceDelayEnded < 0) throw new ArgumentOutOfRangeException(nameof(ticksSinceDelayEnded)); return checked((int)((long)ticksSinceDelayEnded * RegenPerSecond / simulationHz)); }
}
/// <summary>
/// CosineMilli is the half-angle cosine times 1000, rounded; 60 degrees gives 500.
/// </summary>
public sealed record ArcSettings(int RadiusPixels, int HalfAngleDegrees)
{ public int CosineMilli => (int)Math.Round(Math.Cos(HalfAngleDegrees * Math.PI / 180.0) * 1000.0); }
public sealed record WeaponCombatSettings(ArcSettings LightArc, ArcSettings HeavyArc, int HeavyDamagePercent, int MaximumTargetsPerAction, string RequiredItem);
public sealed record TrainingTargetSettings(string Kind, int XPixels, int YPixels, int HalfWidthPixels, int HalfHeightPixels, int MaximumHealth, int RespawnTicks);

/// <summary>
/// The melee rules, read from the embedded combat.v1.json: the tick rate, the input buffer, the light
/// and heavy timelines at the reference weapon speed, stamina, dodge, weapon arcs, player vitals, the
/// training target and the cave goblin. Every value is an integer.
/// </summary>
public sealed record CombatSettings
{
    /// <summary>The only schema this simulation reads.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>Unknown members are rejected, so a misspelled key fails the load.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    private const int MaximumJsonBytes = 16 * 1024;

    public int SchemaVersion { get; init; }
    public int SimulationHz { get; init; }
    /// <summary>How many ticks before the running attack ends a new one is queued instead of refused.</summary>
    public int InputBufferTicks { get; init; }
    /// <summary>The weapon speed the timelines are authored for; faster weapons shorten them.</summary>
    public int ReferenceSpeedMilli { get; init; }
    public required ActionTimeline LightAttack { get; init; }
    public required ActionTimeline HeavyAttack { get; init; }
    public required StaminaSettings Stamina { get; init; }
    public required DodgeSettings Dodge { get; init; }
    public required WeaponCombatSettings Weapon { get; init; }
    public required PlayerVitalsSettings Player { get; init; }
    public required TrainingTargetSettings TrainingTarget { get; init; }
    public required CaveGoblinSettings CaveGoblin { get; init; }

    /// <summary>Reads the rules the simulation ships with.</summary>
    public static CombatSettings LoadDefault()
    {
        using Stream stream = typeof(CombatSettings).Assembly.GetManifestResourceStream("Quavenia.Simulation.combat.v1.json")
            ?? throw new InvalidOperationException("Embedded combat.v1.json is missing.");
        using StreamReader reader = new(stream);
        return Deserialize(reader.ReadToEnd());
    }

    /// <summary>Parses and validates a settings document; the size is counted in UTF-8 bytes.</summary>
    public static CombatSettings Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes) throw new JsonException("Combat settings are too large.");
        return (JsonSerializer.Deserialize<CombatSettings>(json, JsonOptions) ?? throw new JsonException("Combat settings cannot be null.")).Validate();
    }

    /// <summary>The light attack timeline for a weapon of this speed.</summary>
    public ActionTimeline LightAttackFor(int speedMilli) => LightAttack.ScaleForSpeed(speedMilli, ReferenceSpeedMilli);

    /// <summary>The heavy attack timeline for a weapon of this speed.</summary>
    public ActionTimeline HeavyAttackFor(int speedMilli) => HeavyAttack.ScaleForSpeed(speedMilli, ReferenceSpeedMilli);

    /// <summary>Checks every value the arena, the goblin and the timelines divide by or compare against; throws otherwise.</summary>
    public CombatSettings Validate()
    {
        Require(SchemaVersion == SupportedSchemaVersion && SimulationHz is >= 10 and <= 120 && InputBufferTicks is >= 0 and <= 30
            && ReferenceSpeedMilli is >= 250 and <= 10000, "version, rate, input buffer or reference speed");
        LightAttack.Validate("lightAttack");
        HeavyAttack.Validate("heavyAttack");
        Require(Stamina.Maximum >= 1 && Stamina.RegenPerSecond >= 0 && Stamina.RegenDelayTicks >= 0
            && Stamina.LightAttackCost is >= 0 && Stamina.LightAttackCost <= Stamina.Maximum
            && Stamina.HeavyAttackCost >= 0 && Stamina.HeavyAttackCost <= Stamina.Maximum, "stamina");
        // Protection lies inside the dodge, and a dodge cannot be started again before it ends.
        Require(Dodge.DurationTicks >= 1 && Dodge.ProtectionStartTick >= 0 && Dodge.ProtectionTicks >= 1
            && Dodge.ProtectionStartTick + Dodge.ProtectionTicks <= Dodge.DurationTicks && Dodge.TravelPixels >= 0
            && Dodge.MinimumIntervalTicks >= Dodge.DurationTicks && Dodge.StaminaCost >= 0 && Dodge.StaminaCost <= Stamina.Maximum, "dodge");
        Require(Weapon.LightArc.RadiusPixels >= 1 && Weapon.HeavyArc.RadiusPixels >= 1
            && Weapon.LightArc.HalfAngleDegrees is >= 1 and <= 180 && Weapon.HeavyArc.HalfAngleDegrees is >= 1 and <= 180
            && Weapon.HeavyDamagePercent >= 100 && Weapon.MaximumTargetsPerAction >= 1 && !string.IsNullOrWhiteSpace(Weapon.RequiredItem), "weapon");
        Require(Player.MaximumHealth >= 1 && Player.RegenPerSecond >= 0 && Player.RegenDelayTicks >= 0 && Player.RespawnTicks >= 1
            && Player.DeathDurabilityLossPercent is >= 0 and <= 100, "player");
        Require(!string.IsNullOrWhiteSpace(TrainingTarget.Kind) && TrainingTarget.HalfWidthPixels >= 1 && TrainingTarget.HalfHeightPixels >= 1
            && TrainingTarget.MaximumHealth >= 1 && TrainingTarget.RespawnTicks >= 1, "trainingTarget");
        // A goblin swing is readable like any mob's, and its reach covers the range it stops at.
        CaveGoblinSettings goblin = CaveGoblin;
        Require(!string.IsNullOrWhiteSpace(goblin.Kind) && goblin.HalfWidthPixels >= 1 && goblin.HalfHeightPixels >= 1 && goblin.MaximumHealth >= 1
            && goblin.LeashRadiusPixels >= goblin.DetectRadiusPixels && goblin.TelegraphTicks >= MobCatalog.MinimumTelegraphTicks
            && goblin.AttackActiveTicks >= 1 && goblin.RecoverTicks >= 1 && goblin.AttackReachPixels >= goblin.AttackRangePixels
            && goblin.AttackDamage >= 1 && goblin.Loot is not null, "caveGoblin");
        return this;
    }

    private static void Require(bool condition, string what)
    {
        if (!condition) throw new ArgumentException($"Combat setting out of range: {what}.");
    }
}
