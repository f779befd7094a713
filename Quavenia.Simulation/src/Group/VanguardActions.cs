/*
 * Tracks enemy threat, timed damage mitigation and the vanguard role's abilities, all in integer
 * arithmetic. ThreatTable credits threat per actor, ignores repeated operation ids within a
 * bounded window, applies taunts and picks a target with a switch threshold that favours the
 * current one. MitigationLedger sums unexpired reduction percentages per player under a cap, and
 * an active capstone value can raise the result. VanguardActions checks and applies shield bash,
 * taunt and brace, writing into a ThreatTable and the ledger, and caches each accepted result per
 * actor so a repeated operation id returns that result marked as a replay.
 */
using Quavenia.Protocol;

namespace Quavenia.Simulation.Group;

/// <summary>
/// The outcome of a threat change: accepted or the reason it was not, the actor's threat after it,
/// and whether the operation was a replay that changed nothing.
/// </summary>
public sealed record ThreatResult(bool Accepted, string? Reason, long ThreatAfter, bool IsReplay);

public sealed class ThreatTable
{
    /// <summary>
    /// Only the most recent 256 operation ids are kept; an id that has been evicted is credited
    /// again if it is sent once more.
    /// </summary>
    public const int RememberedOperations = 256;
    private readonly ThreatSettings _settings;
    private readonly Dictionary<string, long> _threat;
    /// <summary>
    /// The set answers lookups and the queue holds insertion order for eviction; Remember and Clear
    /// keep the two in step.
    /// </summary>
    private readonly HashSet<Guid> _operations;
    private readonly Queue<Guid> _operationOrder;
    /// <summary>
    /// The last chosen target, which SelectTarget favours when deciding whether to switch; Taunt
    /// also sets it.
    /// </summary>
    private string? _current;

    public ThreatTable(string enemyId, TargetingMode mode, ThreatSettings settings)
    {
        _settings = settings;
        EnemyId = enemyId;
        Mode = mode;
        _threat = new Dictionary<string, long>(StringComparer.Ordinal);
        _operations = new HashSet<Guid>();
        _operationOrder = new Queue<Guid>();
    }

    public string EnemyId { get; }
    public TargetingMode Mode { get; }

    public string? TauntedBy { get; private set; }

    public long TauntExpiresTick { get; private set; }

    public string? ScriptedTarget { get; set; }

    public long ThreatOf(string actorId) => _threat.GetValueOrDefault(actorId);

    public IReadOnlyDictionary<string, long> Snapshot => _threat;

    /// <summary>
    /// The expiry tick is exclusive: a taunt at tick 100 lasting 30 ticks holds through tick 129.
    /// </summary>
    public bool IsTaunted(long tick) => TauntedBy is not null && tick < TauntExpiresTick;

    public ThreatResult RecordDamage(string actorId, CombatRole role, int damage, Guid operationId, long tick, int flatThreat = 0)
    {
        if (operationId == Guid.Empty) return new(false, "operation_invalid", ThreatOf(actorId), false);
        if (damage < 0 || flatThreat < 0) return new(false, "threat_negative", ThreatOf(actorId), false);
        // A replay is reported as accepted with the actor's current threat and adds nothing; it is
        // checked only after the input checks pass.
        if (_operations.Contains(operationId)) return new(true, null, ThreatOf(actorId), true);
        // Threat per damage point in thousandths. With DamageThreatMilli 1000 and
        // VanguardMultiplierMilli 1500, a vanguard's source is 1500, so 40 damage plus flatThreat
        // 20 gives 40*1500/1000+20 = 80; the divisions truncate.
        long source = role == CombatRole.Vanguard ? _settings.DamageThreatMilli * (long)_settings.VanguardMultiplierMilli / 1000 : _settings.DamageThreatMilli;
        long credit = damage * source / 1000 + flatThreat;
        Remember(operationId);
        return new(true, null, Add(actorId, credit), false);
    }

    public ThreatResult RecordThreat(string actorId, long amount, Guid operationId)
    {
        if (operationId == Guid.Empty) return new(false, "operation_invalid", ThreatOf(actorId), false);
        if (amount < 0) return new(false, "threat_negative", ThreatOf(actorId), false);
        if (_operations.Contains(operationId)) return new(true, null, ThreatOf(actorId), true);
        Remember(operationId);
        return new(true, null, Add(actorId, amount), false);
    }

    public ThreatResult Taunt(string actorId, Guid operationId, long tick, int durationTicks)
    {
        // Scripted enemies refuse taunts before the operation id is checked, so even an empty id
        // gets taunt_immune.
        if (Mode == TargetingMode.Scripted) return new(false, "taunt_immune", ThreatOf(actorId), false);
        if (operationId == Guid.Empty) return new(false, "operation_invalid", ThreatOf(actorId), false);
        if (_operations.Contains(operationId)) return new(true, null, ThreatOf(actorId), true);
        Remember(operationId);
        TauntedBy = actorId;
        TauntExpiresTick = tick + durationTicks;
        // The taunter's threat is raised to the current maximum but never lowered; on an empty
        // table the maximum is 0.
        long top = _threat.Count == 0 ? 0 : _threat.Values.Max();
        if (top > ThreatOf(actorId)) _threat[actorId] = top;
        _current = actorId;
        return new(true, null, ThreatOf(actorId), false);
    }

    public void Remove(string actorId)
    {
        _threat.Remove(actorId);
        if (TauntedBy == actorId)
        {
            TauntedBy = null;
            TauntExpiresTick = 0;
        }

        if (_current == actorId) _current = null;
    }

    public void Clear()
    {
        _threat.Clear();
        // Forgetting the operation ids means any id seen before Clear is credited again
        // afterwards.
        _operations.Clear();
        _operationOrder.Clear();
        TauntedBy = null;
        TauntExpiresTick = 0;
        _current = null;
    }

    public string? SelectTarget(long tick, IReadOnlyCollection<string> validCandidates)
    {
        // Scripted mode ignores threat and taunts and gives null when the scripted target is unset
        // or not a valid candidate.
        if (Mode == TargetingMode.Scripted)
            return ScriptedTarget is not null && validCandidates.Contains(ScriptedTarget) ? ScriptedTarget : null;

        // The taunter wins only while it is still a valid candidate; otherwise selection falls
        // through to threat.
        if (IsTaunted(tick) && validCandidates.Contains(TauntedBy!))
            return _current = TauntedBy;

        string? best = null;
        long bestThreat = 0;
        // Because candidates are taken in ordinal order and only strictly higher threat replaces
        // the best, ties go to the smallest id and actors with zero threat are never picked.
        foreach (string id in validCandidates.OrderBy(c => c, StringComparer.Ordinal))
        {
            long threat = ThreatOf(id);
            if (threat <= bestThreat) continue;
            best = id;
            bestThreat = threat;
        }

        // With no candidate above zero threat the remembered target is cleared as well.
        if (best is null)
            return _current = null;
        if (_current is not null && validCandidates.Contains(_current))
        {
            long current = ThreatOf(_current);
            // The current target is kept unless the best exceeds it by more than SwitchPercent.
            // With SwitchPercent 110 and current threat 100, a best of 110 gives 11000 <= 11000
            // and keeps it; a best of 111 switches.
            if (current > 0 && bestThreat * 100 <= current * _settings.SwitchPercent)
                return _current;
        }

        return _current = best;
    }

    private long Add(string actorId, long amount)
    {
        // Both operands are at most MaximumThreat before the sum is clamped: with a maximum of
        // 1000, current 900 and amount 5000 gives 900+1000 = 1900, stored as 1000.
        long value = ThreatOf(actorId) + Math.Min(amount, _settings.MaximumThreat);
        return _threat[actorId] = Math.Min(value, _settings.MaximumThreat);
    }

    private void Remember(Guid operationId)
    {
        _operations.Add(operationId);
        _operationOrder.Enqueue(operationId);
        while (_operationOrder.Count > RememberedOperations) _operations.Remove(_operationOrder.Dequeue());
    }
}

public sealed class MitigationLedger
{
    private readonly int _capPercent;
    /// <summary>
    /// Keyed by player and source, so reapplying the same source replaces its percent and expiry
    /// instead of stacking.
    /// </summary>
    private readonly Dictionary<(string Player, string Source), (int Percent, long Expires)> _active;
    private readonly Dictionary<string, (int Percent, long Expires)> _capstone;

    public MitigationLedger(int capPercent)
    {
        _capPercent = capPercent;
        _active = new Dictionary<(string, string), (int, long)>();
        _capstone = new Dictionary<string, (int, long)>(StringComparer.Ordinal);
    }

    public void Apply(string playerId, string source, int percent, long expiresTick)
        => _active[(playerId, source)] = (percent, expiresTick);

    public void CapstoneOverride(string playerId, int percent, long expiresTick)
        => _capstone[playerId] = (percent, expiresTick);

    public int PercentAt(string playerId, long tick)
    {
        int total = 0;
        foreach ((var key, var value) in _active)
            if (key.Player == playerId && tick < value.Expires) total += value.Percent;
        int capped = Math.Min(total, _capPercent);
        // Unexpired entries are summed and capped, and an active capstone can lift the result
        // above the cap but never lower it. With cap 60, entries of 40 and 30 give 60; a capstone
        // of 80 gives 80, one of 50 leaves 60.
        return _capstone.TryGetValue(playerId, out var capstone) && tick < capstone.Expires ? Math.Max(capped, capstone.Percent) : capped;
    }

    public int Mitigate(string playerId, int damage, long tick)
    {
        if (damage <= 0) return 0;
        int percent = PercentAt(playerId, tick);
        // Rounds up and never returns less than 1 for positive damage: 25 damage at 60 percent
        // gives (1000+99)/100 = 10, and 1 damage at 100 percent gives 0, raised to 1.
        return (int)Math.Max(1L, ((long)damage * (100 - percent) + 99L) / 100);
    }

    public void Remove(string playerId)
    {
        foreach (var key in _active.Keys.Where(k => k.Player == playerId).ToArray()) _active.Remove(key);
    }
}

public sealed class VanguardActions
{
    /// <summary>
    /// Results are cached per actor, and only each actor's 64 most recent accepted operations are
    /// kept.
    /// </summary>
    public const int RememberedOperations = 64;
    public const string BraceSource = "vanguard_brace";
    private readonly GroupCombatSettings _settings;
    private readonly MitigationLedger _mitigation;
    private readonly Dictionary<(string Actor, string Ability), long> _readyAt;
    /// <summary>
    /// Keyed by actor and operation, whereas ThreatTable dedupes by the operation id alone.
    /// </summary>
    private readonly Dictionary<(string Actor, Guid Operation), AbilityResult> _accepted;
    private readonly Dictionary<string, Queue<Guid>> _order;

    public VanguardActions(GroupCombatSettings settings, MitigationLedger mitigation)
    {
        _settings = settings;
        _mitigation = mitigation;
        _readyAt = new Dictionary<(string, string), long>();
        _accepted = new Dictionary<(string, Guid), AbilityResult>();
        _order = new Dictionary<string, Queue<Guid>>(StringComparer.Ordinal);
    }

    public long ReadyAtTick(string actorId, string ability)
        => _readyAt.TryGetValue((actorId, ability), out long value) ? value : 0;

    public AbilityResult ShieldBash(GroupActor actor, Guid operationId, ThreatTable enemy, FixedVector2 enemyCenter, bool enemyAlive, long tick)
    {
        // The replay lookup comes first, so a repeated accepted operation returns its cached
        // result even if the actor is now dead or on cooldown; rejections are never cached and are
        // evaluated again.
        if (Replay(actor.Id, operationId) is { } cached) return cached;
        if (Validate(actor, operationId, "shield_bash", tick) is { } error) return error;
        if (!enemyAlive) return AbilityResult.Reject("target_invalid");
        ShieldBashSettings settings = _settings.Vanguard.ShieldBash;
        if (!InRange(actor.Center, enemyCenter, settings.RangePixels)) return AbilityResult.Reject("out_of_range");
        // The same operation id is deduplicated again by the enemy's table; a replay there still
        // counts as accepted here.
        ThreatResult threat = enemy.RecordDamage(actor.Id, actor.Role, settings.Damage, operationId, tick, settings.FlatThreat);
        if (!threat.Accepted) return AbilityResult.Reject(threat.Reason);
        // The cooldown is set only after success, and Validate rejects while tick is below this
        // value.
        _readyAt[(actor.Id, "shield_bash")] = tick + settings.CooldownTicks;
        return Remember(actor.Id, operationId, new(true, null, settings.Damage, threat.ThreatAfter, false));
    }

    public AbilityResult Taunt(GroupActor actor, Guid operationId, ThreatTable enemy, FixedVector2 enemyCenter, bool enemyAlive, long tick)
    {
        if (Replay(actor.Id, operationId) is { } cached) return cached;
        if (Validate(actor, operationId, "taunt", tick) is { } error) return error;
        if (!enemyAlive) return AbilityResult.Reject("target_invalid");
        // Checked before range, so a scripted enemy reports taunt_immune even when out of range.
        if (enemy.Mode == TargetingMode.Scripted) return AbilityResult.Reject("taunt_immune");
        TauntSettings settings = _settings.Vanguard.Taunt;
        if (!InRange(actor.Center, enemyCenter, settings.RangePixels)) return AbilityResult.Reject("out_of_range");
        ThreatResult threat = enemy.Taunt(actor.Id, operationId, tick, settings.DurationTicks);
        if (!threat.Accepted) return AbilityResult.Reject(threat.Reason);
        _readyAt[(actor.Id, "taunt")] = tick + settings.CooldownTicks;
        return Remember(actor.Id, operationId, new(true, null, 0, threat.ThreatAfter, false));
    }

    public AbilityResult Brace(GroupActor actor, Guid operationId, long tick)
    {
        if (Replay(actor.Id, operationId) is { } cached) return cached;
        if (Validate(actor, operationId, "brace", tick) is { } error) return error;
        BraceSettings settings = _settings.Vanguard.Brace;
        // Brace needs no target; using the fixed source replaces any earlier brace for this actor
        // rather than stacking.
        _mitigation.Apply(actor.Id, BraceSource, settings.MitigationPercent, tick + settings.DurationTicks);
        _readyAt[(actor.Id, "brace")] = tick + settings.CooldownTicks;
        return Remember(actor.Id, operationId, new(true, null, 0, 0, false));
    }

    private AbilityResult? Validate(GroupActor actor, Guid operationId, string ability, long tick)
    {
        // The order of these checks decides which reason is reported when several fail.
        if (operationId == Guid.Empty) return AbilityResult.Reject("operation_invalid");
        if (actor.Role != CombatRole.Vanguard) return AbilityResult.Reject("wrong_role");
        if (!actor.Alive) return AbilityResult.Reject("actor_dead");
        // An ability never used has ready tick 0, so any tick from 0 upward passes.
        return tick < ReadyAtTick(actor.Id, ability) ? AbilityResult.Reject("on_cooldown") : null;
    }

    private AbilityResult? Replay(string actorId, Guid operationId)
        => _accepted.TryGetValue((actorId, operationId), out AbilityResult result) ? result with { IsReplay = true } : null;

    private AbilityResult Remember(string actorId, Guid operationId, AbilityResult result)
    {
        _accepted[(actorId, operationId)] = result;
        if (!_order.TryGetValue(actorId, out Queue<Guid>? queue))
            _order[actorId] = queue = new Queue<Guid>();
        queue.Enqueue(operationId);
        while (queue.Count > RememberedOperations) _accepted.Remove((actorId, queue.Dequeue()));
        return result;
    }

    public static bool InRange(FixedVector2 from, FixedVector2 to, int rangePixels)
    {
        // Int128 keeps the squared micro-pixel distances from overflowing, and the boundary counts
        // as in range: for 2 pixels, a delta of (1,200,000, 1,600,000) squares to 4e12, equal to
        // the squared range, so it passes.
        Int128 deltaX = to.XMicroPixels - from.XMicroPixels;
        Int128 deltaY = to.YMicroPixels - from.YMicroPixels;
        Int128 range = (Int128)rangePixels * 1_000_000L;
        return deltaX * deltaX + deltaY * deltaY <= range * range;
    }
}
