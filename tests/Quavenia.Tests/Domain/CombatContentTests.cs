/*
 * Exercises the combat rules against the default ability, item, relic, drop and discipline data:
 * ability unlocks and loadouts, gear profiles, relic rolls, the discipline curve and proficiency,
 * drop rolls, floor-clear timing and contribution rewards. Items and Relics come from CatalogTests
 * through the static import, and the Levels helper builds the discipline snapshot most checks pass
 * in. The expected numbers follow from the default data, so editing that data moves these results.
 */
using Quavenia.Domain;
using static Quavenia.Tests.Domain.CatalogTests;

namespace Quavenia.Tests.Domain;

public class CombatContentTests
{
    /// <summary>
    /// Loaded once and shared by every test in the class; nothing here mutates them.
    /// </summary>
    static readonly AbilityCatalog Abilities = AbilityCatalog.LoadDefault();
    static readonly DisciplineSettings Settings = DisciplineSettings.LoadDefault();

    /// <summary>
    /// Builds a snapshot with a fresh character id where only the three discipline levels vary and
    /// the other fields stay at 0 or 1. The defaults give a level-1 character in every discipline.
    /// It is internal and static, so other classes in the test assembly can call it.
    /// </summary>
    internal static DisciplineSnapshot Levels(int striker = 1, int vanguard = 1, int warden = 1) => new(Guid.NewGuid(), 1,
    [
        new(Discipline.Striker, 0, striker, 0, 0), new(Discipline.Vanguard, 0, vanguard, 0, 0), new(Discipline.Warden, 0, warden, 0, 0),
    ]);

    [Fact]
    public void D2_AbilitiesUnlockByDisciplineAndFillALoadout()
    {
        // Ironheart's healthLeft parameter is 1, lifebloom is the Warden capstone kind, and every
        // registered kind has at least one ability in the catalog.
        Assert.Equal(1, Abilities.Find("ironheart")!.Param("healthLeft"));
        Assert.Equal("capstone_warden", Abilities.Find("lifebloom")!.Kind);
        Assert.All(AbilityCatalog.Kinds.Keys, kind => Assert.Contains(Abilities.Abilities, a => a.Kind == kind));
        // The default loadout has exactly Slots entries and validates for a level-1 character, so
        // it uses only abilities unlocked at level 1.
        var defaults = LoadoutRules.Default(Abilities);
        Assert.Equal(LoadoutRules.Slots, defaults.Count);
        Assert.Null(LoadoutRules.Validate(Abilities, Levels(), defaults));
        Assert.All(Abilities.OfDiscipline(Discipline.Vanguard), a => Assert.Equal(Discipline.Vanguard, a.DisciplineValue));
        // Ironheart unlocks at Vanguard 30: level 29 leaves it out and level 30 includes it, so
        // the threshold is inclusive.
        Assert.DoesNotContain(Abilities.UnlockedFor(Levels(vanguard: 29)), a => a.Id == "ironheart");
        Assert.Contains(Abilities.UnlockedFor(Levels(vanguard: 30)), a => a.Id == "ironheart");
        // Below its unlock level an ability has 0 power permille, as ironheart at 29 shows. Scale
        // applies a permille factor: 7 × 1300 / 1000 is 9.1, expected as 9.
        Assert.Equal(1296, AbilityCatalog.PowerPermille(Abilities.Find("lunge")!, 50));
        Assert.Equal(0, AbilityCatalog.PowerPermille(Abilities.Find("ironheart")!, 29));
        Assert.Equal(9, AbilityCatalog.Scale(7, 1300));
    }

    [Theory]
    [InlineData("slots_invalid", 5, null)]
    [InlineData("ability_unknown", 6, "fireball")]
    [InlineData("ability_locked", 6, "ironheart")]
    [InlineData("ability_duplicate", 6, "lunge")]
    public void D2_LoadoutRefusals(string expected, int count, string? last)
    {
        // Builds exactly count entries: lunge first, nulls as empty slots, and last in the final
        // slot. Count 5 gives a list Validate refuses as slots_invalid; count 6 passes the length
        // check, so the refusal comes from the last entry being unknown, locked at level 1, or a
        // second lunge.
        var slots = new List<string?> { "lunge" };
        while (slots.Count < count - 1) slots.Add(null);
        if (slots.Count < count) slots.Add(last);
        // The null-forgiving operator only quiets nullability checks; the list still carries its
        // null slots into Validate.
        Assert.Equal(expected, LoadoutRules.Validate(Abilities, Levels(), slots!));
    }

    [Fact]
    public void D3_GearProfileSumsTheWornItemsAndTheSetBonus()
    {
        // Local helper giving each worn item a fresh instance id, common rarity and no relic roll
        // unless stated.
        EquippedItem Worn(string id, string slot, string rarity = "common", RelicRoll? roll = null) => new(Guid.NewGuid(), id, slot, rarity, roll);
        var plate = new[] { Worn("iron_plate_head", "head"), Worn("iron_plate_body", "body"), Worn("iron_plate_legs", "legs") };
        // Three iron plate pieces plus an iron mace at level 1 produce the full tuple below and
        // exactly one set, which is active.
        var full = EquipmentRules.Build(Items, Relics, Settings, Levels(), [.. plate, Worn("iron_mace", "main_hand")]);
        Assert.Equal((1000, 500, 15, 30, 10), (full.DamagePermille, full.EffectPowerPermille, full.Defence, full.HealthBonus, full.GuardGainPercent));
        Assert.True(Assert.Single(full.Sets).Active);
        // With the mace alone, making it uncommon and raising Vanguard to 3 lifts damage from the
        // 1000 above to 1125 permille.
        Assert.Equal(1125, EquipmentRules.Build(Items, Relics, Settings, Levels(vanguard: 3), [Worn("iron_mace", "main_hand", "uncommon")]).DamagePermille);

        // Two pieces and an untrained wielder: the set holds back and the weapon works at half.
        var partial = EquipmentRules.Build(Items, Relics, Settings, Levels(), [plate[0], plate[1], Worn("steel_mace", "main_hand")]);
        // The set entry stays in the profile while inactive and carries a reason, and the mace,
        // third in the worn list, reports Untrained.
        Assert.Equal((500, false), (partial.DamagePermille, partial.Sets[0].Active));
        Assert.NotNull(partial.Sets[0].InactiveReason);
        Assert.Equal(ProficiencyStatus.Untrained, partial.Items[2].Status);
        // Items and Sets are copied from Bare before comparing, so only the remaining fields of an
        // empty build are checked against Bare.
        Assert.Equal(GearProfile.Bare, EquipmentRules.Build(Items, Relics, Settings, Levels(), []) with { Items = GearProfile.Bare.Items, Sets = GearProfile.Bare.Sets });
    }

    [Fact]
    public void D4_RelicRollsClassifyAndScaleTheBaseItem()
    {
        var blade = Relics.Find("minebreaker")!;
        // Roll draws through the given function with a bound n; returning n - 1 gives the top of
        // each range, a perfect roll with damage 19, and 0 gives 17. Returning n itself makes Roll
        // throw InvalidOperationException.
        var top = RelicRules.Roll(blade, 1, n => n - 1);
        Assert.True(top.Perfect);
        Assert.Equal(19, RelicRules.Stats(Items, blade, top).Stats["damage"]);
        Assert.Equal(17, RelicRules.Stats(Items, blade, RelicRules.Roll(blade, 1, _ => 0)).Stats["damage"]);
        // For this relic, damage_percent 8 classifies as (false, true) with quality 750 permille,
        // while 7 fails IsValid.
        Assert.Equal((false, true), RelicRules.Classify(blade, new Dictionary<string, int> { ["damage_percent"] = 8 }));
        Assert.Equal(750, RelicRules.QualityPermille(blade, new Dictionary<string, int> { ["damage_percent"] = 8 }));
        Assert.False(RelicRules.IsValid(blade, new Dictionary<string, int> { ["damage_percent"] = 7 }));
        Assert.Throws<InvalidOperationException>(() => RelicRules.Roll(blade, 1, n => n));

        var heart = Relics.Find("colossus_heart")!;
        var roll = RelicRules.Roll(heart, 1, n => n - 1);
        // Stats can carry extras beyond the base stats: colossus_heart's top roll gives
        // threat_percent 20, and applying that roll to a different relic throws ArgumentException.
        Assert.Equal(20, RelicRules.Stats(Items, heart, roll).Extras["threat_percent"]);
        Assert.Throws<ArgumentException>(() => RelicRules.Stats(Items, blade, roll));
        var worn = new EquippedItem(Guid.NewGuid(), heart.BaseItem, "body", heart.Rarity, roll);
        // Worn on the body by a Vanguard 60 character, the extra reaches the gear profile as
        // ThreatPercent 20.
        Assert.Equal(20, EquipmentRules.Build(Items, Relics, Settings, Levels(vanguard: 60), [worn]).ThreatPercent);
    }

    [Fact]
    public void D5_DisciplineCurveSoftCapAndProficiency()
    {
        // Level 2 needs 240 experience, so 239 is still level 1. Progress at 300 reports (60,
        // 300), and 60 is 300 minus 240.
        Assert.Equal(240, Settings.ExperienceToReach(2));
        Assert.Equal((1, 2), (Settings.LevelFor(239), Settings.LevelFor(240)));
        Assert.Equal((60L, 300L), Settings.Progress(300));
        // Past ExperienceAtMaximum the level stays at 100 with 0 left for the next level, and
        // doubling HoursAtMaximum doubles ExperienceAtMaximum.
        Assert.Equal((100, 0L), (Settings.LevelFor(Settings.ExperienceAtMaximum + 5), Settings.Progress(Settings.ExperienceAtMaximum + 5).ForNextLevel));
        Assert.Throws<ArgumentOutOfRangeException>(() => Settings.LevelFor(-1));
        Assert.Equal(2 * Settings.ExperienceAtMaximum, (Settings with { HoursAtMaximum = 2 * Settings.HoursAtMaximum }).ExperienceAtMaximum);
        // The 350 equals the 200 that fits between 800 and the 1000 cap plus half of the 300
        // beyond it.
        Assert.Equal((350L, 1000L), DisciplineRules.ApplySoftCap(500, 800, new SoftCapSettings(1000, 50)));
        Assert.Equal(100, DisciplineRules.Spillover(1000, 10));
        // Vanguard credit for these contribution facts under the default event settings comes to
        // 910.
        Assert.Equal(910, DisciplineRules.ForContribution(new(Guid.NewGuid(), 1000, 0, 400, 5, 0, 0), Discipline.Vanguard, Settings.Event));
        // Others lists the two remaining disciplines in enum order.
        Assert.Equal([Discipline.Vanguard, Discipline.Warden], DisciplineRules.Others(Discipline.Striker));

        // Steel blade needs Striker 20; at Striker 10 it is Untrained and its damage of 20 becomes
        // 10, matching the 50% in the description. Five levels over the requirement give 1025
        // permille and Mastered, and the copper pickaxe carries no requirement at all.
        var effect = Proficiency.Evaluate(Items, Settings, Levels(striker: 10), Items.Find("steel_blade")!, "common");
        Assert.Equal((ProficiencyStatus.Untrained, 20, 10), (effect.Status, effect.BaseStats["damage"], effect.EffectiveStats["damage"]));
        Assert.Equal("Untrained: needs striker 20 (you have 10). Works at 50% of its effect.", Proficiency.Describe(effect));
        Assert.Equal((1025, ProficiencyStatus.Mastered), (Proficiency.EffectPermille(25, 20, Settings.Proficiency), Proficiency.StatusOf(25, 20, Settings.Proficiency)));
        Assert.Equal(ProficiencyStatus.Unrestricted, Proficiency.Evaluate(Items, Settings, Levels(), Items.Find("copper_pickaxe")!, "common").Status);
    }

    [Fact]
    public void D6_DropTablesRollDeterministicallyWithinTheirGates()
    {
        // Rolls come from the source and character ids, so an identical call returns an identical
        // list, and passing 2000 instead of 1000 doubles the gold quantity.
        var drops = DropCatalog.LoadDefault();
        Guid source = DropSources.Kill(Guid.NewGuid(), 1), character = Guid.NewGuid();
        var reach = new DropContext(1, "drowned_reach", [], [], []);
        var rolls = DropRoller.Roll(drops, Items, "drowned_reach_standard", source, character, 1000, reach);
        Assert.Equal(3, rolls.Count);
        Assert.True(rolls[0] is { Kind: "gold", Hit: true, Protected: false });
        Assert.Equal(rolls, DropRoller.Roll(drops, Items, "drowned_reach_standard", source, character, 1000, reach));
        Assert.Equal(2 * rolls[0].Quantity, DropRoller.Roll(drops, Items, "drowned_reach_standard", source, character, 2000, reach)[0].Quantity);
        // A realm gate that does not match empties the result, and a remaining hit cap of 0 turns
        // the gold hit into a miss flagged Capped.
        Assert.Empty(DropRoller.Roll(drops, Items, "drowned_reach_standard", source, character, 1000, reach with { Realm = "ember_wastes" }));
        Assert.True(DropRoller.Roll(drops, Items, "drowned_reach_standard", source, character, 1000, reach, remainingHitCap: 0)[0] is { Hit: false, Capped: true });

        Assert.Equal(3, DropRoller.Roll(drops, Items, "drowned_reach_boss", source, character, 1000, reach).Count);
        // A first clear appends a protected first_clear hit after the boss table's usual three
        // entries.
        var first = DropRoller.Roll(drops, Items, "drowned_reach_boss", source, character, 1000, reach with { FirstClear = true });
        Assert.True(first[^1] is { EntryId: "first_clear", Hit: true, Protected: true });
        Assert.Equal(3, drops.EncounterHitCapOf("add"));
        // Kill sources differ when only the second argument changes, and an unknown table or an
        // empty source id throws ArgumentException.
        Assert.NotEqual(source, DropSources.Kill(Guid.Empty, 2));
        Assert.Throws<ArgumentException>(() => DropRoller.Roll(drops, Items, "nowhere", source, character, 1000, reach));
        Assert.Throws<ArgumentException>(() => DropRoller.Roll(drops, Items, "drowned_reach_boss", Guid.Empty, character, 1000, reach));
    }

    /// <summary>
    /// The multiplier is clamped to 750–1500 permille: 2000 acts as 1500 (400000 becomes 600000)
    /// and 500 as 750 (300000). Unweighted entries ignore it. A raised chance stops at 999999, so
    /// 800000 × 1.5 never becomes certain, while an entry already at 1000000 stays there.
    /// </summary>
    [Theory]
    [InlineData(400_000, true, 2000, 600_000)]
    [InlineData(400_000, true, 500, 300_000)]
    [InlineData(400_000, false, 2000, 400_000)]
    [InlineData(800_000, true, 1500, 999_999)]
    [InlineData(1_000_000, true, 1500, 1_000_000)]
    public void D6_EffectiveChanceClampsTheMultiplierAndNeverTurnsCertain(int ppm, bool weighted, int multiplier, int expected) =>
        Assert.Equal(expected, DropRules.EffectivePpm(new DropEntry
        {
            Id = "x", Kind = "gold", Definition = "gold", Rarity = "common", ChancePpm = ppm, Weighted = weighted, Gates = new(),
        }, multiplier));

    /// <summary>
    /// From exactly on the hour the next clear is a full hour away. Thirty seconds before it a
    /// 30-second warning shows, and 61 seconds before it none does.
    /// </summary>
    [Theory]
    [InlineData("2026-03-02T14:59:30Z", "2026-03-02T15:00:00Z", 30)]
    [InlineData("2026-03-02T14:00:00Z", "2026-03-02T15:00:00Z", null)]
    [InlineData("2026-03-02T14:58:59Z", "2026-03-02T15:00:00Z", null)]
    public void D6_FloorClearsOnTheNextWholeHour(string now, string next, int? warning)
    {
        var at = DateTimeOffset.Parse(now);
        Assert.Equal((DateTimeOffset.Parse(next), warning), (FloorClearSchedule.NextClear(at), FloorClearSchedule.WarningSecondsLeft(at)));
    }

    [Fact]
    public void D7_ContributionScoresTheBestTwoPathsIntoAMultiplier()
    {
        // Player b adds 500 healing to 400 damage and ranks both paths. The multipliers fit 750
        // plus three quarters of the score, clamped to 750–1500: 500 gives 1125, 900 gives 1425,
        // and 2000 stops at 1500.
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        var scores = ContributionScoring.Score([new(a, 600, 0, 0, 0, 10, 60), new(b, 400, 500, 0, 0, 10, 60)]);
        Assert.Equal((500, 1125, "damage"), (scores[a].ScorePermille, scores[a].MultiplierPermille, string.Join(",", scores[a].BestPaths)));
        Assert.Equal((900, 1425, "healing,damage"), (scores[b].ScorePermille, scores[b].MultiplierPermille, string.Join(",", scores[b].BestPaths)));
        Assert.Equal((750, 1500), (ContributionScoring.MultiplierFor(-5), ContributionScoring.MultiplierFor(2000)));
    }

    [Theory]
    [InlineData(2, 500, 0, 0, 0, false, "none")]
    [InlineData(3, 100, 0, 0, 0, true, "combat")]
    [InlineData(3, 50, 150, 0, 0, true, "support")]
    [InlineData(3, 0, 0, 100, 0, true, "defense")]
    [InlineData(3, 0, 0, 0, 10, true, "objective")]
    [InlineData(3, 99, 99, 99, 9, false, "none")]
    public void D7_RewardEligibilityTakesTheFirstPathMet(int actions, long damage, long healing, long mitigated, int rubble, bool eligible, string category)
    {
        // Thresholds: 3 actions, 30, then 100 damage, healing and mitigation and 10 rubble. Two
        // actions fail whatever the damage, 50 damage with 150 healing counts as support, and 99s
        // everywhere meet no path.
        var policy = new EncounterRewardPolicy(3, 30, 100, 100, 100, 10);
        var facts = new ContributionFacts(Guid.NewGuid(), damage, healing, mitigated, rubble, actions, 30);
        Assert.Equal(new EligibilityDecision(eligible, category), EncounterRewardRules.Decide(facts, policy));
    }

    [Fact]
    public void D7_RewardValidationRefusesBadGroups()
    {
        // Two distinct ids pass; an empty group, a repeated id or an empty id is
        // participants_invalid, and negative damage is facts_invalid.
        ContributionFacts F(Guid id, long damage = 0) => new(id, damage, 0, 0, 0, 1, 1);
        var one = Guid.NewGuid();
        Assert.Null(EncounterRewardRules.Validate([F(one), F(Guid.NewGuid())]));
        Assert.Equal("participants_invalid", EncounterRewardRules.Validate([]));
        Assert.Equal("participants_invalid", EncounterRewardRules.Validate([F(one), F(one)]));
        Assert.Equal("participants_invalid", EncounterRewardRules.Validate([F(Guid.Empty)]));
        Assert.Equal("facts_invalid", EncounterRewardRules.Validate([F(one, -1)]));
    }
}
