/*
 * Decides whether one participant earns an encounter reward and under which category, and checks a
 * participant list for 1 to 5 unique, non-empty ids with non-negative facts.
 */
using System;
using System.Linq;

namespace Quavenia.Domain;

public static class EncounterRewardRules
{
    public static EligibilityDecision Decide(ContributionFacts facts, EncounterRewardPolicy policy)
    {
        // Both activity minimums must pass first; categories are then tried in fixed order, so
        // someone meeting both damage and healing thresholds is labelled "combat".
        if (facts.Actions < policy.MinimumActions || facts.ActiveTicks < policy.MinimumActiveTicks) return new(false, "none");
        if (facts.DamageDealt >= policy.MinimumDamage) return new(true, "combat");
        if (facts.HealingDone >= policy.MinimumHealing) return new(true, "support");
        if (facts.DamageMitigated >= policy.MinimumMitigated) return new(true, "defense");
        if (facts.RubbleTicks >= policy.MinimumRubbleTicks) return new(true, "objective");
        return new(false, "none");
    }

    public static string? Validate(System.Collections.Generic.IReadOnlyList<ContributionFacts> facts)
    {
        // Returns the first failing check's code, or null when all pass.
        if (facts.Count is < 1 or > 5) return "participants_invalid";
        if (facts.Select(f => f.CharacterId).Distinct().Count() != facts.Count || facts.Any(f => f.CharacterId == Guid.Empty)) return "participants_invalid";
        if (facts.Any(f => f.DamageDealt < 0 || f.HealingDone < 0 || f.DamageMitigated < 0 || f.RubbleTicks < 0 || f.ActiveTicks < 0 || f.Actions < 0)) return "facts_invalid";
        return null;
    }
}
