namespace Quavenia.Domain;
using System.Collections.Generic;
using System.Linq;


/// <summary>
/// Disciplines grow only from genuine use. The
/// equip requirement alone is the proficiency law; this computes the effect the
/// player actually gets — below it the item is under-used (never unusable),
/// above it a small mastery bonus. Numbers come from config (never guessed).
/// The server snapshots the level atomically around the fight.
/// </summary>
public static class Proficiency
{
    /// <summary>
    /// What an item's requirement means about what you can make it do. Returns the
    /// effect in permille: 1000 = exactly as designed; below = under-used (untrained);
    /// above = a little better for mastering it. Three designed items
    /// may not be scaled at all and always work at 100%:
    /// defence, health (so a Fighter 1 still posts a defender — otherwise nobody could
    /// raid them), and the activity powers (axe, pickaxe, build) — the game's
    /// one true use-it-or-grow-it discipline that degrades by work quality,
    /// which the tick does not model. Without this every raw player would read
    /// untrained and the economy would stall before any reset (found in a
    /// live playtest). Folk worked with pluck guard, not a degree (the stake is the
    /// whole point).
    /// </summary>
    public static readonly IReadOnlySet<string> AlwaysWorks = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "defence", "health", "pickaxePower", "axePower", "buildPower", "speedMilli", "stagger",
    };

    /// <summary>
    /// Returns permille of designed effect. A requirement of zero or less means no restriction.
    /// Below the requirement the effect is a flat UntrainedPermille, however far short the wielder
    /// is.
    /// </summary>
    public static int EffectPermille(int wielderLevel, int requirementLevel, ProficiencySettings settings)
    {
        if (requirementLevel <= 0)
            return 1000;
        if (wielderLevel < requirementLevel)
            return settings.UntrainedPermille;
        // Widened to long so a large level gap times the per-level rate cannot overflow int.
        // Example: level 12, requirement 10, 25 per level gives 50, so the result is 1050 unless
        // the cap is lower.
        var bonus = (long)(wielderLevel - requirementLevel) * settings.MasteryPermillePerLevel;
        return 1000 + (int)System.Math.Min(settings.MasteryCapPermille, bonus);
    }

    /// <summary>
    /// Mastered only when the computed bonus is above zero. Meeting the requirement with no
    /// per-level bonus, or a zero rate, reads Trained.
    /// </summary>
    public static ProficiencyStatus StatusOf(int wielderLevel, int requirementLevel, ProficiencySettings settings) =>
        requirementLevel <= 0
            ? ProficiencyStatus.Unrestricted
            : wielderLevel < requirementLevel
                ? ProficiencyStatus.Untrained
                : EffectPermille(wielderLevel, requirementLevel, settings) > 1000
                    ? ProficiencyStatus.Mastered
                    : ProficiencyStatus.Trained;

    /// <summary>
    /// Scales every stat the item gives, including the relic multiplier already in the
    /// stats — the logbook owns the meter. Positive stats never round below 1 while
    /// un-trained (under-use, never unusable).
    /// </summary>
    /// <summary>Effect from already-computed raw stats (for separately tiered gear).</summary>
    public static ItemEffect Apply(ItemCatalog items, DisciplineSettings settings, DisciplineSnapshot levels,
        ItemDefinitionV1 item, string rarityId, IReadOnlyDictionary<string, int> baseStats)
    {
        var required = items.RequirementLevel(item, rarityId);
        // An item with no discipline is treated as level 0. The name is parsed ignoring case and
        // must match a Discipline member.
        var level = item.Discipline is null ? 0 : levels.Of(System.Enum.Parse<Discipline>(item.Discipline, true)).Level;
        var permille = EffectPermille(level, required, settings.Proficiency);
        var effective = new Dictionary<string, int>(System.StringComparer.Ordinal);
        // AlwaysWorks keys keep their raw value. Zero and negative stats are never scaled.
        // Positive stats round half up and never drop below 1. Example: 7 at 500‰ gives
        // (3500+500)/1000 = 4, and 1 at 300‰ gives 0, lifted to 1.
        foreach (var (key, stat) in baseStats)
            effective[key] = AlwaysWorks.Contains(key)
                ? stat
                : stat <= 0 ? stat : (int)System.Math.Max(1, ((long)stat * permille + 500) / 1000);
        // The unscaled baseStats are carried alongside the scaled ones so both can be shown.
        return new ItemEffect(item.Id, rarityId, item.Discipline, required, level, permille,
            StatusOf(level, required, settings.Proficiency), baseStats, effective);
    }

    public static ItemEffect Evaluate(ItemCatalog items, DisciplineSettings settings,
        DisciplineSnapshot levels, ItemDefinitionV1 item, string rarityId, int? relicMultiplierPermille = null)
        => Apply(items, settings, levels, item, rarityId, items.Stats(item, rarityId, relicMultiplierPermille));

    /// <summary>The remedy shown on a masteries-screen chip.</summary>
    public static string Describe(ItemEffect effect) => effect.Status switch
    {
        ProficiencyStatus.Unrestricted => "",
        ProficiencyStatus.Untrained =>
            $"Untrained: needs {effect.Discipline} {effect.RequirementLevel} (you have {effect.WielderLevel}). " +
            $"Works at {effect.EffectPermille / 10}% of its effect.",
        // No remedy on met chips — the masteries card already shows progress, and the chip
        // row kept blowing past the game edge: "Requires X 1 met / Requires X 1 met / ..."
        // stacked off the right wall.
        ProficiencyStatus.Trained => $"Requires {effect.Discipline} {effect.RequirementLevel}: met.",
        _ => $"Requires {effect.Discipline} {effect.RequirementLevel}: met. " +
             $"Mastery bonus +{(effect.EffectPermille - 1000) / 10.0:0.#}%.",
    };
}
