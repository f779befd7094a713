/*
 * Runs the Warden's three support abilities against a snapshot of party state. Each one checks
 * identity, cooldown, target, range, line of sight and focus before changing anything. Accepted
 * results are cached per actor and operation id, so a repeated id is answered from the cache
 * before any check runs. Heals come back as HealApplied amounts and do not change party health
 * here, and Finish turns the healed total into threat. Shields are written straight into the
 * shared ShieldLedger.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavenia.Simulation.Group;

/// <summary>
/// Warden targeted heal, area heal and shield. Power scaling first, heals bounded by missing health. An accepted
/// action spends focus and starts its cooldown; a rejection consumes nothing. Healing threat is split evenly
/// across the engaged threat tables.
/// A replay returns the original result and changes nothing.
/// </summary>
public sealed class WardenActions
{
    private GroupCombatSettings _settings;
    private FocusLedger _focus;
    private ShieldLedger _shields;

    /// <summary>Accepted operations remembered per actor for replay.</summary>
    public const int RememberedOperations = 64;

    /// <summary>
    /// Cooldown end tick keyed by actor and ability name; an absent entry reads as 0, meaning
    /// ready.
    /// </summary>
    private readonly Dictionary<(string, string), long> _readyAt = new();
    private readonly Dictionary<(string actorId, Guid operation), SupportResult> _accepted = new();
    /// <summary>
    /// Order in which each actor's operation ids were accepted, used to evict the oldest cached
    /// result.
    /// </summary>
    private readonly Dictionary<string, Queue<Guid>> _order = new(StringComparer.Ordinal);

    public WardenActions(GroupCombatSettings settings, FocusLedger focus, ShieldLedger shields)
    {
        _settings = settings;
        _focus = focus;
        _shields = shields;
    }

    public long ReadyAtTick(string actorId, string ability) =>
        _readyAt.TryGetValue((actorId, ability), out var tick) ? tick : 0;

    /// <summary>Healing threat split onto every engaged threat table.</summary>
    public SupportResult Heal(GroupActor actor, Guid operationId, string targetId, IReadOnlyDictionary<string, GroupMemberState> party,
        Func<FixedVector2, FixedVector2, bool> hasLineOfSight, long tick, IReadOnlyCollection<ThreatTable>? engaged = null)
    {
        // Replay is checked before validation, so a retried accepted operation is answered even if
        // it would now fail. Rejections are never cached, so a retried rejection is evaluated
        // afresh.
        if (Replay(actor.Id, operationId) is { } cached) return cached;
        var heal = _settings.Warden.Heal;
        if (Validate(actor, operationId, "heal", tick, party) is { } rejected) return rejected;
        if (!party.TryGetValue(targetId, out var target)) return SupportResult.Reject("target_not_in_party", _focus.At(actor.Id, tick));
        if (!target.Alive) return SupportResult.Reject("target_dead", _focus.At(actor.Id, tick));
        // Indexing party[actor.Id] is safe here because Validate has already rejected actors
        // missing from the party.
        if (!VanguardActions.InRange(party[actor.Id].Center, target.Center, heal.RangePixels))
            return SupportResult.Reject("out_of_range", _focus.At(actor.Id, tick));
        if (!hasLineOfSight(party[actor.Id].Center, target.Center))
            return SupportResult.Reject("no_line_of_sight", _focus.At(actor.Id, tick));
        // Healing is capped by missing health: a scaled 28 on a target at 90/100 gives 10. A full
        // target is rejected before any focus is spent.
        var amount = Math.Min(Scaled(heal.Amount), Math.Max(0, target.MaximumHealth - target.Health));
        if (amount <= 0) return SupportResult.Reject("target_full", _focus.At(actor.Id, tick));
        // Focus is spent only after every other check has passed, so any earlier rejection leaves
        // both focus and cooldown untouched.
        if (!_focus.TrySpend(actor.Id, heal.FocusCost, tick)) return SupportResult.Reject("focus_insufficient", _focus.At(actor.Id, tick));
        _readyAt[(actor.Id, "heal")] = tick + heal.CooldownTicks;
        return Finish(actor, operationId, new[] { new HealApplied(targetId, amount) }, tick, engaged);
    }

    /// <summary>Eligible targets sorted by most missing health, then identifier.</summary>
    public SupportResult AreaHeal(GroupActor actor, Guid operationId, IReadOnlyDictionary<string, GroupMemberState> party, long tick,
        IReadOnlyCollection<ThreatTable>? engaged = null)
    {
        if (Replay(actor.Id, operationId) is { } cached) return cached;
        var area = _settings.Warden.AreaHeal;
        if (Validate(actor, operationId, "area_heal", tick, party) is { } rejected) return rejected;
        var center = party[actor.Id].Center;
        // Targets must be alive, injured and within the radius. Ties in missing health are broken
        // by ordinal identifier, so the chosen set does not depend on dictionary order.
        var heals = party.Values
            .Where(m => m.Alive && m.MaximumHealth > m.Health && VanguardActions.InRange(center, m.Center, area.RadiusPixels))
            .OrderByDescending(m => m.MaximumHealth - m.Health).ThenBy(m => m.Id, StringComparer.Ordinal)
            .Take(area.MaximumTargets)
            .Select(m => new HealApplied(m.Id, Math.Min(Scaled(area.Amount), m.MaximumHealth - m.Health)))
            .ToArray();
        // Rejecting when nobody qualifies keeps focus and cooldown from being spent on an empty
        // cast.
        if (heals.Length == 0) return SupportResult.Reject("no_valid_targets", _focus.At(actor.Id, tick));
        if (!_focus.TrySpend(actor.Id, area.FocusCost, tick)) return SupportResult.Reject("focus_insufficient", _focus.At(actor.Id, tick));
        _readyAt[(actor.Id, "area_heal")] = tick + area.CooldownTicks;
        return Finish(actor, operationId, heals, tick, engaged);
    }

    public SupportResult Shield(GroupActor actor, Guid operationId, string targetId, IReadOnlyDictionary<string, GroupMemberState> party,
        Func<FixedVector2, FixedVector2, bool> hasLineOfSight, long tick)
    {
        if (Replay(actor.Id, operationId) is { } cached) return cached;
        var shield = _settings.Warden.Shield;
        if (Validate(actor, operationId, "shield", tick, party) is { } rejected) return rejected;
        if (!party.TryGetValue(targetId, out var target)) return SupportResult.Reject("target_not_in_party", _focus.At(actor.Id, tick));
        if (!target.Alive) return SupportResult.Reject("target_dead", _focus.At(actor.Id, tick));
        if (!VanguardActions.InRange(party[actor.Id].Center, target.Center, shield.RangePixels))
            return SupportResult.Reject("out_of_range", _focus.At(actor.Id, tick));
        if (!hasLineOfSight(party[actor.Id].Center, target.Center))
            return SupportResult.Reject("no_line_of_sight", _focus.At(actor.Id, tick));
        if (!_focus.TrySpend(actor.Id, shield.FocusCost, tick)) return SupportResult.Reject("focus_insufficient", _focus.At(actor.Id, tick));
        // The shield is applied only after focus is spent, and through ShieldLedger.Apply it does
        // not shrink a stronger shield that is still live.
        _shields.Apply(targetId, Scaled(shield.Absorb), tick, tick + shield.DurationTicks);
        _readyAt[(actor.Id, "shield")] = tick + shield.CooldownTicks;
        // Shield results go straight to Remember with no heals, so shielding generates no threat.
        return Remember(actor.Id, operationId, new SupportResult(true, null, Array.Empty<HealApplied>(), _focus.At(actor.Id, tick), false));
    }

    /// <summary>
    /// Applies PowerPercent with half-up rounding and a floor of 1: 25 at 110 percent gives
    /// (2750+50)/100 = 28, and 3 at 10 percent gives 0, which is raised to 1.
    /// </summary>
    private int Scaled(int amount) => (int)Math.Max(1, ((long)amount * _settings.Warden.PowerPercent + 50) / 100);

    private SupportResult? Validate(GroupActor actor, Guid operationId, string ability, long tick,
        IReadOnlyDictionary<string, GroupMemberState> party)
    {
        // Checks run in a fixed order and the first failure wins; these early rejections report 0
        // focus rather than the actor's real focus.
        if (operationId == Guid.Empty) return SupportResult.Reject("operation_invalid", 0);
        if (actor.Role != CombatRole.Warden) return SupportResult.Reject("wrong_role", 0);
        if (!actor.Alive) return SupportResult.Reject("actor_dead", 0);
        if (!party.ContainsKey(actor.Id)) return SupportResult.Reject("not_in_party", 0);
        // An ability is ready exactly at the stored tick: with cooldown 30, a use at tick 100
        // allows the next use at tick 130.
        return tick < ReadyAtTick(actor.Id, ability) ? SupportResult.Reject("on_cooldown", _focus.At(actor.Id, tick)) : null;
    }

    private SupportResult Finish(GroupActor actor, Guid operationId, IReadOnlyList<HealApplied> heals, long tick,
        IReadOnlyCollection<ThreatTable>? engaged)
    {
        var total = heals.Sum(h => h.Amount);
        if (engaged is { Count: > 0 } && _settings.Threat.HealingThreatMilli > 0)
        {
            // Threat is scaled in thousandths and split with truncation: 90 healed at 500 milli
            // over 2 tables gives 90*500/1000/2 = 22 per table.
            var each = (long)total * _settings.Threat.HealingThreatMilli / 1000 / engaged.Count;
            foreach (var table in engaged) table.RecordThreat(actor.Id, each, operationId);
        }
        return Remember(actor.Id, operationId, new SupportResult(true, null, heals, _focus.At(actor.Id, tick), false));
    }

    private SupportResult? Replay(string actorId, Guid operationId) =>
        _accepted.TryGetValue((actorId, operationId), out var original) ? original with { IsReplay = true } : null;

    private SupportResult Remember(string actorId, Guid operationId, SupportResult result)
    {
        _accepted[(actorId, operationId)] = result;
        if (!_order.TryGetValue(actorId, out var order)) _order[actorId] = order = new Queue<Guid>();
        order.Enqueue(operationId);
        while (order.Count > RememberedOperations) _accepted.Remove((actorId, order.Dequeue()));
        return result;
    }
}
