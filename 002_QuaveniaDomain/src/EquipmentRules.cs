namespace Quavenia.Domain;

/// <summary>
/// What the worn gear adds up to. Every item goes through <see cref="Proficiency"/> first, so an
/// untrained wielder gets less of it. Damage and effect power are the worn lines against the same
/// items at the plainest crafted grade (1000 = as designed, 500 = nothing worn); defence and health
/// add up; relic extras and active set bonuses are percentages.
/// </summary>
public static class EquipmentRules
{
    /// <summary>The body slots, in display order; rings have two.</summary>
    public static readonly IReadOnlyList<string> AllSlots =
        ["main_hand", "off_hand", "head", "body", "legs", "gloves", "boots", "ring_1", "ring_2", "charm", "cloak", "tool"];

    /// <summary>
    /// Every set with a piece worn. A set is active with <see cref="ItemCatalog.PiecesForSetBonus"/>
    /// distinct pieces on and its discipline at the set tier's requirement.
    /// </summary>
    public static IReadOnlyList<SetBonusState> SetBonuses(ItemCatalog items, DisciplineSnapshot levels, IReadOnlyList<EquippedItem> equipped)
    {
        var worn = equipped.Select(e => items.Resolve(e.DefinitionId)).ToHashSet(StringComparer.Ordinal);
        return items.Sets.Where(s => s.Pieces.Any(worn.Contains)).Select(set =>
        {
            var pieces = set.Pieces.Count(worn.Contains);
            var required = items.TierOf(set.Tier).RequirementLevel;
            var level = levels.Of(Enum.Parse<Discipline>(set.Discipline, true)).Level;
            var reason = pieces < ItemCatalog.PiecesForSetBonus ? $"{pieces}/{ItemCatalog.PiecesForSetBonus} pieces"
                : level < required ? $"needs {set.Discipline} {required}" : null;
            return new SetBonusState(set.Id, set.Name, set.Discipline, pieces, reason is null, set.Bonus.Stat, set.Bonus.Value, reason);
        }).ToArray();
    }

    public static GearProfile Build(ItemCatalog items, RelicCatalog relics, DisciplineSettings settings,
        DisciplineSnapshot levels, IReadOnlyList<EquippedItem> equipped)
    {
        var plain = items.Rarities.Where(r => !r.IsRelic).MinBy(r => r.Order)!.Id;
        var percent = new Dictionary<string, int>(StringComparer.Ordinal);
        var total = new Dictionary<string, long>(StringComparer.Ordinal);
        var designedTotal = new Dictionary<string, long>(StringComparer.Ordinal);
        var effects = new List<ItemEffect>();
        foreach (var worn in equipped)
        {
            var item = items.Find(worn.DefinitionId) ?? throw new ArgumentException($"Unknown item '{worn.DefinitionId}'.", nameof(equipped));
            var rarity = items.RarityOf(worn.Rarity);
            var relic = worn.Roll is null ? null : relics.Find(worn.Roll.RelicId);
            IReadOnlyDictionary<string, int> stats;
            if (relic is null) stats = items.Stats(item, worn.Rarity, rarity.IsRelic ? rarity.BandMinPermille : null);
            else
            {
                var rolled = RelicRules.Stats(items, relic, worn.Roll!);
                stats = rolled.Stats;
                foreach (var (kind, value) in rolled.Extras) percent[kind] = percent.GetValueOrDefault(kind) + value;
            }
            var effect = Proficiency.Apply(items, settings, levels, item, worn.Rarity, stats);
            effects.Add(effect);
            var designed = items.Stats(item, plain);
            foreach (var (stat, value) in effect.EffectiveStats)
            {
                total[stat] = total.GetValueOrDefault(stat) + value;
                designedTotal[stat] = designedTotal.GetValueOrDefault(stat) + designed.GetValueOrDefault(stat);
            }
        }
        var sets = SetBonuses(items, levels, equipped);
        // A set bonus names a modifier kind without its "_percent": "guard_gain" adds to guard gain.
        foreach (var set in sets.Where(s => s.Active && s.Stat is not null))
            percent[set.Stat + "_percent"] = percent.GetValueOrDefault(set.Stat + "_percent") + set.Value;
        int Scaled(long value, string kind) => (int)(value * (100 + percent.GetValueOrDefault(kind)) / 100);
        int Ratio(string stat) => designedTotal.GetValueOrDefault(stat) is > 0 and var designed
            ? (int)(total[stat] * 1000 / designed) : 500;
        return new GearProfile(
            Scaled(Ratio("damage"), "damage_percent"),
            Scaled(Ratio("effectPower"), "effect_power_percent"),
            Scaled(total.GetValueOrDefault("defence"), "defence_percent"),
            Scaled(total.GetValueOrDefault("health"), "health_percent"),
            percent.GetValueOrDefault("guard_gain_percent"),
            percent.GetValueOrDefault("stamina_regen_percent"),
            percent.GetValueOrDefault("focus_regen_percent"),
            percent.GetValueOrDefault("threat_percent"),
            percent.GetValueOrDefault("cooldown_reduction_percent"),
            percent.GetValueOrDefault("move_speed_percent"),
            effects, sets);
    }
}
