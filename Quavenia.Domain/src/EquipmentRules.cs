namespace Quavenia.Domain;

/// <summary>
/// What a worn set of items makes of a character: each item's effect at the wearer's proficiency, the
/// defence and health they add, the weapon multipliers, the relic extras and the set bonuses that hold.
/// </summary>
public static class EquipmentRules
{
    /// <summary>The body slots in display order: the catalogue's slots, with the ring worn twice.</summary>
    public static readonly IReadOnlyList<string> AllSlots = ["main_hand", "off_hand", "head", "body", "legs", "gloves", "boots", "ring_1", "ring_2", "charm", "cloak", "tool"];

    /// <summary>
    /// One state per set with a piece worn. Pieces count by distinct definition; the bonus holds from
    /// <see cref="ItemCatalog.PiecesForSetBonus"/> pieces while the wearer meets the set tier's requirement
    /// in the set's discipline.
    /// </summary>
    public static IReadOnlyList<SetBonusState> SetBonuses(ItemCatalog items, DisciplineSnapshot levels, IReadOnlyList<EquippedItem> equipped)
    {
        var worn = equipped.Select(e => e.DefinitionId).ToHashSet(StringComparer.Ordinal);
        var states = new List<SetBonusState>();
        foreach (var set in items.Sets)
        {
            var pieces = set.Pieces.Count(worn.Contains);
            if (pieces == 0) continue;
            var required = items.TierOf(set.Tier).RequirementLevel;
            var level = levels.Of(Enum.Parse<Discipline>(set.Discipline, true)).Level;
            var reason = pieces < ItemCatalog.PiecesForSetBonus ? $"needs {ItemCatalog.PiecesForSetBonus} pieces"
                : level < required ? $"needs {set.Discipline} {required}" : null;
            states.Add(new SetBonusState(set.Id, set.Name, set.Discipline, pieces, reason is null, set.Bonus.Stat, set.Bonus.Value, reason));
        }
        return states;
    }

    /// <summary>
    /// Sums the worn items into a profile. Defence and health add up; weapon damage and effect power
    /// are measured against the same items at the plainest grade, so rarity, relic rolls and proficiency
    /// show while a character with nothing that carries the stat keeps the bare half. Relic extras and
    /// active set bonuses are percents named as the relic modifier kinds: the scaling kinds scale the
    /// four sums, the others add to the matching percent.
    /// </summary>
    public static GearProfile Build(ItemCatalog items, RelicCatalog relics, DisciplineSettings settings, DisciplineSnapshot levels, IReadOnlyList<EquippedItem> equipped)
    {
        var plain = items.Rarities.Where(r => !r.IsRelic).MinBy(r => r.Order)!.Id;
        var effects = new List<ItemEffect>();
        var designed = new Dictionary<string, int>(StringComparer.Ordinal);
        var percents = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var worn in equipped)
        {
            // Unknown definitions give nothing, as the item views drop them too.
            if (items.Find(worn.DefinitionId) is not { } item) continue;
            var relic = worn.Roll is null ? null : relics.Find(worn.Roll.RelicId);
            var stats = items.Stats(item, worn.Rarity);
            if (relic is not null)
            {
                var rolled = RelicRules.Stats(items, relic, worn.Roll!);
                stats = rolled.Stats;
                foreach (var (id, value) in rolled.Extras) percents[id] = percents.GetValueOrDefault(id) + value;
            }
            effects.Add(Proficiency.Apply(items, settings, levels, item, worn.Rarity, stats));
            foreach (var (stat, value) in items.Stats(item, plain)) designed[stat] = designed.GetValueOrDefault(stat) + value;
        }
        var sets = SetBonuses(items, levels, equipped);
        foreach (var set in sets.Where(s => s.Active && s.Stat is not null)) percents[set.Stat!] = percents.GetValueOrDefault(set.Stat!) + set.Value;

        int Sum(string stat) => effects.Sum(e => e.EffectiveStats.GetValueOrDefault(stat));
        int Multiplier(string stat, int bare) => designed.GetValueOrDefault(stat) is > 0 and var total ? (int)((long)Sum(stat) * 1000 / total) : bare;
        int Scaled(int value, string percent) => (int)((long)value * (100 + percents.GetValueOrDefault(percent)) / 100);
        return new GearProfile(
            Scaled(Multiplier("damage", GearProfile.Bare.DamagePermille), "damage_percent"),
            Scaled(Multiplier("effectPower", GearProfile.Bare.EffectPowerPermille), "effect_power_percent"),
            Scaled(Sum("defence"), "defence_percent"),
            Scaled(Sum("health"), "health_percent"),
            percents.GetValueOrDefault("guard_gain_percent"),
            percents.GetValueOrDefault("stamina_regen_percent"),
            percents.GetValueOrDefault("focus_regen_percent"),
            percents.GetValueOrDefault("threat_percent"),
            percents.GetValueOrDefault("cooldown_reduction_percent"),
            percents.GetValueOrDefault("move_speed_percent"),
            effects,
            sets);
    }
}
