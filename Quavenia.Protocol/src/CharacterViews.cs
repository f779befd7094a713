/*
 * Converts owned item instances and discipline levels into protocol messages. Detail builds one
 * item's view: it resolves the definition, rarity and optional relic, picks the stats source,
 * applies proficiency for the given levels, and counts set pieces among the worn items. Details
 * and Equipment call Detail once per item, and Equipment also builds a gear profile through
 * EquipmentRules and reduces it to a summary. The static members map discipline snapshots and
 * inspect results without using the catalogs.
 */
using Quavenia.Domain;

namespace Quavenia.Protocol;

public sealed class CharacterViews(ItemCatalog items, RelicCatalog relics, DisciplineSettings settings)
{
    public ItemDetailMessage Detail(OwnedInstance instance, DisciplineSnapshot levels, IReadOnlyList<OwnedInstance> worn)
    {
        // An unknown definition throws here, so Details filters those instances out first.
        var item = items.Find(instance.DefinitionId) ?? throw new ArgumentException($"Unknown item definition '{instance.DefinitionId}'.", nameof(instance));
        var rarity = items.RarityOf(instance.Rarity);
        var relic = instance.Roll is null ? null : relics.Find(instance.Roll.RelicId);
        // The relic roll supplies the stats only when both the roll and its relic definition
        // exist. Otherwise catalog stats are used, with the band minimum permille passed only for
        // relic rarities.
        var rolledStats = instance.Roll is null || relic is null
            ? items.Stats(item, instance.Rarity, rarity.IsRelic ? rarity.BandMinPermille : null)
            : RelicRules.Stats(items, relic, instance.Roll).Stats;
        var effect = Proficiency.Apply(items, settings, levels, item, instance.Rarity, rolledStats);
        // Each relic modifier is paired with the rolled value stored under the same id, alongside
        // that modifier's bounds.
        var modifiers = instance.Roll is null || relic is null ? Array.Empty<RelicModifierMessage>() : relic.Modifiers.Select(m => new RelicModifierMessage(m.Id, Min: m.Min, Value: instance.Roll.Values[m.Id], Max: m.Max)).ToArray();
        var name = relic is null ? items.DisplayName(item, instance.Rarity) : relic.Name;
        string? setName = null;
        var setPieces = 0;
        var setActive = false;
        if (item.SetId is not null)
        {
            // Only entries with a non-empty EquippedSlot count toward set pieces or bonuses.
            var equipped = worn.Where(w => w.EquippedSlot != "").Select(w => new EquippedItem(w.InstanceId, w.DefinitionId, w.EquippedSlot, w.Rarity, w.Roll)).ToArray();
            var bonus = EquipmentRules.SetBonuses(items, levels, equipped).FirstOrDefault(s => s.SetId == item.SetId);
            var set = items.Sets.Single(s => s.Id == item.SetId);
            setName = set.Name;
            // Distinct definition ids mean duplicate copies count once, so two identical set rings
            // plus one other piece give 2.
            setPieces = equipped.Select(e => e.DefinitionId).Distinct().Count(id => set.Pieces.Contains(id));
            // If SetBonuses returns no entry for this set, the set is reported inactive.
            setActive = bonus?.Active ?? false;
        }
        var binding = instance.Binding;
        var bind = binding.State switch
        {
            BindState.TradeWindow => "trade_window",
            BindState.Bound => "bound",
            _ => "none"
        };
        // Remaining trade time is clamped to 0 to 86,400 seconds, so an expiry 90 seconds after
        // Now gives 90 and a passed expiry gives 0.
        var seconds = binding.State == BindState.TradeWindow && binding.TradeableUntil is { } until ? (int)Math.Clamp((until - instance.Now).TotalSeconds, 0, 86_400) : 0;
        return new(
            instance.InstanceId, item.Id, name, item.Kind, item.Slot, instance.Rarity,
            rarity.IsRelic ? rarity.Name : string.IsNullOrEmpty(rarity.GradeName) ? rarity.Name : $"{rarity.Name} ({rarity.GradeName})",
            rarity.IsRelic, item.Discipline, item.Tier, effect.RequirementLevel, effect.WielderLevel,
            effect.EffectPermille, (byte)effect.Status,
            Proficiency.Describe(effect),
            effect.BaseStats.Select(s => new ItemStatMessage(s.Key, s.Value, effect.EffectiveStats[s.Key])).OrderBy(s => s.Name, StringComparer.Ordinal).ToArray(),
            modifiers,
            instance.Roll?.Perfect ?? false,
            instance.Roll?.NearTop ?? false, bind, seconds, instance.Durability, instance.MaximumDurability,
            setName, setPieces, setActive);
    }
    public ItemDetailsMessage Details(ProtocolVersion protocol, IReadOnlyList<OwnedInstance> requested, DisciplineSnapshot levels, IReadOnlyList<OwnedInstance> worn)
        => new(protocol, requested.Where(i => items.Find(i.DefinitionId) is not null).Select(i => Detail(i, levels, worn)).ToArray());
    public EquipmentStateMessage Equipment(ProtocolVersion protocol, IReadOnlyList<OwnedInstance> worn, DisciplineSnapshot levels)
    {
        var equipped = worn.Where(w => w.EquippedSlot != "").ToArray();
        // Set counts for each worn item are computed against the equipped subset only.
        var details = equipped.Select(w => new WornItemMessage(w.EquippedSlot, Detail(w, levels, equipped))).ToArray();
        var profile = EquipmentRules.Build(items, relics, settings, levels, equipped.Select(w => new EquippedItem(w.InstanceId, w.DefinitionId, w.EquippedSlot, w.Rarity, w.Roll)).ToArray());
        var sets = profile.Sets.Select(s => new SetBonusMessage(s.Name, s.PiecesEquipped, s.Active, s.Stat, s.Value, s.InactiveReason)).ToArray();
        return new(protocol, details, sets, Summary(profile));
    }
    public static GearSummaryMessage Summary(GearProfile g) => new(g.DamagePermille, g.EffectPowerPermille, g.Defence, g.HealthBonus, g.GuardGainPercent, g.StaminaRegenPercent, g.FocusRegenPercent, g.ThreatPercent, g.CooldownReductionPercent, g.MoveSpeedPercent);
    public static DisciplineStateMessage Disciplines(ProtocolVersion protocol, DisciplineSnapshot snapshot)
        => new(protocol, snapshot.CurveVersion, DisciplineList(snapshot));
    public static IReadOnlyList<DisciplineLevelMessage> DisciplineList(DisciplineSnapshot snapshot)
        => snapshot.Disciplines.OrderBy(d => (byte)d.Discipline).Select(d => new DisciplineLevelMessage(d.Discipline.ToString().ToLowerInvariant(), d.Experience, d.Level, d.IntoLevel, d.ForNextLevel)).ToArray();
    public static InspectMessage Inspect(ProtocolVersion protocol, Guid target, string displayName, DisciplineSnapshot levels, IReadOnlyList<string> loadout, IReadOnlyList<ItemDetailMessage> worn)
        => new(protocol, target, displayName, true, DisciplineList(levels), loadout, worn.Select(w => new InspectedItemMessage(w.Slot, w.Name, w.Rarity, w.RarityName, w.Perfect, w.NearTop)).ToArray());
    /// <summary>
    /// The found flag is false, the name is "Unknown" and every list is empty.
    /// </summary>
    public static InspectMessage NotFound(ProtocolVersion protocol, Guid target) => new(protocol, target, "Unknown", false, Array.Empty<DisciplineLevelMessage>(), Array.Empty<string>(), Array.Empty<InspectedItemMessage>());
}
