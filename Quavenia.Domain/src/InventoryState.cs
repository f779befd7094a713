/*
 * Immutable records describing an owned item instance, the status of a set bonus and a combined
 * gear profile of combat stats; GearProfile also offers two shared preset profiles that differ
 * only in damage and effect power.
 */
namespace Quavenia.Domain;

public sealed record OwnedInstance(
    Guid InstanceId,
    string DefinitionId,
    string Rarity,
    int Durability,
    int MaximumDurability,
    string? EquippedSlot,
    ItemBindingInfo Binding,
    DateTimeOffset Now,
    RelicRoll Roll);

public sealed record SetBonusState(
    string SetId,
    string Name,
    string Discipline,
    int PiecesEquipped,
    bool Active,
    string? Stat,
    int Value,
    string? InactiveReason);

/// <summary>
/// Damage and effect power are per-thousand values, while the other stats are flat amounts or
/// percentages.
/// </summary>
public sealed record GearProfile(
    int DamagePermille,
    int EffectPowerPermille,
    int Defence,
    int HealthBonus,
    int GuardGainPercent,
    int StaminaRegenPercent,
    int FocusRegenPercent,
    int ThreatPercent,
    int CooldownReductionPercent,
    int MoveSpeedPercent,
    IReadOnlyList<ItemEffect> Items,
    IReadOnlyList<SetBonusState> Sets)
{
    /// <summary>
    /// Bare sets both per-thousand fields to 500, half of Neutral's values, and leaves every other
    /// stat at zero with empty item and set lists.
    /// </summary>
    public static GearProfile Bare { get; } = new(
        500,
        500,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        Array.Empty<ItemEffect>(),
        Array.Empty<SetBonusState>());

    /// <summary>
    /// 1000 per thousand is a factor of one. A single static instance is shared by all callers,
    /// which is safe to share because records are immutable.
    /// </summary>
    public static GearProfile Neutral { get; } = new(
        1000,
        1000,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        Array.Empty<ItemEffect>(),
        Array.Empty<SetBonusState>());
}
