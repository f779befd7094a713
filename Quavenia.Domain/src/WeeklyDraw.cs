namespace Quavenia.Domain;

/// <summary>One combat realm's content for the week, reproducible from its key: the condition, the weighted modifier draw, the rare biome (or none), and the calm-day picks.</summary>
public static class WeeklyDraw
{
    /// <summary>Pure over (catalogue, week, realm). An unknown realm is refused, and so is a non-combat realm, which draws no conditions.</summary>
    public static RealmWeek Draw(ConditionCatalog catalog,
                                 RealmCatalog realms,
                                 string realmId,
                                 long week)
    {
        // Both refusals throw ArgumentException before any drawing starts, so a refused call
        // consumes nothing from the stream.
        RealmDefinition realm = realms.Find(realmId) ?? throw new ArgumentException($"Unknown realm '{realmId}'.", nameof(realmId));
        if (!realm.IsCombat)
            throw new ArgumentException($"'{realmId}' is not a combat realm and draws no conditions.", nameof(realmId));
        RealmPool pool = catalog.RealmPools[realm.Id];
        // The key joins content version, realm and week. The same triple always replays the same
        // week, and bumping the content version reshuffles every realm.
        var stream = new DrawStream($"wb-week|{catalog.ContentVersion}|{realm.Id}|{week}");
        ConditionDefinition condition = catalog.Condition(pool.Conditions[stream.Weighted(pool.Conditions
                                        .Select(c => catalog.Condition(c).Weight).ToArray())]);

        var modifiers = new List<RealmModifier>();
        // The draw order is condition, modifier count, each modifier, biome, calm count, then calm
        // picks. Reordering these calls changes every later result for existing keys.
        int count = stream.Weighted(catalog.ModifierCountWeights);
        for (int slot = 0; slot < count; slot++)
        {
            // Each slot refilters against the modifiers already taken, so a pick can never repeat
            // or clash with an earlier pick or with the condition.
            RealmModifier[] candidates = catalog.Modifiers
                .Where(m => !pool.ExcludedModifiers.Contains(m.Id)
                         && modifiers.All(x => x.Id != m.Id && !catalog.ModifiersClash(x.Id, m.Id))
                         && !catalog.ConditionClashesModifier(condition.Id, m.Id))
                .ToArray();
            // If exclusions and clashes empty the pool, the week ends up with fewer modifiers than
            // the drawn count rather than failing.
            if (candidates.Length == 0) break;
            modifiers.Add(candidates[stream.Weighted(candidates.Select(m => m.Weight).ToArray())]);
        }

        // 0 is "no biome this week", then one weight per biome that is unbound or bound to this realm.
        RareBiomeDefinition[] biomes = catalog.RareBiomes
            .Where(b => b.Realm == "" || b.Realm == realm.Id)
            .ToArray();
        int choice = stream.Weighted([catalog.NoBiomeWeight, .. biomes.Select(b => b.Weight)]);
        // Choice 0 maps to no biome, so index k means biomes[k - 1]. For example, with two
        // eligible biomes, choice 2 is the second one.
        string? biome = choice == 0 ? null : biomes[choice - 1].Id;

        // The Next bound is inclusive of Maximum. With Minimum 1 and Maximum 3, Next(3) yields 0
        // to 2, giving 1 to 3 calm days.
        int calmDays = catalog.CalmDays.Minimum + stream.Next(
            catalog.CalmDays.Maximum - catalog.CalmDays.Minimum + 1);
        // Calm days are drawn without replacement from days before DoomsdayDay. More calm days
        // than that pool holds would call Next(0).
        var dayPool = Enumerable.Range(0, realms.Cycle.DoomsdayDay).ToList();
        var picks = new List<int>();
        for (int pick = 0; pick < calmDays; pick++)
        {
            int index = stream.Next(dayPool.Count);
            picks.Add(dayPool[index]);
            dayPool.RemoveAt(index);
        }
        // Picks are sorted for output only, after all draws have been taken from the stream.
        picks.Sort();

        // The outputs: threat (tier + condition + modifiers, clamped 1..5) and
        // charge (condition and modifier elite bonuses, banded).
        int threat = Math.Clamp(realm.Tier + condition.Threat + modifiers.Sum(m => m.Threat), 1, 5);
        // Charge bands as total at most -1 is low, exactly 0 is normal, and 1 or more is high. For
        // example, condition bonus 1 plus modifiers -2 gives -1, which is low.
        int charge = condition.EliteBonus + modifiers.Sum(m => m.EliteBonus);
        return new(realm.Id, week, catalog.ContentVersion, condition.Id,
                   modifiers.Select(m => m.Id).ToArray(), biome, picks, threat,
                   charge <= -1 ? "low" : charge == 0 ? "normal" : "high");
    }
}
