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
