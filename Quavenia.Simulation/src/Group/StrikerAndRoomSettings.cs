/*
 * Immutable records that group tuning numbers for a striker's damage bonuses and for two rooms;
 * StrikerSettings and GallerySettings are each built from nested records.
 */
namespace Quavenia.Simulation.Group;

public sealed record MovementBonusSettings(int WindowTicks, int BonusPercentPer10Pixels, int MaximumBonusPercent);

public sealed record WeakPointSettings(int DamagePercent, int MaximumDamagePercent);

/// <summary>
/// These records do not check ranges or how the separate caps relate to each other.
/// </summary>
public sealed record StrikerSettings(LungeSettings Lunge, KnifeSettings Knife, MovementBonusSettings Movement, WeakPointSettings WeakPoint, int MaximumTotalPercent);

public sealed record EntryHallSettings(int Goblins, int GoblinHealth, int GoblinDamage, int GoblinReachPixels, int GoblinAttackIntervalTicks);

public sealed record CollapseSettings(int TelegraphTicks, int ActiveTicks, int Damage, int RadiusPixels, int IntervalTicks, int Sites);

public sealed record GallerySettings(int RubbleTicksRequired, CollapseSettings Collapse);
