using Quavenia.Domain;

namespace Quavenia.Simulation.Group;

/// <summary>
/// Casts the loaded abilities of one mine run. A cast names an ability of the caster's six slots; the
/// runtime refuses what the catalog, the loadout, the discipline level or the cooldown forbids, then
/// carries the ability's kind out through the class actions (Vanguard, Warden, Striker),
/// <see cref="KitEffects"/> and the encounter. An accepted cast pays its cost and starts its cooldown;
/// a rejection consumes nothing. Channels, heals over time and charged bursts pulse in
/// <see cref="Advance"/>, which also flies the thrown knives.
/// </summary>
public sealed class AbilityRuntime
{
    /// <summary>Accepted casts remembered for replay.</summary>
    public const int RememberedOperations = 256;

    private readonly BrokenMineEncounter _mine;
    private readonly AbilityCatalog _catalog;
    private readonly Func<string, Discipline, int> _levelOf;
    private readonly Dictionary<string, IReadOnlyList<string>> _loadouts = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Player, string Ability), long> _readyAt = new();
    private readonly Dictionary<Guid, CastResult> _accepted = new();
    private readonly Queue<Guid> _order = new();
    private readonly List<Pulse> _pulses = [];
    private int _operations;

    /// <summary>A scheduled effect of a cast: it fires at Next, then every Every ticks while before End.</summary>
    private sealed record Pulse(string Caster, AbilityDefinition Ability, int Power, string? Ally, int Facing, long Next, int Every, long End);

    public AbilityRuntime(BrokenMineEncounter mine, AbilityCatalog catalog, Func<string, Discipline, int> levelOf)
    {
        _mine = mine;
        _catalog = catalog;
        _levelOf = levelOf;
    }

    /// <summary>Loads a player's six slots; the kit effects read the same loadout for passives such as Ironheart.</summary>
    public void SetLoadout(string playerId, IReadOnlyList<string> slots)
    {
        _loadouts[playerId] = slots.ToArray();
        _mine.Effects.SetLoadout(playerId, slots);
    }

    /// <summary>The ability in slot 1 to 6, or null for an empty slot.</summary>
    public string? SlotAbility(string playerId, int slot) =>
        _loadouts.TryGetValue(playerId, out var slots) && slot >= 1 && slot <= slots.Count ? slots[slot - 1] : null;

    /// <summary>The tick from which the player may cast the ability again; 0 before its first cast.</summary>
    public long ReadyAtTick(string playerId, string abilityId) => _readyAt.GetValueOrDefault((playerId, abilityId));

    public CastResult Cast(string playerId, CastRequest request, long tick)
    {
        if (request.OperationId == Guid.Empty) return CastResult.Reject("operation_invalid");
        // A repeated operation returns its first result and changes nothing; only accepted casts are kept.
        if (_accepted.TryGetValue(request.OperationId, out var prior)) return prior with { IsReplay = true };
        if (!_mine.Players.TryGetValue(playerId, out var player)) return CastResult.Reject("unknown_player");
        var ability = _catalog.Find(request.AbilityId);
        if (ability is null) return CastResult.Reject("ability_unknown");
        if (!_loadouts.TryGetValue(playerId, out var slots) || !slots.Contains(ability.Id)) return CastResult.Reject("not_loaded");
        // Discipline and combat role number their members differently, so they are matched by name.
        if (ability.DisciplineValue.ToString() != player.Role.ToString()) return CastResult.Reject("wrong_role");
        var level = _levelOf(playerId, ability.DisciplineValue);
        if (level < ability.UnlockLevel) return CastResult.Reject("ability_locked");
        if (!player.Alive || !player.Connected) return CastResult.Reject("actor_dead");
        if (tick < ReadyAtTick(playerId, ability.Id)) return CastResult.Reject("on_cooldown");
        // The Warden's heals and shield spend their own focus; every other cost is paid here.
        var paysOwnFocus = ability.Kind is "targeted_heal" or "area_heal" or "shield_target";
        if (!paysOwnFocus && Balance(playerId, ability.ResourceValue, tick) < ability.Cost) return CastResult.Reject("resource_insufficient");

        var result = Perform(player, ability, AbilityCatalog.PowerPermille(ability, level), request, tick);
        if (!result.Accepted) return result;
        if (!paysOwnFocus) Spend(playerId, ability.ResourceValue, ability.Cost, tick);
        _readyAt[(playerId, ability.Id)] = tick + ability.CooldownTicks;
        _mine.RecordAction(playerId, tick);
        _accepted[request.OperationId] = result;
        _order.Enqueue(request.OperationId);
        while (_order.Count > RememberedOperations) _accepted.Remove(_order.Dequeue());
        return result;
    }

    /// <summary>One tick after the casts: knives fly, then the due pulses fire. A caster who is down or gone ends its pulses.</summary>
    public void Advance(long tick)
    {
        foreach (var hit in _mine.Striker.Advance(tick, _mine.LiveEnemies().Select(TargetOf).ToArray()))
            Deal(hit.ActorId, hit.TargetId, hit.Damage, NextOperation(), tick);
        foreach (var pulse in _pulses.Where(p => p.Next <= tick).ToArray())
        {
            _pulses.Remove(pulse);
            if (!_mine.Players.TryGetValue(pulse.Caster, out var caster) || !caster.Alive || !caster.Connected) continue;
            Fire(caster, pulse, tick);
            if (pulse.Next + pulse.Every < pulse.End) _pulses.Add(pulse with { Next = pulse.Next + pulse.Every });
        }
    }

    private CastResult Perform(MinePlayer player, AbilityDefinition ability, int power, CastRequest request, long tick)
    {
        var id = player.Id;
        var actor = _mine.Actor(id);
        var operation = request.OperationId;
        var effects = _mine.Effects;
        int P(string name) => ability.Param(name);
        // Magnitudes grow with the caster's level; percentages and durations do not.
        int Scaled(string name) => AbilityCatalog.Scale(ability.Param(name), power);
        var enemy = _mine.LiveEnemies().OrderBy(e => Math.Abs(e.XMicro - player.Center.XMicroPixels)).ThenBy(e => e.Id, StringComparer.Ordinal)
            .Cast<EnemyView?>().FirstOrDefault();
        // A caster who has never moved aims at the nearest enemy.
        var facing = request.AimX != 0 ? Math.Sign(request.AimX) : enemy is { } near && near.XMicro < player.Center.XMicroPixels ? -1 : 1;
        var inReach = enemy is { } reached && VanguardActions.InRange(player.Center, CenterOf(reached), ability.RangePixels);
        var ally = request.TargetId is { } named
            ? _mine.Players.GetValueOrDefault(named) is { Alive: true } chosen ? chosen : null
            : _mine.Players.Values.Where(p => p.Alive && p.Connected)
                .OrderBy(p => (long)p.Health * 1000 / p.MaximumHealth).ThenBy(p => p.Id, StringComparer.Ordinal).First();
        var allyInReach = ally is not null && VanguardActions.InRange(player.Center, ally.Center, ability.RangePixels);

        switch (ability.Kind)
        {
            case "melee_hit" when player.Role == CombatRole.Vanguard:
            {
                if (enemy is not { } target) return CastResult.Reject("no_target");
                var bash = _mine.Vanguard.ShieldBash(actor, operation, _mine.TableOf(target.Id), CenterOf(target), true, tick);
                return bash.Accepted ? Hit(id, target.Id, bash.Damage, operation, tick) : CastResult.Reject(bash.Reason);
            }
            case "melee_hit":
            {
                if (enemy is not { } target) return CastResult.Reject("no_target");
                var lunge = _mine.Striker.Lunge(actor, new StrikerRequest(operation, facing, 0, target.Id), TargetOf(target), tick);
                return lunge.Accepted ? Hit(id, target.Id, lunge.Hit!.Damage, operation, tick) : CastResult.Reject(lunge.Reason!);
            }
            case "taunt":
            {
                if (enemy is not { } target) return CastResult.Reject("no_target");
                var taunt = _mine.Vanguard.Taunt(actor, operation, _mine.TableOf(target.Id), CenterOf(target), true, tick);
                return taunt.Accepted ? Done(1) : CastResult.Reject(taunt.Reason);
            }
            case "self_mitigation":
            {
                var brace = _mine.Vanguard.Brace(actor, operation, tick);
                if (!brace.Accepted) return CastResult.Reject(brace.Reason);
                effects.SetMovePenalty(id, P("movePenaltyPercent"), tick + P("durationTicks"));
                return Done(1);
            }
            case "aura_mitigation":
                effects.AddAura(id, player.Center.XMicroPixels, P("radiusPixels"), P("mitigationPercent"), tick + P("durationTicks"));
                return Done(1);
            case "charge":
            {
                if (enemy is not { } target) return CastResult.Reject("no_target");
                if (!inReach) return CastResult.Reject("out_of_range");
                var result = Hit(id, target.Id, Scaled("damage"), operation, tick, P("flatThreat"));
                // The shove carries a goblin away from the caster, inside the room; the guardian is immune.
                if (BrokenMineEncounter.TryCrowdControl(target.Id, "knockback") is null && _mine.Goblin(target.Id) is { } goblin)
                {
                    var roomMin = (int)_mine.Room * 1000L * 1_000_000L;
                    var away = target.XMicro == player.Center.XMicroPixels ? facing : Math.Sign(target.XMicro - player.Center.XMicroPixels);
                    goblin.Displace(away * P("knockbackPixels") * 1_000_000L, roomMin, roomMin + MineRunHost.RoomWidthPixels * 1_000_000L);
                }
                return result;
            }
            case "group_absorb":
            {
                var members = _mine.Players.Values.Where(p => p.Alive && p.Connected && VanguardActions.InRange(player.Center, p.Center, P("radiusPixels"))).ToArray();
                foreach (var member in members) _mine.Shields.Apply(member.Id, Scaled("absorb"), tick, tick + P("durationTicks"));
                return Done(members.Length);
            }
            case "redirect":
                if (request.TargetId is null || ally is null || ally.Id == id) return CastResult.Reject("target_invalid");
                if (!allyInReach) return CastResult.Reject("out_of_range");
                effects.AddRedirect(ally.Id, id, P("redirectPercent"), tick + P("durationTicks"));
                return Done(1);
            case "survive_lethal":
                // Ironheart works while it is loaded: the kit effects save its bearer from a lethal hit.
                return CastResult.Reject("passive");
            case "capstone_vanguard":
                effects.ActivateUnbreakable(id, P("mitigationPercent"), tick + P("durationTicks"), P("knockImmune") == 1);
                return Done(1);
            case "projectile":
            {
                // The Striker's knife has one cooldown, so a cast throws one knife; it hits as it flies in Advance.
                var knife = _mine.Striker.ThrowKnife(actor, new StrikerRequest(operation, facing, 0, null), tick);
                return knife.Accepted ? Done(1) : CastResult.Reject(knife.Reason!);
            }
            case "area_melee":
                return Sweep(player, Scaled("damage"), P("radiusPixels"), tick);
            case "weak_point_hit" or "dash_strike" or "execute_hit":
            {
                if (enemy is not { } target) return CastResult.Reject("no_target");
                if (!inReach) return CastResult.Reject("out_of_range");
                var percent = ability.Kind switch
                {
                    // An open weak point takes its own percent and the strike's bonus on top.
                    "weak_point_hit" => _mine.WeakPoints.IsExposed(target.Id, tick) ? _mine.WeakPoints.PercentAt(target.Id, tick) + P("exposedBonusPercent") : 100,
                    "execute_hit" => target.Health * 100L <= (long)target.MaximumHealth * P("lowHealthPercent") ? 100 + P("bonusPercent") : 100,
                    _ => 100,
                };
                if (ability.Kind == "dash_strike") effects.GrantDodge(id, tick + P("dodgeWindowTicks"));
                return Hit(id, target.Id, Scaled("damage") * percent / 100, operation, tick);
            }
            case "reposition_buff":
                effects.GrantDamageBuff(id, P("buffPercent"), tick + P("buffTicks"));
                return Done(1);
            case "channel_spin":
                Schedule(new Pulse(id, ability, power, null, facing, tick, P("pulseEveryTicks"), tick + P("durationTicks")));
                return Done(0);
            case "capstone_striker":
                effects.ActivatePerfectForm(id, P("movementCapBonusPercent"), P("weakPointCapBonusPercent"), tick + P("durationTicks"));
                return Done(1);
            case "stream":
                // The stream is channelled until it may be cast again, ticking along the facing line.
                Schedule(new Pulse(id, ability, power, null, facing, tick, P("tickEveryTicks"), tick + ability.CooldownTicks));
                return Done(0);
            case "targeted_heal":
                return Support(id, _mine.Warden.Heal(actor, operation, request.TargetId ?? ally?.Id ?? "", _mine.PartyView(), static (_, _) => true, tick, Engaged()), tick);
            case "area_heal":
                return Support(id, _mine.Warden.AreaHeal(actor, operation, _mine.PartyView(), tick, Engaged()), tick);
            case "shield_target":
                return Support(id, _mine.Warden.Shield(actor, operation, request.TargetId ?? ally?.Id ?? "", _mine.PartyView(), static (_, _) => true, tick), tick);
            case "heal_over_time":
                if (ally is null) return CastResult.Reject("target_invalid");
                if (!allyInReach) return CastResult.Reject("out_of_range");
                Schedule(new Pulse(id, ability, power, ally.Id, facing, tick, P("pulseEveryTicks"), tick + P("pulses") * P("pulseEveryTicks")));
                return Done(1);
            case "regen_zone":
                // The bonus is that share of a second's focus regeneration, granted each second to everyone inside.
                effects.AddZone(new KitEffects.Zone("regen", id, player.Center.XMicroPixels, P("radiusPixels"), tick + P("durationTicks"))
                {
                    PulseEveryTicks = GroupCombatSettings.SimulationHz,
                    FocusPerPulse = Math.Max(1, _mine.Settings.Warden.Focus.RegenPerSecond * P("regenBonusPercent") / 100),
                });
                return Done(1);
            case "purge":
                if (ally is null) return CastResult.Reject("target_invalid");
                if (!allyInReach) return CastResult.Reject("out_of_range");
                return Done(effects.RemoveStatuses(ally.Id, P("removes"), tick));
            case "sanctuary_zone":
                effects.AddZone(new KitEffects.Zone("sanctuary", id, player.Center.XMicroPixels, P("radiusPixels"), tick + P("durationTicks"))
                {
                    MitigationPercent = P("mitigationPercent"),
                    HealPerPulse = Scaled("healPerPulse"),
                    PulseEveryTicks = P("pulseEveryTicks"),
                });
                return Done(1);
            case "line_burst":
                // The burst charges, then strikes once along the facing line.
                Schedule(new Pulse(id, ability, power, null, facing, tick + P("chargeTicks"), 1, tick + P("chargeTicks") + 1));
                return Done(0);
            case "capstone_warden":
                effects.ArmLifebloom(id, P("holdTicks"), Scaled("healAmount"));
                return Done(1);
            default:
                return CastResult.Reject("kind_unknown");
        }
    }

    private void Fire(MinePlayer caster, Pulse pulse, long tick)
    {
        var ability = pulse.Ability;
        int Scaled(string name) => AbilityCatalog.Scale(ability.Param(name), pulse.Power);
        switch (ability.Kind)
        {
            case "channel_spin":
                Sweep(caster, Scaled("damagePerPulse"), ability.Param("radiusPixels"), tick);
                return;
            case "heal_over_time":
                Heal(caster.Id, pulse.Ally!, Scaled("healPerPulse"), tick);
                return;
        }

        // Stream and line burst: ahead of the caster along its facing, within range and the line's
        // width, nearest first; a stream also reaches the allies in its way.
        var stream = ability.Kind == "stream";
        var halfWidth = ability.Param("widthPixels") * 500_000L;
        var enemies = _mine.LiveEnemies().Select(e => (e.Id, Center: CenterOf(e), Enemy: true));
        var allies = _mine.Players.Values.Where(p => stream && p.Id != caster.Id && p.Alive && p.Connected).Select(p => (p.Id, p.Center, Enemy: false));
        var line = enemies.Concat(allies)
            .Select(t => (t.Id, t.Enemy, Along: (t.Center.XMicroPixels - caster.Center.XMicroPixels) * pulse.Facing, Across: Math.Abs(t.Center.YMicroPixels - caster.Center.YMicroPixels)))
            .Where(t => t.Along >= 0 && t.Along <= ability.RangePixels * 1_000_000L && t.Across <= halfWidth)
            .OrderBy(t => t.Along).ThenBy(t => t.Id, StringComparer.Ordinal)
            .Take(ability.Param("maxTargets")).ToArray();
        // A stream's per-second cap is shared out over its ticks; each further target gets its own lower share.
        var cap = stream ? ability.Param("perTargetPerSecondCap") * ability.Param("tickEveryTicks") / GroupCombatSettings.SimulationHz : int.MaxValue;
        for (var k = 0; k < line.Length; k++)
        {
            var percent = ability.Param($"target{k + 1}Percent");
            if (line[k].Enemy) Deal(caster.Id, line[k].Id, Math.Min(cap, Scaled(stream ? "baseDamage" : "damage") * percent / 100), NextOperation(), tick);
            else Heal(caster.Id, line[k].Id, Math.Min(cap, Scaled("baseHeal") * percent / 100), tick);
        }
    }

    /// <summary>Every live enemy within the radius takes the damage, each as its own operation.</summary>
    private CastResult Sweep(MinePlayer caster, int amount, int radiusPixels, long tick)
    {
        var struck = _mine.LiveEnemies().Where(e => VanguardActions.InRange(caster.Center, CenterOf(e), radiusPixels)).ToArray();
        if (struck.Length == 0) return CastResult.Reject("no_target");
        var dealt = struck.Sum(e => Deal(caster.Id, e.Id, amount, NextOperation(), tick));
        return new CastResult(true, null, Damage: dealt, Targets: struck.Length);
    }

    private CastResult Hit(string casterId, string enemyId, int amount, Guid operation, long tick, int flatThreat = 0) =>
        new(true, null, Damage: Deal(casterId, enemyId, amount, operation, tick, flatThreat), Targets: 1);

    /// <summary>A damage buff raises every hit the caster lands; the encounter clamps it to the enemy's health.</summary>
    private int Deal(string casterId, string enemyId, int amount, Guid operation, long tick, int flatThreat = 0) =>
        _mine.DamageEnemy(enemyId, casterId, (int)((long)amount * (100 + _mine.Effects.DamageBuffPercent(casterId, tick)) / 100), operation, tick, flatThreat);

    /// <summary>Heals the target and splits the healing's threat over the enemies present.</summary>
    private void Heal(string casterId, string targetId, int amount, long tick) =>
        _mine.RecordHealingThreat(casterId, _mine.HealPlayer(casterId, targetId, amount, tick), NextOperation());

    private CastResult Support(string casterId, SupportResult support, long tick) =>
        support.Accepted
            ? new CastResult(true, null, Healing: _mine.ApplyHeals(casterId, support, tick), Targets: Math.Max(1, support.Heals.Count))
            : CastResult.Reject(support.Reason);

    private static CastResult Done(int targets) => new(true, null, Targets: targets);

    /// <summary>A caster has one pulse per ability: casting it again replaces the running one.</summary>
    private void Schedule(Pulse pulse)
    {
        _pulses.RemoveAll(p => p.Caster == pulse.Caster && p.Ability.Id == pulse.Ability.Id);
        _pulses.Add(pulse);
    }

    private IReadOnlyCollection<ThreatTable> Engaged() => _mine.LiveEnemies().Select(e => _mine.TableOf(e.Id)).ToArray();

    private FixedVector2 CenterOf(EnemyView enemy) => _mine.Goblin(enemy.Id)?.Center ?? _mine.GuardianCenter;

    /// <summary>A live enemy as the striker's knives and lunge take it.</summary>
    private StrikerTarget TargetOf(EnemyView enemy) => new(enemy.Id, CenterOf(enemy), enemy.HalfWidthPixels, enemy.HalfHeightPixels, true);

    private int Balance(string playerId, AbilityResource resource, long tick) => resource switch
    {
        AbilityResource.Stamina => _mine.Effects.Stamina.At(playerId, tick),
        AbilityResource.Guard => _mine.Effects.Guard.At(playerId, tick),
        AbilityResource.Focus => _mine.Focus.At(playerId, tick),
        _ => int.MaxValue,
    };

    private void Spend(string playerId, AbilityResource resource, int cost, long tick)
    {
        if (resource == AbilityResource.Stamina) _mine.Effects.Stamina.TrySpend(playerId, cost, tick);
        else if (resource == AbilityResource.Guard) _mine.Effects.Guard.TrySpend(playerId, cost, tick);
        else if (resource == AbilityResource.Focus) _mine.Focus.TrySpend(playerId, cost, tick);
    }

    /// <summary>
    /// Hits after the cast itself (area hits, pulses, knives) each need an operation of their own, or
    /// the encounter would take all but the first as replays; they are numbered within the run.
    /// </summary>
    private Guid NextOperation()
    {
        var bytes = _mine.RunId.ToByteArray();
        BitConverter.GetBytes(++_operations).CopyTo(bytes, 0);
        bytes[8] = (byte)'r';
        return new Guid(bytes);
    }
}
