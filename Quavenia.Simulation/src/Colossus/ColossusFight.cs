/*
 * Runs a multi-phase fight against a boss with separately damaged parts, player-fed objectives and
 * one BossBrain per phase. Damage lowers a part's health and flags an advance once every part
 * hittable in the current phase is at zero. Step, called each tick, starts the clock on the first
 * tick with a living player, force-completes overdue objectives, and applies a pending advance or
 * the awakening timeout, swapping platforms and the brain. It then lets the brain attack and
 * scales those hits by objective effects. Phase changes happen only in Step, so a killing blow
 * from Damage takes effect on the next Step.
 */
using Quavenia.Simulation.Boss;
using Quavenia.Simulation.Combat;

namespace Quavenia.Simulation.Colossus;

public sealed class ColossusFight
{
    private readonly ColossusDefinition _def;
    private readonly CombatTarget _anchor;
    private readonly string _seed;
    private BossBrain _brain;
    private int _phaseIndex;
    private long _phaseStart;
    private readonly Dictionary<string, int> _health = new();
    /// <summary>
    /// Per objective: amount contributed so far, whether it is complete, and whether it was
    /// completed by the time fallback, which halves its effect.
    /// </summary>
    private readonly Dictionary<string, (int Given, bool Done, bool Fallback)> _objectives = new();
    /// <summary>
    /// LastAt of 0 means the character has never contributed, which is why Contribute stores tick 0
    /// as 1.
    /// </summary>
    private readonly Dictionary<(string, string), (int Total, long LastAt)> _given = new();
    /// <summary>
    /// Operation ids already applied by Contribute, so a resent operation returns "replay" instead
    /// of counting twice.
    /// </summary>
    private readonly HashSet<Guid> _operations = new();
    /// <summary>
    /// Stays -1 until the first Step in which any player is alive.
    /// </summary>
    private long _startedAt = -1;
    private int _terrainChanges;
    private readonly HashSet<string> _destroyed = new();
    /// <summary>
    /// Set by Damage and consumed by the next Step.
    /// </summary>
    private bool _pendingAdvance;

    public ColossusFight(ColossusDefinition definition, int players, CombatTarget anchor, string seed)
    {
        _def = definition;
        _anchor = anchor;
        _seed = seed;
        foreach (var p in definition.Parts)
            _health[p.Id] = definition.PartHealthFor(p, players);
        foreach (var o in definition.Objectives)
            _objectives[o.Id] = (0, false, false);
        // The seed gets the phase index as a suffix ("|0" here), so each phase's brain is
        // reproducible for a given seed but differs between phases.
        _brain = new BossBrain(definition.BrainFor(definition.Phases[0]), anchor, seed + "|0");
    }

    public ColossusDefinition Definition => _def;
    public ColossusPhase Phase => _def.Phases[_phaseIndex];
    public int PhaseIndex => _phaseIndex;
    public bool Completed { get; private set; }
    public BossBrain Brain => _brain;
    public int HealthOf(string partId) => _health[partId];
    public int TerrainChanges => _terrainChanges;
    public IReadOnlyCollection<string> DestroyedPlatforms => _destroyed;
    public bool ObjectiveDone(string id) => _objectives[id].Done;
    public bool ObjectiveWasFallback(string id) => _objectives[id].Fallback;
    public int ObjectiveProgress(string id) => _objectives[id].Given;

    public bool WindowOpen(long tick)
    {
        var w = Phase.Window;
        if (w is null) return false;
        // Position inside the repeating cycle since the phase began. Each cycle has a warning
        // span, then an open span. For example, with OpenEveryTicks 100, WarnTicks 20, OpenTicks
        // 30 and a 10% bonus, open is 30 + 3 = 33, so positions 20 through 52 are open.
        var inPhase = (tick - _phaseStart) % w.OpenEveryTicks;
        var open = w.OpenTicks + (w.OpenTicks * ObjectiveEffect("window_extra_percent") / 100);
        return inPhase >= w.WarnTicks && inPhase < w.WarnTicks + open;
    }

    public bool WindowWarning(long tick)
    {
        var w = Phase.Window;
        if (w is null) return false;
        var inPhase = (tick - _phaseStart) % w.OpenEveryTicks;
        return inPhase < w.WarnTicks;
    }

    private int ObjectiveEffect(string effect)
    {
        var total = 0;
        foreach (var o in _def.Objectives.Where(o => o.Effect == effect))
        {
            var (_, done, fallback) = _objectives[o.Id];
            if (done)
                total += fallback ? o.EffectPercent / 2 : o.EffectPercent;
        }
        // Effects of the same kind add up, but the sum never exceeds 30.
        return Math.Min(total, 30);
    }

    public ColossusDamageResult Damage(string partId, string attackerId, int damage, long tick)
    {
        if (damage < 1) throw new ArgumentOutOfRangeException(nameof(damage));
        if (Completed) return new ColossusDamageResult(false, "fight_over", 0, false, false);
        if (!_health.TryGetValue(partId, out var hp)) return new ColossusDamageResult(false, "no_such_part", 0, false, false);
        // Checks run in a fixed order, and each returns its own reason. No part can be hit during
        // awakening, whatever its health.
        if (Phase.Id == "awakening") return new ColossusDamageResult(false, "awakening", 0, false, false);
        if (!Phase.Hittable.Contains(partId)) return new ColossusDamageResult(false, "not_hittable_now", 0, false, false);
        if (hp <= 0) return new ColossusDamageResult(false, "part_down", 0, false, false);

        var mult = 100;
        var part = _def.Parts.Single(p => p.Id == partId);
        if (part.Kind == "head")
        {
            if (!WindowOpen(tick)) return new ColossusDamageResult(false, "outside_window", 0, false, false);
            mult = Phase.Window!.DamagePercent;
        }
        if (part.Kind == "arm")
            mult += ObjectiveEffect("armour_damage_percent");
        // mult is a percentage. The result is at least 1 and never more than the remaining health.
        // For example, 7 damage at 110 gives 7, and 1 damage at 50 rounds to 0 and is raised to 1.
        var dealt = Math.Min(hp, Math.Max(1, damage * mult / 100));
        _health[partId] = hp - dealt;
        var destroyed = _health[partId] == 0;
        var advance = false;
        // Only a blow that destroys a part can trigger the advance, and only if it leaves every
        // hittable part at zero.
        if (destroyed && Phase.Hittable.All(h => _health[h] == 0))
        {
            advance = true;
            _pendingAdvance = true;
        }
        return new ColossusDamageResult(true, null, dealt, destroyed, advance);
    }

    public ObjectiveResult Contribute(string objectiveId, string characterId, int amount, Guid operationId, long tick)
    {
        var o = _def.Objectives.FirstOrDefault(x => x.Id == objectiveId);
        if (o is null) return new ObjectiveResult(false, "no_such_objective", 0, false);
        if (operationId == Guid.Empty)
            return new ObjectiveResult(false, "operation_invalid", _objectives[objectiveId].Given, false);
        // A replay counts as success and reports the current state. It is checked before the
        // completion check, so a retry after completion still reads as replay.
        if (_operations.Contains(operationId)) return new ObjectiveResult(true, "replay", _objectives[objectiveId].Given, _objectives[objectiveId].Done);
        var cur = _objectives[objectiveId];
        if (cur.Done) return new ObjectiveResult(false, "already_complete", cur.Given, true);
        if (amount < 1 || amount > 3) return new ObjectiveResult(false, "amount_invalid", cur.Given, false);
        var key = (objectiveId, characterId);
        var mine = _given.GetValueOrDefault(key);
        // The cooldown is measured from this character's last accepted contribution to this
        // objective, and first contributions skip it.
        if (tick - mine.LastAt < o.CooldownTicks && mine.LastAt != 0)
            return new ObjectiveResult(false, "rate_limited", cur.Given, false);
        if (mine.Total + amount > o.PerCharacterCap)
            return new ObjectiveResult(false, "character_cap", cur.Given, false);

        // The id is recorded only after all checks pass, so a rejected operation can be retried
        // with the same id.
        _operations.Add(operationId);
        _given[key] = (mine.Total + amount, tick == 0 ? 1 : tick);
        // Progress is capped at Required, and the fallback flag stays false for a completion
        // earned through contributions.
        var newTotal = Math.Min(o.Required, cur.Given + amount);
        _objectives[objectiveId] = (newTotal, newTotal >= o.Required, false);
        return new ObjectiveResult(true, null, newTotal, newTotal >= o.Required);
    }

    public ColossusStepResult Step(long tick, IReadOnlyList<CombatPlayer> players, Func<string, bool> isProtected, Func<string, long> threatOf, int aliveAdds = 0)
    {
        if (_startedAt < 0 && players.Any(p => p.Alive))
        {
            _startedAt = tick;
            _phaseStart = tick;
        }
        var terrain = new List<ColossusTerrainEvent>();
        string? transitioned = null;
        if (_startedAt >= 0)
        {
            foreach (var o in _def.Objectives)
            {
                var (given, done, _) = _objectives[o.Id];
                // Counted from the fight's start, not the phase start. An unfinished objective is
                // marked done as a fallback.
                if (!done && tick - _startedAt >= o.FallbackAfterTicks)
                    _objectives[o.Id] = (given, true, true);
            }
        }
        // Awakening ends by time, not by damage.
        var timedOut = Phase.Id == "awakening" && _startedAt >= 0 && tick - _phaseStart >= Phase.DurationTicks;
        if ((_pendingAdvance || timedOut) && !Completed)
        {
            _pendingAdvance = false;
            var done = Phase;
            // Platforms destroyed by the phase that just ended are restored, each producing a
            // terrain event.
            if (done.DestroyPlatforms.Count > 0)
                foreach (var p in done.DestroyPlatforms.Where(_destroyed.Contains).ToArray())
                {
                    _destroyed.Remove(p);
                    _terrainChanges++;
                    terrain.Add(new ColossusTerrainEvent(tick, p, false));
                }
            // Leaving the last phase ends the fight, so no new brain is made.
            if (_phaseIndex == _def.Phases.Count - 1)
            {
                Completed = true;
            }
            else
            {
                _phaseIndex++;
                _phaseStart = tick;
                transitioned = Phase.Id;
                _brain = new BossBrain(_def.BrainFor(Phase), _anchor, _seed + "|" + _phaseIndex);
                // The new phase destroys its platforms, skipping any already destroyed.
                foreach (var p in Phase.DestroyPlatforms.Where(id => !_destroyed.Contains(id)))
                {
                    _destroyed.Add(p);
                    _terrainChanges++;
                    terrain.Add(new ColossusTerrainEvent(tick, p, true));
                }
            }
        }
        if (Completed)
            return new ColossusStepResult(Array.Empty<EnemyHit>(), transitioned, terrain, Array.Empty<Quavenia.Simulation.Boss.BossTransition>(), Array.Empty<BossSummonRequest>(), false, true);

        var bossStep = _brain.Step(tick, players, isProtected, threatOf, aliveAdds);
        var reduction = ObjectiveEffect("incoming_damage_reduction_percent");
        var hits = bossStep.Hits.Select(h =>
        {
            // Each hit is reduced by the percentage but stays at least 1. For example, 10 damage
            // with a 30% reduction becomes 7.
            return reduction == 0 ? h : h with { Damage = Math.Max(1, h.Damage * (100 - reduction) / 100) };
        }).ToArray();
        // True only on the tick where the cycle position equals WarnTicks, which is the first tick
        // WindowOpen reports open.
        var warning = Phase.Window is { } w && (tick - _phaseStart) % w.OpenEveryTicks == w.WarnTicks;
        return new ColossusStepResult(hits, transitioned, terrain, bossStep.Transitions, bossStep.Summons, warning, false);
    }
}
