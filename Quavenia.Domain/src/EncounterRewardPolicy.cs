namespace Quavenia.Domain;

/// <summary>
/// The least a participant must do to be rewarded: enough actions and active ticks, then at least
/// one of the damage, healing, mitigation or rubble thresholds.
/// </summary>
public sealed record EncounterRewardPolicy(
    int MinimumActions,
    int MinimumActiveTicks,
    long MinimumDamage,
    long MinimumHealing,
    long MinimumMitigated,
    int MinimumRubbleTicks);
