using System.Diagnostics;

namespace Quavenia.Simulation.Group;

public static class MineBotPlaythrough
{
    /// <summary>
    /// Default party of one vanguard, one warden and three strikers, used whenever the options give
    /// no party of their own.
    /// </summary>
    public static readonly (string Id, CombatRole Role)[] Roster =
    [
        ("p1_vanguard", CombatRole.Vanguard),
        ("p2_warden", CombatRole.Warden),
        ("p3_striker", CombatRole.Striker),
        ("p4_striker", CombatRole.Striker),
        ("p5_striker", CombatRole.Striker)
    ];

    /// <summary>
    /// Runs the encounter one tick at a time until it leaves InProgress or MaximumTicks is passed.
    /// Each tick applies any disconnect plan, moves players, steps the mine, lets every non-idle
    /// player act, then applies striker hits, and records the tick's wall-clock time in
    /// microseconds.
    /// </summary>
    public static PlaythroughResult Run(GroupCombatSettings settings, Guid runId, PlaythroughOptions? options = null)
    {
        options ??= new PlaythroughOptions();
        var mine = new BrokenMineEncounter(settings, runId, options.Party ?? Roster);
        var idle = new HashSet<string>(options.IdlePlayers ?? [], StringComparer.Ordinal);
        var dodgeReady = new Dictionary<string, long>(StringComparer.Ordinal);
        var counter = 0L;
        var hits = 0;
        var dodges = 0;
        var timings = new List<double>();
        // Operation ids come from a running counter, so the ids a run uses follow only from the
        // order of calls, and the first one has 1 in its first field.
        Guid NextOperation() => new((int)++counter, 0, 0, [1, 2, 3, 4, 5, 6, 7, 8]);
        // Only non-idle strikers can dodge, with a 17-tick cooldown: a dodge at tick 10 sets
        // readiness to 27, so it refuses ticks 11 to 26 and allows tick 27.
        bool Evade(string id, long tick)
        {
            if (mine.Players[id].Role != CombatRole.Striker || idle.Contains(id)) return false;
            if (dodgeReady.TryGetValue(id, out var ready) && tick < ready) return false;
            dodgeReady[id] = tick + 17;
            dodges++;
            return true;
        }
        // Declared outside the loop so its value survives; the loop leaves it one past the last
        // tick it processed, which is why the result gets tick - 1.
        long tick;
        for (tick = 1L; tick <= options.MaximumTicks && mine.Outcome == MineOutcome.InProgress; tick++)
        {
            var started = Stopwatch.GetTimestamp();
            if (options.Disconnect is { } plan)
            {
                // The two checks are separate, so a plan whose down and up ticks are equal
                // disconnects and reconnects the player in the same tick.
                if (tick == plan.DownTick) mine.Disconnect(plan.PlayerId, tick);
                if (tick == plan.UpTick) mine.Reconnect(plan.PlayerId, tick);
            }
            var frames = new List<PlayerFrame>();
            foreach (var player in mine.Players.Values.Where(p => p.Connected && p.Alive))
            {
                var target = GoalFor(mine, player);
                var current = player.Center.XMicroPixels;
                const long maximumMovement = 3_000_000L;
                var separation = target - current;
                // Idle players stay where they are; others move at most 3,000,000 micro-pixels a
                // tick, so a gap of 10,000,000 closes by 3,000,000 per tick.
                if (!idle.Contains(player.Id)) current += Math.Clamp(separation, -maximumMovement, maximumMovement);
                var ring = mine.ActiveTelegraph;
                // True from one tick before a ring hazard turns active until just before it ends;
                // the frame carries it only for non-idle strikers.
                var lineOnlyStep = ring?.Shape is { Kind: HazardKind.Ring } && tick >= ring.ActiveStartTick - 1 && tick < ring.ActiveEndTick;
                frames.Add(new(player.Id, new(current, player.Center.YMicroPixels), lineOnlyStep && player.Role == CombatRole.Striker && !idle.Contains(player.Id)));
            }
            var result = mine.Step(tick, frames, Evade);
            hits += result.Count;
            // Acting comes after Step, so decisions use the room, health and telegraph state that
            // this tick's step produced.
            foreach (var playerId in mine.Players.Keys.Where(id => !idle.Contains(id))) Act(mine, playerId, tick, NextOperation);
            foreach (var hit in mine.Striker.Advance(tick, Targets(mine))) mine.DamageEnemy(hit.TargetId, hit.ActorId, hit.Damage, NextOperation(), tick);
            timings.Add(Stopwatch.GetElapsedTime(started).TotalMicroseconds);
        }
        return new PlaythroughResult(mine, tick - 1, hits, dodges, timings);
    }

    private static long GoalFor(BrokenMineEncounter mine, MinePlayer player)
    {
        // The player's position in key order spreads out non-tank players: in the entry hall index
        // 3 gives 100 + 30 = 130, which is 130,000,000 micro-pixels; in the gallery index 2 gives
        // 1042.
        var index = mine.Players.Keys.ToList().IndexOf(player.Id);
        var local = mine.Room switch
        {
            MineRoom.EntryHall => player.Role switch { CombatRole.Vanguard => 125, CombatRole.Warden => 60, _ => 100 + index * 10 },
            MineRoom.Gallery => 1030 + index * 6,
            _ => player.Role switch { CombatRole.Vanguard => 2260, CombatRole.Warden => 2180, _ => 2330 + index * 8 }
        };
        return local * 1_000_000L;
    }

    private static IReadOnlyList<StrikerTarget> Targets(BrokenMineEncounter mine)
    {
        // Goblins count as alive targets only while the party is in the entry hall.
        var targets = mine.Goblins.Select(g => new StrikerTarget(g.Id, g.Center, 10, 14, g.Alive && mine.Room == MineRoom.EntryHall)).ToList();
        // The guardian is only a valid target in its hall and outside the dormant, opening and
        // defeated states, so nothing damages it before it fights.
        targets.Add(new("stone_guardian", mine.GuardianCenter, 30, 40, mine.Room == MineRoom.GuardianHall && mine.Guardian is not (GuardianState.Dormant or GuardianState.Opening or GuardianState.Defeated)));
        return targets;
    }

    private static void Act(BrokenMineEncounter mine, string id, long tick, Func<Guid> op)
    {
        var player = mine.Players[id];
        if (!player.Alive || !player.Connected) return;
        var actor = mine.Actor(id);
        // In the gallery a player's whole action is clearing rubble.
        if (mine.Room == MineRoom.Gallery)
        {
            mine.ClearRubble(id, tick);
            return;
        }
        // Players do not act while the guardian is dormant or still opening.
        if (mine.Room == MineRoom.GuardianHall && mine.Guardian is GuardianState.Dormant or GuardianState.Opening) return;
        // Only live targets remain, so targets[0] is the first live goblin in list order, or else
        // the guardian.
        var targets = Targets(mine).Where(t => t.Alive).ToArray();
        switch (player.Role)
        {
            case CombatRole.Vanguard when targets.Length > 0:
            {
                // Braces only when it is the telegraph's target, taunts only in the entry hall,
                // then always tries a shield bash.
                var target = targets[0]; var table = mine.TableOf(target.Id);
                if (mine.ActiveTelegraph?.TargetId == id && mine.Vanguard.Brace(actor, op(), tick).Accepted) mine.RecordAction(id, tick);
                if (mine.Room == MineRoom.EntryHall && mine.Vanguard.Taunt(actor, op(), table, target.Center, true, tick).Accepted) mine.RecordAction(id, tick);
                // The bash's operation id is kept so that the damage it deals is recorded under
                // the same operation.
                var bashOperation = op();
                var bash = mine.Vanguard.ShieldBash(actor, bashOperation, table, target.Center, true, tick);
                if (bash.Accepted) mine.DamageEnemy(target.Id, id, bash.Damage, bashOperation, tick);
                break;
            }
            case CombatRole.Warden:
            {
                var party = mine.PartyView();
                // Under 80 percent means Health * 100 < MaximumHealth * 80, so 79 of 100 counts as
                // injured; two or more injured members trigger an area heal.
                var injured = party.Values.Where(m => m.Alive && m.Health * 100 < m.MaximumHealth * 80).ToArray();
                var tables = targets.Select(t => mine.TableOf(t.Id)).ToArray();
                if (injured.Length >= 2)
                    mine.ApplyHeals(id, mine.Warden.AreaHeal(actor, op(), party, tick, tables), tick);
                // A single heal for the lowest member under 70 percent can follow an area heal in
                // the same tick; none is cast if no one qualifies.
                var target = party.Values.Where(m => m.Alive && m.Health * 100 < m.MaximumHealth * 70).OrderBy(m => m.Health).FirstOrDefault();
                if (target.Id is not null)
                    mine.ApplyHeals(id, mine.Warden.Heal(actor, op(), target.Id, party, static (_, _) => true, tick, tables), tick);
                if (mine.ActiveTelegraph?.TargetId is { } shieldTarget
                    && party.ContainsKey(shieldTarget)
                    && mine.Warden.Shield(actor, op(), shieldTarget, party, static (_, _) => true, tick).Accepted)
                    mine.RecordAction(id, tick);
                break;
            }
            default:
            {
                if (targets.Length == 0) break;
                var target = targets[0];
                // A direction of zero, when the player stands on the target's x, becomes 1, so the
                // lunge always has a side.
                var direction = Math.Sign(target.Center.XMicroPixels - player.Center.XMicroPixels);
                var request = new StrikerRequest(op(), direction == 0 ? 1 : direction, 0, null);
                var result = mine.Striker.Lunge(actor, request, target, tick);
                // A lunge refused for range falls back to a knife throw under a fresh operation
                // id; other refusals do nothing.
                if (result.Accepted) mine.DamageEnemy(target.Id, id, result.Hit.Damage, request.OperationId, tick);
                else if (result.Reason == "out_of_range")
                    mine.Striker.ThrowKnife(actor, request with { OperationId = op() }, tick);
                break;
            }
        }
    }
}
