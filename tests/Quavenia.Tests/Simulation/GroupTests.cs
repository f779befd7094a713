/*
 * Tests a group mine run through MineRunHost. Each test builds its own host from the shared
 * settings and a party keyed by player id. Some tests submit intents and call Advance, then read
 * the encounter's room, objectives and contributions. Others cast straight through the host's
 * Runtime at chosen ticks. Submit returns null when it accepts an intent and a reason code when it
 * refuses one. Cast results carry Accepted, IsReplay, Reason and Damage.
 */
using Quavenia.Domain;
using Quavenia.Simulation.Group;

namespace Quavenia.Tests.Simulation;

public class GroupTests
{
    /// <summary>
    /// The defaults are loaded once for the whole class, and every test builds a fresh host over
    /// them.
    /// </summary>
    private static readonly GroupCombatSettings Settings = GroupCombatSettings.LoadDefault();
    /// <summary>
    /// Each tuple gives a player id and its role, and the tests index Players, Contributions and
    /// casts by these ids.
    /// </summary>
    private static readonly (string, CombatRole)[] Party = [("v", CombatRole.Vanguard), ("w", CombatRole.Warden), ("s", CombatRole.Striker)];

    [Fact]
    public void S11_MineRunHost_PartyClearsTheEntryHallWithCastsAndMovesOn()
    {
        var host = new MineRunHost(Settings, Guid.NewGuid(), Party);
        var mine = host.Encounter;
        long sequence = 0;
        var refused = false;
        // The 600-tick cap makes a stalled run end the loop and fail on the room assertion rather
        // than hang.
        while (host.Tick < 600 && mine.Room == MineRoom.EntryHall)
        {
            foreach (var (id, _) in Party)
            {
                var player = mine.Players[id];
                var goblin = mine.Goblins.FirstOrDefault(g => g.Alive);
                // Positions are in micro-pixels, so the 30_000_000 below is 30 px. When no goblin
                // is alive the gap is 0 and the player stands still.
                var gap = goblin is null ? 0 : goblin.Center.XMicroPixels - player.Center.XMicroPixels;
                // Close to 30 px of the next goblin, casting slot 1 all the way (the warden's stream).
                Assert.Null(host.Submit(id, new MineIntent(++sequence, Math.Abs(gap) > 30_000_000 ? Math.Sign(gap) : 0, false, false, 1, null)));
            }
            // One Advance runs one tick after all three intents are queued.
            host.Advance();
            // The cooldown refusals are checked only once, on the first tick that lunge's ready
            // tick lies after the current one; the flag stops the check from repeating.
            if (host.Runtime.ReadyAtTick("s", "lunge") > host.Tick && !refused)
            {
                var again = host.Runtime.Cast("s", new CastRequest(Guid.NewGuid(), "lunge", 1), host.Tick);
                Assert.Equal("on_cooldown", again.Reason);
                // An intent using slot 7 is refused with the code itself instead of null.
                Assert.Equal("intent_invalid", host.Submit("s", new MineIntent(++sequence, 0, false, false, 7, null)));
                refused = true;
            }
        }

        Assert.True(refused);
        Assert.Equal(MineRoom.Gallery, mine.Room);
        Assert.Contains("defeat_goblins", mine.CompletedObjectives);
        Assert.All(Party, p => Assert.True(mine.Contributions[p.Item1].DamageDealt > 0));
        // Credited damage must total exactly three times the configured goblin health.
        Assert.Equal(3 * Settings.Mine.EntryHall.GoblinHealth, mine.Contributions.Values.Sum(c => c.DamageDealt));
        // The striker's view lists lunge and throwing_knife in its first two slots.
        Assert.Equal(["lunge", "throwing_knife"], host.SelfViewOf("s").Slots.Take(2).Select(s => s.AbilityId));
    }

    [Fact]
    public void Cast_RefusesWhatTheCatalogLoadoutLevelOrResourceForbidAndReplaysAcceptedCasts()
    {
        // Every player is at level 1 here, so abilities gated by level are refused.
        var host = new MineRunHost(Settings, Guid.NewGuid(), Party, levelOf: (_, _) => 1);
        var runtime = host.Runtime;
        // The helper always casts at tick 1 and uses a new operation id unless one is passed.
        CastResult Cast(string id, string ability, Guid? operation = null) => runtime.Cast(id, new CastRequest(operation ?? Guid.NewGuid(), ability), 1);

        Assert.Equal("ability_unknown", Cast("v", "fireball").Reason);
        Assert.Equal("not_loaded", Cast("v", "mend").Reason);
        Assert.Equal("ability_locked", Cast("v", "guarding_stance").Reason);
        // Brace costs guard, which only taking damage builds.
        Assert.Equal("resource_insufficient", Cast("v", "brace").Reason);
        // An empty operation id is refused before anything is charged.
        Assert.Equal("operation_invalid", Cast("v", "taunt", Guid.Empty).Reason);

        var operation = Guid.NewGuid();
        // Sending the same operation again is reported as a replay, not cast a second time.
        Assert.True(Cast("w", "stream", operation).Accepted);
        Assert.True(Cast("w", "stream", operation).IsReplay);
        // Focus shows one charge of 5 from 100, and the ready tick is 1 plus the 15-tick cooldown,
        // even though the cast was sent twice.
        Assert.Equal(100 - 5, host.Encounter.Focus.At("w", 1));
        Assert.Equal(1 + 15, runtime.ReadyAtTick("w", "stream"));

        // Guard 50 decays from tick 10 at one a tick: 40 at tick 20, 30 once 10 is spent, and 25 at tick 25.
        var guard = new GuardLedger(100, 50, 30, 10);
        guard.GainFromDamage("v", 100, 0);
        Assert.True(guard.TrySpend("v", 10, 20));
        Assert.Equal(25, guard.At("v", 25));
    }

    [Fact]
    public void Pulses_ChannelAndHealOverTheirDurationThenStop()
    {
        var host = new MineRunHost(Settings, Guid.NewGuid(), Party);
        var mine = host.Encounter;
        var striker = mine.Players["s"];
        // The striker is put on the first goblin so that the whirl reaches it.
        striker.Center = mine.Goblins[0].Center;
        // Dropping the vanguard to 40 health leaves room for the full 60 of healing to show.
        mine.Players["v"].Health = 40;

        Assert.True(host.Runtime.Cast("s", new CastRequest(Guid.NewGuid(), "whirl"), 1).Accepted);
        Assert.True(host.Runtime.Cast("w", new CastRequest(Guid.NewGuid(), "renewal", 0, "v"), 1).Accepted);
        // The runtime is advanced directly, past both durations. Exact totals are asserted, so any
        // extra pulse would fail the test.
        for (var tick = 1; tick <= 400; tick++) host.Runtime.Advance(tick);

        // Whirl: six pulses of 6 damage at level 100 (x1.6, so 10) on every goblin in reach.
        Assert.Equal(60 - 6 * 10, mine.Goblins[0].Health);
        // Renewal: six pulses of 6 healing at level 100 (x1.6, so 10).
        Assert.Equal(40 + 6 * 10, mine.Players["v"].Health);
        // All six renewal pulses are credited to the warden as healing.
        Assert.Equal(60, mine.Contributions["w"].HealingDone);
    }

    [Fact]
    public void KitEffects_IronheartSavesItsBearerAndOnlyGuardingCountsAsMitigation()
    {
        // The vanguard keeps the first five default abilities and takes ironheart as the sixth.
        var loadouts = new Dictionary<string, IReadOnlyList<string>> { ["v"] = [.. MineRunHost.DefaultLoadout(CombatRole.Vanguard).Take(5), "ironheart"] };
        // The Defence of 8 is the armour that the hit below subtracts.
        var gear = new Dictionary<string, GearProfile> { ["v"] = GearProfile.Neutral with { Defence = 8 } };
        var host = new MineRunHost(Settings, Guid.NewGuid(), Party, loadouts: loadouts, gear: gear);
        var mine = host.Encounter;

        // This 25 is the guard that turns the raw 40 into 30 below.
        mine.Mitigation.Apply("v", "test", 25, 100);
        // Raw 40 is guarded to 30, then armour takes 8: 22 is lost, and only the 10 guarded counts.
        Assert.Equal((22, 0, 0, 10), mine.Effects.ResolveHit(mine.Players["v"], 40, 1));

        // Both players take the same 500 at tick 2, and only the ironheart bearer is left at 1.
        mine.Effects.ApplyDamage(mine.Players["v"], 500, 2);
        mine.Effects.ApplyDamage(mine.Players["s"], 500, 2);
        Assert.Equal((1, 0), (mine.Players["v"].Health, mine.Players["s"].Health));
    }

    [Fact]
    public void PerfectForm_RaisesTheStrikersMovementCapWhileItLasts()
    {
        // The striker carries only these two abilities.
        var loadouts = new Dictionary<string, IReadOnlyList<string>> { ["s"] = ["lunge", "perfect_form"] };
        var host = new MineRunHost(Settings, Guid.NewGuid(), [("s", CombatRole.Striker)], loadouts: loadouts);
        long sequence = 0;
        void Walk(int ticks, int moveX)
        {
            for (var i = 0; i < ticks; i++)
            {
                host.Submit("s", new MineIntent(++sequence, moveX, false, false, 0, null));
                host.Advance();
            }
        }
        // Lunge casts at the host's current tick and returns only the damage dealt.
        int Lunge() => host.Runtime.Cast("s", new CastRequest(Guid.NewGuid(), "lunge"), host.Tick).Damage;

        // 87 px walked toward the first goblin: 40 %, over the 30 % cap, so a lunge of 18 deals 25 in Perfect Form.
        Walk(30, 1);
        Assert.True(host.Runtime.Cast("s", new CastRequest(Guid.NewGuid(), "perfect_form"), host.Tick).Accepted);
        Assert.Equal(25, Lunge());
        // Its 240 ticks over, 90 px walked to and fro only reach the 30 % cap: 23.
        for (var i = 0; i < 8; i++) { Walk(15, -1); Walk(15, 1); }
        Assert.Equal(23, Lunge());
    }

    [Fact]
    public void S12_MineBotPlaythrough_CompletesTheRunWithinItsTickBudget()
    {
        // One bot is disconnected partway through the run, so the run must also cover its
        // reconnect.
        var result = MineBotPlaythrough.Run(Settings, Guid.NewGuid(), new PlaythroughOptions(Disconnect: new BotDisconnect("p4_striker", 50, 120)));

        Assert.Equal(MineOutcome.Completed, result.Encounter.Outcome);
        // The tick count must stay within the default options' budget.
        Assert.InRange(result.Ticks, 1, new PlaythroughOptions().MaximumTicks);
        Assert.True(result.Hits > 0 && result.Dodges > 0);
        // Exactly one timing sample is recorded for each tick run.
        Assert.Equal(result.Ticks, result.TickMicroseconds.Count);
        Assert.Contains(result.Encounter.Events, e => e.Kind == "reconnect" && e.Detail == "p4_striker");
    }
}
