/*
 * Checks the hostile content of combat realms. Mob catalogs must give repeatable spawn plans with
 * elites by level, and every combat realm needs a spawn plan, mini-boss and cataclysm. Catalogs
 * must refuse families and bosses that break their rules with JsonException. A boss brain must
 * follow its telegraph-then-strike order and shift phase as health falls. A colossus fight must
 * gate damage by phase and window, and cap objective contributions. The catalogs are loaded once
 * into static fields and shared by every test.
 */
using System.Text.Json;
using Quavenia.Domain;
using Quavenia.Simulation;
using Quavenia.Simulation.Boss;
using Quavenia.Simulation.Colossus;
using Quavenia.Simulation.Combat;

namespace Quavenia.Tests.Simulation;

public class BossTests
{
    private static readonly MobCatalog Mobs = MobCatalog.LoadDefault();
    private static readonly BossCatalog Bosses = BossCatalog.LoadDefault();
    private static readonly DropCatalog Drops = DropCatalog.LoadDefault();
    private static readonly RealmCatalog Realms = RealmCatalog.LoadDefault();

    [Fact]
    public void S7_MobCatalog_PlansTheSameWeekTheSameWayWithTheLevelsElites()
    {
        var rules = Mobs.Find("drowned_reach")!.Spawn;
        // Planning twice with the same realm, the same 12 and the same "high" level must give
        // equal plans, so the plan is deterministic for its inputs.
        var plan = Mobs.Plan("drowned_reach", 12, "high");

        Assert.Equal(plan, Mobs.Plan("drowned_reach", 12, "high"));
        Assert.Equal(rules.StandardSlots, plan.Count);
        Assert.Equal(rules.ElitesByLevel["high"], plan.Count(s => s.Elite));
        Assert.All(plan.Where(s => s.Elite), s => Assert.Equal(rules.EliteFamily, s.FamilyId));
        // Every mob stays inside its own stretch of the range.
        var slot = (rules.MaxX - rules.MinX) / rules.StandardSlots;
        // Each slot covers an equal integer share of the range. If MinX were 0, MaxX 100 and there
        // were 4 slots, slot 2 would span 50 to 75, and its mob's X must lie in that span.
        Assert.All(plan, s => Assert.InRange(s.X, rules.MinX + s.Slot * slot, rules.MinX + (s.Slot + 1) * slot));
        Assert.DoesNotContain(Mobs.Plan("drowned_reach", 12, "low"), s => s.Elite);
    }

    [Fact]
    public void EveryCombatRealm_HasASpawnPlanAMiniBossAndACataclysm()
    {
        foreach (var realm in Realms.Combat)
        {
            Assert.Equal(Mobs.Find(realm.Id)!.Spawn.StandardSlots, Mobs.Plan(realm.Id, 12, "normal").Count);
            Assert.NotEmpty(Bosses.MiniBossesOf(realm.Id));
            Assert.NotNull(Bosses.CataclysmOf(realm.Id));
        }
    }

    [Theory]
    [InlineData("weak_elite")]
    [InlineData("hasty_telegraph")]
    [InlineData("wrong_drop_class")]
    public void MobCatalog_RefusesFamiliesThatBreakTheRules(string fault)
    {
        var realm = Mobs.Realms[0];
        // Only the family whose role matches the fault is altered: an elite with 100 health, a
        // swarm telegraph one tick below MobCatalog.MinimumTelegraphTicks, or a swarm pointing at
        // an elite drop table. All other families are copied unchanged.
        var families = realm.Families.Select(f => (fault, f.Role) switch
        {
            ("weak_elite", "elite") => f with { MaximumHealth = 100 },
            ("hasty_telegraph", "swarm") => f with { TelegraphTicks = MobCatalog.MinimumTelegraphTicks - 1 },
            ("wrong_drop_class", "swarm") => f with { DropTable = "drowned_reach_elite" },
            _ => f,
        }).ToArray();
        // The altered realm is wrapped in a fresh one-realm catalog, so Validate judges only that
        // realm.
        var broken = new MobCatalog { SchemaVersion = 1, ContentVersion = 1, Realms = [realm with { Families = families }] };
        Assert.Throws<JsonException>(() => broken.Validate(Drops, Realms));
    }

    private static (BossBrain Brain, CombatArena Arena) Brain(BossDefinition boss)
    {
        var arena = new CombatArena(CombatSettings.LoadDefault());
        var target = arena.AddTarget(boss.Id, "boss", FixedVector2.FromPixels(0, -24), boss.HalfWidthPixels, boss.HalfHeightPixels, boss.HealthFor(1));
        return (new BossBrain(boss, target, "week-1"), arena);
    }

    /// <summary>
    /// One player at (30, -14). The boolean is passed as true.
    /// </summary>
    private static readonly CombatPlayer[] Player = [new("p", FixedVector2.FromPixels(30, -14), true)];

    [Fact]
    public void S8_BossBrain_EngagesAndStrikesOnlyAfterTheTelegraph()
    {
        var boss = Bosses.Find("bell_keeper")!;
        var (brain, _) = Brain(boss);
        var transitions = new List<BossTransition>();
        var hits = new List<EnemyHit>();
        for (var tick = 1; tick <= 300; tick++)
        {
            // The two lambdas are given as always false and always 0, so no outside condition or
            // value changes the run.
            var step = brain.Step(tick, Player, _ => false, _ => 0);
            transitions.AddRange(step.Transitions);
            hits.AddRange(step.Hits);
        }

        Assert.Equal((BossState.Idle, BossState.Engaged), (transitions[0].From, transitions[0].To));
        var telegraph = transitions.First(t => t.To == BossState.Telegraph);
        // The first telegraph may come no sooner than the first phase's GapTicks after engaging.
        Assert.True(telegraph.ServerTick - transitions[0].ServerTick >= boss.Phases[0].GapTicks);
        var active = transitions.First(t => t.To == BossState.Active);
        // The strike starts exactly the attack's TelegraphTicks after its telegraph began.
        Assert.Equal(telegraph.ServerTick + boss.Attack(telegraph.AttackId).TelegraphTicks, active.ServerTick);
        Assert.NotEmpty(hits);
        // Every hit must land on or after some transition into Active, so no damage comes during a
        // telegraph.
        Assert.All(hits, h => Assert.Contains(transitions, t => t.To == BossState.Active && h.ServerTick >= t.ServerTick));

        // The same seed plays back the same fight.
        var (again, _) = Brain(boss);
        // A second brain with the same boss and seed must replay identical transitions over the
        // same 300 ticks.
        var replay = Enumerable.Range(1, 300).SelectMany(tick => again.Step(tick, Player, _ => false, _ => 0).Transitions).ToList();
        Assert.Equal(transitions, replay);
    }

    [Fact]
    public void BossBrain_EntersALaterPhaseOnceAsHealthFalls()
    {
        var boss = Bosses.Find("undertow_king")!;
        var (brain, arena) = Brain(boss);
        brain.Step(1, Player, _ => false, _ => 0);
        // Takes 40% of maximum health, by integer division. The next step must not enter a phase
        // yet.
        arena.ApplyDamage(boss.Id, "p", brain.Target.MaximumHealth * 40 / 100, 2, Guid.NewGuid());
        Assert.Null(brain.Step(2, Player, _ => false, _ => 0).PhaseEntered);
        // A further 20% leaves about 40% health, and this step must enter "flood".
        arena.ApplyDamage(boss.Id, "p", brain.Target.MaximumHealth * 20 / 100, 3, Guid.NewGuid());
        var entered = brain.Step(3, Player, _ => false, _ => 0);
        Assert.Equal("flood", entered.PhaseEntered);
        // The flood phase summons its adds at once, within the alive cap.
        Assert.Equal("reed_crawler", Assert.Single(entered.Summons).Family);
        // With aliveAdds at 4 the brain summons nothing more.
        Assert.Empty(brain.Step(4, Player, _ => false, _ => 0, aliveAdds: 4).Summons);
        // The phase is entered once; the following step reports no new phase.
        Assert.Null(brain.Step(5, Player, _ => false, _ => 0).PhaseEntered);
    }

    [Theory]
    [InlineData("first_phase_not_full")]
    [InlineData("unknown_phase_attack")]
    [InlineData("elite_summon")]
    [InlineData("wrong_drop_class")]
    [InlineData("unknown_immunity")]
    public void BossCatalog_RefusesBossesThatBreakTheirRules(string fault)
    {
        var boss = Bosses.Find("undertow_king")!;
        // Each case breaks one rule on undertow_king. The first phase no longer starts at full
        // health. A phase names an unknown attack. A summon names brine_matriarch. The drop table
        // belongs to the mini-boss class. Any other fault name adds the immunity "sleep".
        var broken = fault switch
        {
            "first_phase_not_full" => boss with { Phases = [boss.Phases[0] with { FromHealthPercent = 90 }, boss.Phases[1]] },
            "unknown_phase_attack" => boss with { Phases = [boss.Phases[0] with { Attacks = ["nothing"] }, boss.Phases[1]] },
            "elite_summon" => boss with { Phases = [boss.Phases[0], boss.Phases[1] with { Summon = boss.Phases[1].Summon! with { Family = "brine_matriarch" } }] },
            "wrong_drop_class" => boss with { DropTable = "drowned_reach_miniboss" },
            _ => boss with { Immunities = ["sleep"] },
        };
        var catalog = new BossCatalog { SchemaVersion = 1, ContentVersion = 1, Bosses = [broken] };
        Assert.Throws<JsonException>(() => catalog.Validate(Drops, Mobs, Realms));
        // Validating the default catalog must hand back that same instance.
        Assert.Same(Bosses, Bosses.Validate(Drops, Mobs, Realms));
    }

    [Fact]
    public void S9_ColossusFight_MovesThroughItsPhasesAndOpensTheWeakPointOnItsWindow()
    {
        var colossus = ColossusCatalog.LoadDefault().Colossus;
        // The anchor target's 1000 health is a placeholder for the fight; the colossus is built
        // with 1 and seeded with "week-1".
        var anchor = new CombatArena(CombatSettings.LoadDefault()).AddTarget("colossus", "colossus", FixedVector2.FromPixels(0, -160), colossus.HalfWidthPixels, colossus.HalfHeightPixels, 1000);
        var fight = new ColossusFight(colossus, 1, anchor, "week-1");
        long tick = 1;
        // Every step reads the shared tick variable, so advancing tick moves the fight forward
        // between calls.
        ColossusStepResult Step() => fight.Step(tick, Player, _ => false, _ => 0);

        Step();
        // During awakening, damage is refused with the reason "awakening".
        Assert.Equal("awakening", fight.Damage("left_arm", "p", 100, tick).Reason);
        // Jumping by the first phase's duration lands exactly on the armour phase.
        tick += colossus.Phases[0].DurationTicks;
        var armour = Step();
        Assert.Equal("armour", armour.PhaseEntered);
        // The armour phase breaks its ledge while it lasts and restores it when it ends.
        Assert.Equal(new ColossusTerrainEvent(tick, "west_ledge", true), Assert.Single(armour.Terrain));
        Assert.Equal("not_hittable_now", fight.Damage("head", "p", 100, tick).Reason);
        // A heavy blow to the left arm does not end the phase, but the right arm then does.
        Assert.False(fight.Damage("left_arm", "p", 5000, tick).PhaseAdvanced);
        Assert.True(fight.Damage("right_arm", "p", 5000, tick).PhaseAdvanced);

        var weak = Step();
        Assert.Equal("weak_point", weak.PhaseEntered);
        // The weak point phase restores west_ledge on the same tick the armour phase ends.
        Assert.Equal(new ColossusTerrainEvent(tick, "west_ledge", false), Assert.Single(weak.Terrain));
        // The window opens after its warning and multiplies head damage by its percent.
        var window = fight.Phase.Window!;
        Assert.True(fight.WindowWarning(tick));
        // While the window is still warning, head damage is refused as outside_window.
        Assert.Equal("outside_window", fight.Damage("head", "p", 100, tick).Reason);
        tick += window.WarnTicks;
        Assert.True(fight.WindowOpen(tick));
        // Inside the window, 100 damage becomes 100 × DamagePercent / 100, with integer division.
        Assert.Equal(100 * window.DamagePercent / 100, fight.Damage("head", "p", 100, tick).Dealt);
        // The window is closed again once OpenTicks have passed since it opened.
        Assert.False(fight.WindowOpen(tick + window.OpenTicks));
    }

    [Fact]
    public void ColossusObjective_CountsEachCharacterWithinItsCapAndCooldown()
    {
        var colossus = ColossusCatalog.LoadDefault().Colossus;
        var objective = colossus.Objectives[0];
        var anchor = new CombatArena(CombatSettings.LoadDefault()).AddTarget("colossus", "colossus", FixedVector2.Zero, 100, 100, 1000);
        var fight = new ColossusFight(colossus, 1, anchor, "week-1");
        var operation = Guid.NewGuid();

        // Reusing the operation id at tick 11 reports "replay" even though the cooldown has not
        // passed. So replay is judged before rate limiting.
        Assert.True(fight.Contribute(objective.Id, "a", 1, operation, 10).Accepted);
        Assert.Equal("replay", fight.Contribute(objective.Id, "a", 1, operation, 11).Reason);
        Assert.Equal("rate_limited", fight.Contribute(objective.Id, "a", 1, Guid.NewGuid(), 11).Reason);
        // After one cooldown, adding PerCharacterCap - 1 on top of the first 1 exactly fills the
        // character's cap.
        Assert.True(fight.Contribute(objective.Id, "a", objective.PerCharacterCap - 1, Guid.NewGuid(), 10 + objective.CooldownTicks).Accepted);
        // Past a second cooldown, the extra contribution is refused for the cap rather than the
        // rate.
        Assert.Equal("character_cap", fight.Contribute(objective.Id, "a", 1, Guid.NewGuid(), 10 + 2 * objective.CooldownTicks).Reason);
        // The refused contributions add nothing, so progress equals the cap.
        Assert.Equal(objective.PerCharacterCap, fight.ObjectiveProgress(objective.Id));
    }
}
