/*
 * Declares immutable positional records that hold the numeric tuning values for threat, the
 * vanguard's abilities and focus, with VanguardSettings nesting the three ability records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Quavenia.Protocol;

namespace Quavenia.Simulation.Group;

/// <summary>
/// Records compare by value, so two settings instances with equal fields count as equal.
/// </summary>
public sealed record ThreatSettings(int DamageThreatMilli, int VanguardMultiplierMilli, int MaximumThreat, int SwitchPercent, int HealingThreatMilli);

public sealed record ShieldBashSettings(int Damage, int RangePixels, int CooldownTicks, int FlatThreat);
public sealed record TauntSettings(int RangePixels, int CooldownTicks, int DurationTicks);
public sealed record BraceSettings(int DurationTicks, int CooldownTicks, int MitigationPercent);
/// <summary>
/// MitigationCapPercent is stored apart from Brace's own MitigationPercent.
/// </summary>
public sealed record VanguardSettings(ShieldBashSettings ShieldBash, TauntSettings Taunt, BraceSettings Brace, int MitigationCapPercent);
public sealed record FocusSettings(int Maximum, int RegenPerSecond, int RegenDelayTicks);
