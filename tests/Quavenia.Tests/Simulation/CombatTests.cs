/*
 * Drives CombatArena player actions tick by tick. It checks attack acceptance, replay and
 * buffering, hit timing and damage, timeline scaling with round-half-up, dodge protection, death
 * and respawn. It also checks the cave goblin's detect, telegraph, strike and leash behaviour.
 * Positions are fixed-point micro-pixels, with 1,000,000 to a pixel.
 */
using Quavenia.Simulation;
using Quavenia.Simulation.Combat;

namespace Quavenia.Tests.Simulation;

public class CombatTests
{
    private static readonly CombatSettings Settings = CombatSettings.LoadDefault();
    /// <summary>
    /// A weapon of 20 damage at speed 1000, which LightAttackFor(1000) uses for the base timeline.
    /// </summary>
    private static readonly WeaponStats Blade = new(Guid.NewGuid(), 20, 1000);

    private static (CombatArena Arena, CombatTarget Target, FixedVector2 Attacker) Dummy()
    {
        var arena = new CombatArena(Settings);
        var target = arena.AddTrainingTarget("dummy");
        // Standing 28 px to the right of the dummy, facing it.
        return (arena, target, target.Center with { XMicroPixels = target.Center.XMicroPixels + 28_000_000 });
    }

    /// <summary>
    /// Advances the arena through from..to inclusive with the attacker held at one position, and
    /// gathers every hit.
    /// </summary>
    private static List<CombatHit> Run(CombatArena arena, FixedVector2 attacker, long from, long to)
    {
        var hits = new List<CombatHit>();
        for (var tick = from; tick <= to; tick++) hits.AddRange(arena.Advance(tick, _ => attacker));
        return hits;
    }

    [Fact]
    public void S5_CombatArena_LandsOneHitPerSwingAfterTheWindupAndChargesStaminaOnce()
    {
        var (arena, target, attacker) = Dummy();
        var operation = Guid.NewGuid();
        // Aim (-1, 0) points left toward the dummy, which lies 28 px to the attacker's left.
        var light = arena.TryStartAttack("a", operation, AttackKind.Light, -1, 0, Blade, 100);
        Assert.True(light.Accepted);
        Assert.Equal(Settings.LightAttackFor(1000), light.Timeline);
        // Resending the same operation id is reported as a replay, and stamina is charged only
        // once.
        Assert.True(arena.TryStartAttack("a", operation, AttackKind.Light, -1, 0, Blade, 101).Replay);
        Assert.Equal(Settings.Stamina.Maximum - Settings.Stamina.LightAttackCost, arena.StaminaAt("a", 100));

        var hits = Run(arena, attacker, 100, 100 + light.Timeline.TotalTicks);
        var hit = Assert.Single(hits);
        Assert.Equal((20, target.MaximumHealth - 20), (hit.Damage, hit.HealthAfter));
        // The hit may not land before the windup ends.
        Assert.True(hit.ServerTick >= 100 + light.Timeline.WindupTicks);

        // Heavy damage is the weapon damage at the heavy percent: 20 at 150 is 30.
        var heavy = arena.TryStartAttack("a", Guid.NewGuid(), AttackKind.Heavy, -1, 0, Blade, 200);
        Assert.Equal(30, Assert.Single(Run(arena, attacker, 200, 200 + heavy.Timeline.TotalTicks)).Damage);
        // Aiming away from the dummy hits nothing.
        var away = arena.TryStartAttack("a", Guid.NewGuid(), AttackKind.Light, 1, 0, Blade, 300);
        Assert.Empty(Run(arena, attacker, 300, 300 + away.Timeline.TotalTicks));
    }

    [Theory]
    [InlineData(0, 0, 20, "aim_invalid")]
    [InlineData(20000, 0, 20, "aim_invalid")]
    [InlineData(1, 0, 0, "weapon_invalid")]
    public void TryStartAttack_RefusesBadAimAndWeapons(int aimX, int aimY, int damage, string code)
    {
        var arena = new CombatArena(Settings);
        // A zero aim vector and one with a component of 20000 are both refused. So is a weapon
        // with 0 damage.
        Assert.Equal(code, arena.TryStartAttack("a", Guid.NewGuid(), AttackKind.Light, aimX, aimY, Blade with { Damage = damage }, 1).RejectionCode);
        // Guid.Empty is refused as an operation id.
        Assert.Equal("operation_invalid", arena.TryStartAttack("a", Guid.Empty, AttackKind.Light, 1, 0, Blade, 1).RejectionCode);
    }

    [Fact]
    public void TryStartAttack_RefusesAnOverlappingSwingButQueuesOneInTheInputBuffer()
    {
        var arena = new CombatArena(Settings);
        var first = arena.TryStartAttack("a", Guid.NewGuid(), AttackKind.Light, 1, 0, Blade, 10);
        var end = 10 + first.Timeline.TotalTicks;
        Assert.Equal("action_in_progress", arena.TryStartAttack("a", Guid.NewGuid(), AttackKind.Light, 1, 0, Blade, 11).RejectionCode);
        // A request made InputBufferTicks before the first swing ends is queued rather than
        // refused. It starts on the tick that swing ends.
        var buffered = arena.TryStartAttack("a", Guid.NewGuid(), AttackKind.Light, 1, 0, Blade, end - Settings.InputBufferTicks);
        Assert.True(buffered.Accepted);
        Assert.Equal(end, buffered.StartTick);
    }

    [Fact]
    public void Timelines_ScaleTheirBoundariesWithRoundHalfUp()
    {
        // 6/3/9 ticks at double speed: the boundaries 6, 9 and 18 become 3, 4.5 -> 5 and 9.
        var fast = Settings.LightAttackFor(2000);
        Assert.Equal((3, 2, 4), (fast.WindupTicks, fast.ActiveTicks, fast.RecoveryTicks));
        Assert.Equal(11, CombatTicks.DivideRoundHalfUp(21, 2));
        // Half rounds toward positive infinity: 10.5 becomes 11, but -10.5 becomes -10.
        Assert.Equal(-10, CombatTicks.DivideRoundHalfUp(-21, 2));
        // The light attack lasts 600 ms at SimulationHz.
        Assert.Equal(600, CombatTicks.ToMilliseconds(Settings.LightAttack.TotalTicks, Settings.SimulationHz));
        // A cancel point one tick before the end rounds up to the end at double speed, and is kept inside.
        Assert.True(new ActionTimeline(6, 3, 9, 17).ScaleForSpeed(2000, 1000).IsCancellable);
    }

    [Fact]
    public void Dodge_ProtectsForItsWindowAndDeathWaitsForRespawn()
    {
        var arena = new CombatArena(Settings);
        var dodge = Settings.Dodge;
        // A null result means the dodge started; refusals come back as a code string.
        Assert.Null(arena.TryStartDodge("a", -1, 100));
        Assert.False(arena.IsProtected("a", 100 + dodge.ProtectionStartTick - 1));
        Assert.True(arena.IsProtected("a", 100 + dodge.ProtectionStartTick));
        // Protection covers ProtectionStartTick up to, but not including, ProtectionStartTick +
        // ProtectionTicks.
        Assert.False(arena.IsProtected("a", 100 + dodge.ProtectionStartTick + dodge.ProtectionTicks));
        Assert.Equal("dodge_cooldown", arena.TryStartDodge("a", 1, 100 + dodge.MinimumIntervalTicks - 1));

        // Damage equal to maximum health kills. Until respawn, attacks are refused as "dead".
        var death = arena.ApplyEnemyDamage("a", Settings.Player.MaximumHealth, 200);
        Assert.True(death.Died);
        Assert.Equal("dead", arena.TryStartAttack("a", Guid.NewGuid(), AttackKind.Light, 1, 0, Blade, 201).RejectionCode);
        // Respawn fails one tick early and succeeds exactly RespawnTicks after death, with health
        // back to maximum.
        Assert.False(arena.TryRespawn("a", 200 + Settings.Player.RespawnTicks - 1));
        Assert.True(arena.TryRespawn("a", 200 + Settings.Player.RespawnTicks));
        Assert.Equal(Settings.Player.MaximumHealth, arena.HealthAt("a", 300));
    }

    /// <summary>
    /// Builds a goblin at the origin inside the development collision arena. It then steps the
    /// goblin for the given number of ticks against one player, whose position is a function of the
    /// tick.
    /// </summary>
    private static (CaveGoblin Goblin, List<GoblinTransition> Transitions, List<EnemyHit> Hits) Goblin(Func<long, FixedVector2> player, int ticks)
    {
        var settings = Settings.CaveGoblin;
        var arena = new CombatArena(Settings);
        var target = arena.AddTarget("cave_goblin_1", settings.Kind, FixedVector2.Zero, settings.HalfWidthPixels, settings.HalfHeightPixels, settings.MaximumHealth, settings.RespawnTicks);
        var goblin = new CaveGoblin(target, settings, MovementSettings.Default, MovementCollisionWorld.DevelopmentArena());
        var transitions = new List<GoblinTransition>();
        var hits = new List<EnemyHit>();
        for (var tick = 1; tick <= ticks; tick++)
        {
            var step = goblin.Step(tick, [new CombatPlayer("p", player(tick), true)], _ => false);
            transitions.AddRange(step.Transitions);
            hits.AddRange(step.Hits);
        }
        return (goblin, transitions, hits);
    }

    [Fact]
    public void S6_CaveGoblin_DetectsApproachesTelegraphsAndStrikes()
    {
        var home = Settings.CaveGoblin.HomeXPixels;
        // The player stands 60 px right of the goblin's home at y -14.
        var (_, transitions, hits) = Goblin(_ => FixedVector2.FromPixels(home + 60, -14), 150);

        Assert.Equal([GoblinState.Detect, GoblinState.Approach, GoblinState.Telegraph, GoblinState.Attack],
            transitions.Take(4).Select(t => t.To));
        // Every recorded transition must be one CaveGoblin.IsAllowed permits.
        Assert.All(transitions, t => Assert.True(CaveGoblin.IsAllowed(t.From, t.To)));
        var hit = hits.First();
        // Uses the latest telegraph at or before the first hit, so the wait is measured from the
        // telegraph that led to it.
        var telegraph = transitions.Last(t => t.To == GoblinState.Telegraph && t.ServerTick <= hit.ServerTick);
        Assert.True(hit.ServerTick >= telegraph.ServerTick + Settings.CaveGoblin.TelegraphTicks);
        Assert.Equal(Settings.CaveGoblin.AttackDamage, hit.Damage);
    }

    [Fact]
    public void CaveGoblin_GivesUpOutsideTheLeashAndWalksHome()
    {
        var home = Settings.CaveGoblin.HomeXPixels;
        // The player is seen, then steps beyond the leash before the goblin reaches it.
        var (goblin, transitions, hits) = Goblin(tick => FixedVector2.FromPixels(tick < 12 ? home + 80 : home + Settings.CaveGoblin.LeashRadiusPixels + 40, -14), 200);

        Assert.Contains(transitions, t => t.To == GoblinState.Detect);
        Assert.Equal(GoblinState.Idle, goblin.State);
        Assert.Empty(hits);
        // After 200 ticks the goblin is idle, has struck nothing and stands within 4 px of home.
        Assert.True(Math.Abs(goblin.Target.Center.XMicroPixels - goblin.Home.XMicroPixels) <= 4_000_000);
    }
}
