/*
 * Runs melee combat on an integer tick clock, with state for each attacker in a dictionary keyed
 * by id and damageable targets in a list kept sorted by id. TryStartAttack validates a request,
 * charges stamina and stores it as the attacker's current action. Advance must then run each tick
 * to respawn targets and land hits from attacks in their active phase, using InArc as the hit
 * test. Dodges, player damage, death and respawn share the same attacker records. Stamina and
 * health are not stored per tick but recomputed from the last spend or damage tick plus
 * regeneration.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Simulation.Combat;

public sealed class CombatArena
{
    /// <summary>
    /// Size of each attacker's replay window: once this many newer operations are remembered, an
    /// older operation id is forgotten and would be processed again as new.
    /// </summary>
    public const int RememberedOperationsPerAttacker = 64;
    /// <summary>
    /// Bounds each aim component before InArc multiplies aim values into Int128 products.
    /// </summary>
    public const int MaximumAimComponent = 10_000;
    private readonly CombatSettings _settings;
    /// <summary>
    /// Created lazily by attack, dodge, damage or restore calls; ids that were never seen read as
    /// alive, at full health and with full stamina.
    /// </summary>
    private readonly Dictionary<string, AttackerState> _attackers = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept sorted by ordinal id so Advance visits targets in a fixed order, which decides who is
    /// hit first when the target cap per action is reached.
    /// </summary>
    private readonly List<CombatTarget> _targets = [];
    /// <summary>
    /// Stores whatever Validate returns, so every later read of settings goes through that call.
    /// </summary>
    public CombatArena(CombatSettings settings) => _settings = (settings ?? throw new ArgumentNullException(nameof(settings))).Validate();
    public IReadOnlyList<CombatTarget> Targets => _targets;
    /// <summary>
    /// Ids are compared ordinally for duplicates, and a size or health error is reported under the
    /// maximumHealth parameter name. Without respawnTicks the training target's respawn delay is
    /// used.
    /// </summary>
    public CombatTarget AddTarget(string id, string kind, FixedVector2 center, int halfWidthPixels, int halfHeightPixels, int maximumHealth, int? respawnTicks = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id); ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        if (_targets.Any(target => target.Id == id)) throw new ArgumentException($"Target {id} already exists.", nameof(id));
        if (halfWidthPixels < 1 || halfHeightPixels < 1 || maximumHealth < 1) throw new ArgumentOutOfRangeException(nameof(maximumHealth), "Target size and health must be positive.");
        var target = new CombatTarget(id, kind, center, halfWidthPixels, halfHeightPixels, maximumHealth, respawnTicks ?? _settings.TrainingTarget.RespawnTicks);
        // Re-sorting after every add keeps the ordering rule of _targets in place.
        _targets.Add(target); _targets.Sort((left, right) => string.CompareOrdinal(left.Id, right.Id)); return target;
    }
    public CombatSettings Settings => _settings;
    public CombatTarget AddTrainingTarget(string id)
    {
        var definition = _settings.TrainingTarget;
        return AddTarget(id, definition.Kind, FixedVector2.FromPixels(definition.XPixels, definition.YPixels), definition.HalfWidthPixels, definition.HalfHeightPixels, definition.MaximumHealth);
    }

    /// <summary>
    /// Returns an AttackStart for both success and rejection, and records either outcome under the
    /// operation id so a retried request gets the same answer back.
    /// </summary>
    public AttackStart TryStartAttack(string attackerId, Guid operationId, AttackKind kind, int aimX, int aimY, WeaponStats weapon, long startTick)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(attackerId);
        // Rejected before any attacker state is created or remembered, so an empty id is never
        // cached.
        if (operationId == Guid.Empty) return Reject("operation_invalid");
        var attacker = _attackers.TryGetValue(attackerId, out var existing) ? existing : null;
        // A repeated operation id returns the stored result marked as a replay, even if the other
        // arguments now differ.
        if (attacker is not null && attacker.RecentOperations.TryGetValue(operationId, out var prior)) return prior with { Replay = true };
        attacker ??= _attackers[attackerId] = new AttackerState();
        AttackStart result;
        // Checks run in a fixed order, and the first failing check supplies the rejection code.
        // The aim components are widened to long before Math.Abs so int.MinValue cannot overflow,
        // and a zero aim vector has no direction.
        if (!Enum.IsDefined(kind)) result = Reject("attack_kind_invalid");
        else if (Math.Abs((long)aimX) > MaximumAimComponent || Math.Abs((long)aimY) > MaximumAimComponent || (aimX == 0 && aimY == 0)) result = Reject("aim_invalid");
        else if (weapon is null) result = Reject("weapon_required");
        else if (weapon.Damage is < 1 or > 10000 || weapon.SpeedMilli is < 250 or > 10000) result = Reject("weapon_invalid");
        else if (!attacker.IsAliveAt(startTick)) result = Reject("dead");
        else if (attacker.IsDodging(startTick, _settings.Dodge)) result = Reject("dodging");
        else
        {
            var active = attacker.Current;
            // Input buffer: an attack that is still running blocks a new one unless the new
            // request falls within InputBufferTicks of its end. With start 100, 20 total ticks and
            // a buffer of 5, a request at 116 (4 ticks left) is accepted, a request at 110 is
            // rejected, and so is any request earlier than 100.
            if (active is not null && startTick - active.StartTick < active.Timeline.TotalTicks && (startTick < active.StartTick || active.StartTick + active.Timeline.TotalTicks - startTick > _settings.InputBufferTicks)) result = Reject("action_in_progress");
            else if ((kind == AttackKind.Heavy && attacker.StaminaAt(startTick, _settings) < _settings.Stamina.HeavyAttackCost) || kind == AttackKind.Light && attacker.StaminaAt(startTick, _settings) < _settings.Stamina.LightAttackCost) result = Reject("stamina_insufficient");
            else
            {
                // A buffered attack is moved to start exactly when the running one ends, so the
                // stamina spend and the timeline use that later tick.
                if (active is not null && startTick - active.StartTick < active.Timeline.TotalTicks) startTick = active.StartTick + active.Timeline.TotalTicks;
                // Any kind other than Heavy pays the light cost here and takes the light timeline,
                // damage and arc below.
                attacker.Spend(kind == AttackKind.Heavy ? _settings.Stamina.HeavyAttackCost : _settings.Stamina.LightAttackCost, startTick, _settings);
                var timeline = kind == AttackKind.Light ? _settings.LightAttackFor(weapon.SpeedMilli) : _settings.HeavyAttackFor(weapon.SpeedMilli);
                // Heavy damage is the weapon damage scaled by HeavyDamagePercent, divided through
                // CombatTicks.DivideRoundHalfUp and floored at 1; for example 20 damage at 150
                // percent gives 30.
                var damage = kind == AttackKind.Light ? weapon.Damage : Math.Max(1, (int)CombatTicks.DivideRoundHalfUp((long)weapon.Damage * _settings.Weapon.HeavyDamagePercent, 100));
                var arc = kind == AttackKind.Light ? _settings.Weapon.LightArc : _settings.Weapon.HeavyArc;
                // Replaces any finished or overtaken action, which also starts a new empty
                // HitTargets set.
                attacker.Current = new(operationId, kind, aimX, aimY, startTick, timeline, damage, arc);
                result = new(operationId, true, null, kind, aimX, aimY, startTick, timeline);
            }
        }
        attacker.Remember(operationId, result); return result;

        // Captures the caller's arguments so a rejection echoes exactly what was requested.
        AttackStart Reject(string code) => new(operationId, false, code, kind, aimX, aimY, startTick, null);
    }

    /// <summary>
    /// Called once per server tick. attackerCenter returns the attacker's current position, or null
    /// when none exists, and in that case the attack is dropped. Returns the hits produced this
    /// tick.
    /// </summary>
    public IReadOnlyList<CombatHit> Advance(long serverTick, Func<string, FixedVector2?> attackerCenter)
    {
        ArgumentNullException.ThrowIfNull(attackerCenter);
        var hits = new List<CombatHit>();
        // A target defeated at tick D comes back at full health once serverTick reaches D plus
        // RespawnTicks; incrementing Life and clearing Contributors starts a fresh life.
        foreach (var target in _targets) if (target.DefeatedAtTick is long defeated && serverTick - defeated >= target.RespawnTicks)
            { target.Health = target.MaximumHealth; target.DefeatedAtTick = null; target.Revision++; target.Life++; target.Contributors.Clear(); }
        // Attacks are resolved in order of start tick, then ordinal attacker id, so earlier
        // attacks take the remaining target health first. The array is a snapshot taken before the
        // loop changes any Current.
        foreach (var (attackerId, attacker) in _attackers.Where(pair => pair.Value.Current is not null).OrderBy(pair => pair.Value.Current!.StartTick).ThenBy(pair => pair.Key, StringComparer.Ordinal).ToArray())
        {
            var active = attacker.Current!;
            var elapsed = serverTick - active.StartTick;
            // A negative elapsed time means a buffered attack that has not begun yet.
            if (elapsed < 0) continue;
            // Clears attacks that have finished, so IsActing and the input buffer see the attacker
            // as free.
            if (elapsed >= active.Timeline.TotalTicks) { attacker.Current = null; continue; }
            if (active.Timeline.PhaseAt((int)elapsed) != ActionPhase.Active) continue;
            if (attackerCenter(attackerId) is not { } center) { attacker.Current = null; continue; }
            foreach (var target in _targets)
            {
                // HitTargets lasts for the whole action across ticks, so the cap limits the
                // distinct targets per swing and each target is hit at most once by it.
                if (active.HitTargets.Count >= _settings.Weapon.MaximumTargetsPerAction) break;
                if (!target.IsAlive || active.HitTargets.Contains(target.Id) || !InArc(center, active.AimX, active.AimY, active.Arc, target)) continue;
                active.HitTargets.Add(target.Id); if (!target.Contributors.Contains(attackerId)) target.Contributors.Add(attackerId);
                // The reported damage is the attack's full value even when the target had less
                // health left; the health itself stops at 0 and records the defeat tick.
                target.Health = Math.Max(0, target.Health - active.Damage); target.Revision++; if (target.Health == 0) target.DefeatedAtTick = serverTick;
                hits.Add(new(active.OperationId, attackerId, target.Id, active.Damage, target.Health, target.Revision, serverTick, target.Health == 0));
            }
        }
        return hits;
    }

    /// <summary>
    /// Direct damage that bypasses arcs and timelines. Unlike Advance, the hit reports only the
    /// damage actually applied, so 50 damage against 30 health reports 30. Returns null for an
    /// unknown or defeated target.
    /// </summary>
    public CombatHit? ApplyDamage(string targetId, string attackerId, int damage, long serverTick, Guid operationId)
    {
        if (damage < 1) throw new ArgumentOutOfRangeException(nameof(damage));
        var target = _targets.FirstOrDefault(t => t.Id == targetId); if (target is null || !target.IsAlive) return null;
        if (!target.Contributors.Contains(attackerId)) target.Contributors.Add(attackerId);
        var applied = Math.Min(damage, target.Health); target.Health -= applied; target.Revision++;
        if (target.Health == 0) target.DefeatedAtTick = serverTick;
        return new(operationId, attackerId, target.Id, applied, target.Health, target.Revision, serverTick, target.Health == 0);
    }

    /// <summary>
    /// Parks the target as defeated at a tick so far ahead that serverTick minus it stays negative,
    /// so Advance never respawns it, and dividing by 4 keeps that subtraction from overflowing.
    /// Only Revive brings it back, and First throws for an unknown id.
    /// </summary>
    public void Retire(string targetId)
    { var target = _targets.First(t => t.Id == targetId); target.Health = 0; target.Revision++; target.DefeatedAtTick = long.MaxValue / 4; }
    public bool Revive(string targetId, FixedVector2 center)
    {
        // Reviving works only on a defeated target and moves it to the new center as a fresh life.
        var target = _targets.FirstOrDefault(t => t.Id == targetId); if (target is null || target.IsAlive) return false;
        target.Health = target.MaximumHealth; target.DefeatedAtTick = null; target.Center = center; target.Revision++; target.Life++; target.Contributors.Clear(); return true;
    }

    /// <summary>
    /// Defeats a living target outright, reporting its remaining health as the damage, under a new
    /// random operation id.
    /// </summary>
    public CombatHit? SmokeDefeat(string targetId, string attackerId, long serverTick)
    {
        var target = _targets.FirstOrDefault(t => t.Id == targetId); if (target is null || !target.IsAlive) return null;
        var applied = target.Health; if (!target.Contributors.Contains(attackerId)) target.Contributors.Add(attackerId);
        target.Health = 0; target.Revision++; target.DefeatedAtTick = serverTick;
        return new(Guid.NewGuid(), attackerId, target.Id, applied, 0, target.Revision, serverTick, true);
    }

    /// <summary>
    /// An attacker with no state has full stamina.
    /// </summary>
    public int StaminaAt(string attackerId, long serverTick) => _attackers.TryGetValue(attackerId, out var attacker) ? attacker.StaminaAt(serverTick, _settings) : _settings.Stamina.Maximum;
    public long? LastDodgeStartTick(string attackerId) => _attackers.TryGetValue(attackerId, out var attacker) ? attacker.LastDodgeStart : null;
    public string? TryStartDodge(string attackerId, int direction, long serverTick)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(attackerId);
        // Only -1 and 1 are accepted; the direction is validated but not stored here.
        if (direction is not -1 and not 1) return "direction_invalid";
        var attacker = _attackers.TryGetValue(attackerId, out var existing) ? existing : _attackers[attackerId] = new AttackerState();
        var dodge = _settings.Dodge;
        if (!attacker.IsAliveAt(serverTick)) return "dead";
        // The cooldown is measured from the previous dodge start, not from its end.
        if (attacker.LastDodgeStart is { } last && serverTick - last < dodge.MinimumIntervalTicks) return "dodge_cooldown";
        if (attacker.StaminaAt(serverTick, _settings) < dodge.StaminaCost) return "stamina_insufficient";
        // A running action can be cut short only at a tick where its timeline allows cancelling,
        // and a buffered attack that has not started yet (negative ticks) always blocks the dodge.
        // A successful dodge discards the action.
        var active = attacker.Current; if (active is not null && serverTick - active.StartTick < active.Timeline.TotalTicks)
        { var ticks = serverTick - active.StartTick; if (ticks < 0 || !active.Timeline.CanCancelAt((int)ticks)) return "action_in_progress"; attacker.Current = null; }
        attacker.Spend(dodge.StaminaCost, serverTick, _settings);
        attacker.LastDodgeStart = serverTick;
        return null;
    }
    /// <summary>
    /// Protection covers the half-open window from ProtectionStartTick to ProtectionStartTick plus
    /// ProtectionTicks after the dodge start; with offset 2, length 5 and a start at 100, ticks 102
    /// to 106 are protected.
    /// </summary>
    public bool IsProtected(string attackerId, long serverTick) => _attackers.TryGetValue(attackerId, out var attacker) && attacker.LastDodgeStart is { } last && serverTick - last >= _settings.Dodge.ProtectionStartTick && serverTick - last < _settings.Dodge.ProtectionStartTick + _settings.Dodge.ProtectionTicks;
    public int HealthAt(string playerId, long serverTick) => _attackers.TryGetValue(playerId, out var attacker) ? attacker.HealthAt(serverTick, _settings) : _settings.Player.MaximumHealth;
    /// <summary>
    /// An unknown player counts as alive.
    /// </summary>
    public bool IsAlive(string playerId, long serverTick) => !_attackers.TryGetValue(playerId, out var attacker) || attacker.IsAliveAt(serverTick);
    public long? DiedAtTick(string playerId) => _attackers.TryGetValue(playerId, out var attacker) ? attacker.DiedAt : null;
    public PlayerDamageResult ApplyEnemyDamage(string playerId, int damage, long serverTick)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playerId);
        var attacker = _attackers.TryGetValue(playerId, out var existing) ? existing : _attackers[playerId] = new AttackerState();
        // Zero or negative damage, and damage to a dead player, change nothing and report the
        // current, regenerated health.
        if (damage <= 0 || !attacker.IsAliveAt(serverTick)) return new(attacker.HealthAt(serverTick, _settings), false, null);
        // Damage is taken from the regenerated health at this tick, and SetHealth then restarts
        // the regeneration delay.
        var health = Math.Max(0, attacker.HealthAt(serverTick, _settings) - damage);
        attacker.SetHealth(health, serverTick);
        if (health > 0) return new(health, false, null);
        // Death cancels any current attack and gets a new operation id, returned to the caller and
        // cleared on respawn.
        attacker.DiedAt = serverTick;
        attacker.Current = null;
        attacker.DeathOperationId = Guid.NewGuid();
        return new(0, true, attacker.DeathOperationId);
    }
    public bool TryRespawn(string playerId, long serverTick)
    {
        // Respawn is allowed only for a dead player once RespawnTicks have passed since death;
        // health returns to full, while stamina and dodge state carry over.
        if (!_attackers.TryGetValue(playerId, out var attacker) || attacker.DiedAt is not { } died || serverTick - died < _settings.Player.RespawnTicks) return false;
        attacker.DiedAt = null; attacker.DeathOperationId = null; attacker.RestoreFullHealth(); return true;
    }
    /// <summary>
    /// Vitals cover only health, the last damage tick and the death fields; stamina, dodge state,
    /// the current attack and remembered operations are not saved.
    /// </summary>
    public PlayerVitals? SaveVitals(string playerId) => _attackers.TryGetValue(playerId, out var attacker) ? attacker.Save() : null;
    public void RestoreVitals(string playerId, PlayerVitals vitals) { var attacker = _attackers.TryGetValue(playerId, out var existing) ? existing : _attackers[playerId] = new AttackerState(); attacker.Restore(vitals); }
    public bool IsActing(string attackerId, long serverTick) => _attackers.TryGetValue(attackerId, out var attacker) && attacker.Current is { } active && serverTick - active.StartTick < active.Timeline.TotalTicks;
    public void RemoveAttacker(string attackerId) => _attackers.Remove(attackerId);

    /// <summary>
    /// Finds the point of the target rectangle nearest the attacker center by clamping. It is a hit
    /// when that point lies within the arc radius and inside the cone around the aim. Int128 keeps
    /// the squared products from overflowing.
    /// </summary>
    public static bool InArc(FixedVector2 center, int aimX, int aimY, ArcSettings arc, CombatTarget target)
    {
        var x = Math.Clamp(center.XMicroPixels, target.Center.XMicroPixels - target.HalfWidthMicroPixels, target.Center.XMicroPixels + target.HalfWidthMicroPixels);
        var y = Math.Clamp(center.YMicroPixels, target.Center.YMicroPixels - target.HalfHeightMicroPixels, target.Center.YMicroPixels + target.HalfHeightMicroPixels);
        Int128 dx = x - center.XMicroPixels, dy = y - center.YMicroPixels;
        var distance = dx * dx + dy * dy;
        // The radius is scaled by 1,000,000 into the coordinate units, and checked makes an
        // oversized radius throw instead of wrapping.
        Int128 radius = checked(arc.RadiusPixels * 1_000_000L);
        if (distance > radius * radius) return false;
        // The center lies inside the rectangle, which always counts as a hit whatever the aim.
        if (distance == 0) return true;
        // Compares cos(angle) = dot/(|d||a|) with CosineMilli/1000 without a square root: both
        // sides are squared and multiplied by 1,000,000. For example, with CosineMilli 500, aim
        // (1,0) and d = (1,1): left = 250000·2·1 = 500000 and right = 1000000, so the hit is
        // accepted.
        Int128 dot = dx * aimX + dy * aimY, cos = arc.CosineMilli, left = cos * cos * distance * ((Int128)aimX * aimX + (Int128)aimY * aimY), right = 1_000_000 * dot * dot;
        // For a non-negative threshold the point must lie ahead and pass the squared test. For a
        // negative threshold every point ahead passes, and a point behind passes only while its
        // squared cosine stays under the threshold's.
        return cos >= 0 ? dot >= 0 && right >= left : dot >= 0 || right <= left;
    }

    private sealed record ActiveAttack(Guid OperationId, AttackKind Kind, int AimX, int AimY, long StartTick, ActionTimeline Timeline, int Damage, ArcSettings Arc)
    { public HashSet<string> HitTargets { get; } = new(StringComparer.Ordinal); }
    /// <summary>
    /// Holds one attacker's rules: health and stamina are kept as a value plus the tick it was set,
    /// and regeneration is worked out lazily when read.
    /// </summary>
    private sealed class AttackerState
    {
        public ActiveAttack? Current { get; set; }
        public Dictionary<Guid, AttackStart> RecentOperations { get; } = new();
        private readonly Queue<Guid> _order = new();
        private int _staminaAfterSpend;
        private long? _lastSpendTick;
        public long? LastDodgeStart { get; set; }
        private int? _healthAfterDamage;
        private long _lastDamageTick;
        public long? DiedAt { get; set; }
        public Guid? DeathOperationId { get; set; }
        /// <summary>
        /// Death is permanent until TryRespawn or Restore clears DiedAt; the tick is ignored.
        /// </summary>
        public bool IsAliveAt(long tick) => DiedAt is null;
        public int HealthAt(long tick, CombatSettings settings)
        {
            if (DiedAt is not null) return 0;
            // A null value means the player has not been damaged since full health.
            if (_healthAfterDamage is not { } health) return settings.Player.MaximumHealth;
            var idle = tick - _lastDamageTick - settings.Player.RegenDelayTicks;
            // Regeneration starts RegenDelayTicks after the last damage and accrues
            // RegenPerSecond/SimulationHz per tick, with integer division on the total. With
            // damage at 100, a delay of 30, a rate of 10/s at 30 Hz, tick 190 gives 60 idle ticks
            // and 20 health. Capping idle at 1,000,000 ticks keeps the product bounded.
            var regenerated = idle <= 0 ? 0L : Math.Min(idle, 1_000_000L) * settings.Player.RegenPerSecond / settings.SimulationHz;
            return (int)Math.Min(settings.Player.MaximumHealth, health + regenerated);
        }
        public void SetHealth(int health, long tick) { _healthAfterDamage = health; _lastDamageTick = tick; }
        public void RestoreFullHealth() => _healthAfterDamage = null;
        public PlayerVitals Save() => new(_healthAfterDamage, _lastDamageTick, DiedAt, DeathOperationId);
        public void Restore(PlayerVitals vitals) { _healthAfterDamage = vitals.HealthAfterDamage; _lastDamageTick = vitals.LastDamageTick; DiedAt = vitals.DiedAt; DeathOperationId = vitals.DeathOperationId; }
        public bool IsDodging(long tick, DodgeSettings dodge) => LastDodgeStart is { } start && tick >= start && tick - start < dodge.DurationTicks;

        public int StaminaAt(long tick, CombatSettings settings)
        {
            if (_lastSpendTick is not { } last) return settings.Stamina.Maximum;
            var idle = tick - last - settings.Stamina.RegenDelayTicks;
            // Like health, with the idle span capped before the cast to int.
            var regenerated = idle <= 0 ? 0 : settings.Stamina.RegeneratedAfterTicks((int)Math.Min(idle, 1_000_000L), settings.SimulationHz);
            return (int)Math.Min(settings.Stamina.Maximum, (long)_staminaAfterSpend + regenerated);
        }

        /// <summary>
        /// Folds regeneration up to this tick into the stored value and restarts the regeneration
        /// delay from this tick. A cost of zero or less leaves the state untouched.
        /// </summary>
        public void Spend(int cost, long tick, CombatSettings settings)
        {
            if (cost <= 0) return;
            var available = StaminaAt(tick, settings); if (available < cost) throw new InvalidOperationException("Stamina cannot go below zero.");
            _staminaAfterSpend = available - cost; _lastSpendTick = tick;
        }

        public void Remember(Guid operationId, AttackStart result)
        {
            // Each id is enqueued once, since TryStartAttack returns a replay before reaching this
            // for a known id. The queue evicts the oldest ids first.
            RecentOperations[operationId] = result; _order.Enqueue(operationId);
            while (_order.Count > RememberedOperationsPerAttacker) RecentOperations.Remove(_order.Dequeue());
        }
    }
}
