/*
 * Immutable positional records that hold ability tuning values, with distances in pixels and
 * timings in ticks, and they compare by value; WardenSettings nests focus settings and three
 * ability setting records into one value.
 */
namespace Quavenia.Simulation.Group;

public sealed record TargetedHealSettings(
    int Amount,
    int RangePixels,
    int CooldownTicks,
    int FocusCost);

public sealed record AreaHealSettings(
    int Amount,
    int RadiusPixels,
    int MaximumTargets,
    int CooldownTicks,
    int FocusCost);

public sealed record ShieldSettings(
    int Absorb,
    int DurationTicks,
    int RangePixels,
    int CooldownTicks,
    int FocusCost);

public sealed record WardenSettings(
    int PowerPercent,
    FocusSettings Focus,
    TargetedHealSettings Heal,
    AreaHealSettings AreaHeal,
    ShieldSettings Shield);

public sealed record LungeSettings(
    int Damage,
    int RangePixels,
    int CooldownTicks);

/// <summary>
/// Knife settings carry speed, maximum range, lifetime and an active-count limit alongside damage
/// and cooldown.
/// </summary>
public sealed record KnifeSettings(
    int Damage,
    int CooldownTicks,
    int SpeedPixelsPerTick,
    int MaximumRangePixels,
    int LifetimeTicks,
    int MaximumActive);
