/*
 * Groups integer limits, rates and tick delays for stamina and guard resources.
 */
namespace Quavenia.Domain;

public sealed record AbilityResources(
    int StaminaMaximum,
    int StaminaRegenPerSecond,
    int StaminaRegenDelayTicks,
    int GuardMaximum,
    int GuardGainPercentOfDamage,
    int GuardDecayPerSecond,
    int GuardDecayDelayTicks);
