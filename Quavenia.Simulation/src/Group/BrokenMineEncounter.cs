/*
 * Runs a party through three chambers on one shared tick clock: an entry hall of goblins, a
 * gallery where the party clears rubble under repeating ceiling collapses, and a hall with a
 * scripted three-attack guardian. Callers call Step once per tick with player frames, and between
 * steps they feed damage, heals, rubble ticks and connection changes through the public methods.
 * Completing a room's objective moves Room forward and respawns the whole party in the next room.
 * Per-player contributions, the event log and a replay guard on damage operation ids are shared
 * across all rooms. The run ends Completed when guardian health reaches zero, or Failed when no
 * player is alive at the end of a step.
 */
using System.Linq;
using Quavenia.Domain;

namespace Quavenia.Simulation.Group;

/// <summary>The Broken Mine's explorable chamber chain: goblins, a ceiling collapse and the
/// three-attack Stone Guardian, run on one clock.</summary>
public sealed class BrokenMineEncounter
{
    /// <summary>
    /// Enemy id for the guardian; TableOf, TryCrowdControl, DamageEnemy and the weak-point calls
    /// compare against it, while goblins are named "goblin_N".
    /// </summary>
    public const string GuardianId = "stone_guardian";
    /// <summary>
    /// Once this objective is recorded, ClearRubble refuses further ticks and StepCollapse
    /// schedules no new collapse.
    /// </summary>
    public const string RubbleObjective = "clear_rubble";
    /// <summary>
    /// May be null; Gear then falls back to the neutral profile for every player.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyDictionary<string, GearProfile> _gear;
    private readonly GroupCombatSettings _settings;

    public GroupCombatSettings Settings
    {
        get { return _settings; }
    }

    /// <summary>
    /// The mine section of the settings, captured once in the constructor.
    /// </summary>
    private readonly MineSettings _mine;
    private readonly System.Collections.Generic.Dictionary<string, MinePlayer> _players = new(
        System.StringComparer.Ordinal
    );
    /// <summary>
    /// One entry per player, created in the constructor; Observe indexes it directly, so it throws
    /// for any id that is not a player.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, MineContribution> _contributions =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// Filled once at construction and never shrunk; a dead goblin stays in the list with Alive
    /// false.
    /// </summary>
    private readonly System.Collections.Generic.List<MineEnemy> _goblins = [];
    /// <summary>
    /// Add returning false is what makes CompleteObjective run at most once per objective name.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _objectives = new(
        System.StringComparer.Ordinal
    );
    /// <summary>
    /// (player, tick) pairs that allow one rubble tick per player per tick; Step prunes pairs from
    /// earlier ticks.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<(string, long)> _rubbleThisTick = [];
    /// <summary>
    /// Players already struck by the active shape, so each activation hits a player at most once;
    /// the collapse and the guardian share it, and it is cleared when a collapse ends and when a
    /// guardian attack turns active.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _hitThisAttack = new(
        System.StringComparer.Ordinal
    );
    private readonly System.Collections.Generic.List<MineEvent> _events = [];
    private readonly System.Collections.Generic.List<string> _targetLog = [];
    /// <summary>
    /// The set and the queue together form a sliding window of the 1024 most recent damage
    /// operation ids; once an id is dequeued the set no longer remembers it.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<System.Guid> _damageOperations = [];
    private readonly System.Collections.Generic.Queue<System.Guid> _damageOperationOrder = new();
    /// <summary>
    /// Shared across the party: two players ticking on the same tick add two.
    /// </summary>
    private int _rubbleProgress;
    /// <summary>
    /// Index into the id-ordered living, connected party; it grows on every telegraph and is never
    /// reset.
    /// </summary>
    private int _rotation;
    /// <summary>
    /// Count of guardian attacks started; its value mod 3 picks smash, shockwave or sweep, and
    /// after every third recovery the guardian is exposed.
    /// </summary>
    private int _attackIndex;
    /// <summary>
    /// Counts gallery collapses so each one lands on the next site in turn.
    /// </summary>
    private int _collapseCount;
    private Telegraph _collapse;
    private Telegraph _current;
    /// <summary>
    /// Stays -1 until the gallery is entered; CompleteObjective then schedules the first collapse.
    /// </summary>
    private long _nextCollapseTick = -1;
    /// <summary>
    /// Deadline shared by the Opening, Recover and Exposed guardian states.
    /// </summary>
    private long _stateEndTick;

    public System.Guid RunId { get; }
    public MineRoom Room { get; private set; } = MineRoom.EntryHall;
    public MineOutcome Outcome { get; private set; } = MineOutcome.InProgress;
    public GuardianState Guardian { get; private set; } = GuardianState.Dormant;
    public int GuardianHealth { get; private set; }
    /// <summary>
    /// Shockwave rings and sweep boxes are anchored at this point, 2300 px along x.
    /// </summary>
    public FixedVector2 GuardianCenter { get; } = FixedVector2.FromPixels(2300, 0);
    public ThreatTable GuardianTable { get; }
    public MitigationLedger Mitigation { get; }
    public ShieldLedger Shields { get; }
    public FocusLedger Focus { get; }
    public WeakPointLedger WeakPoints { get; }
    public MovementContribution Movement { get; }
    public VanguardActions Vanguard { get; }
    public WardenActions Warden { get; }
    public StrikerActions Striker { get; }
    public KitEffects Effects { get; }

    /// <summary>Equipment is read at cast/hit time, including after setup; mutated element only.</summary>
    public GearProfile Gear(string playerId)
    {
        // The constructor also reads this once to set stamina, guard and focus regen bonuses.
        return _gear is not null && _gear.TryGetValue(playerId, out var profile)
            ? profile
            : GearProfile.Neutral;
    }

    public System.Collections.Generic.IReadOnlyDictionary<string, MinePlayer> Players
    {
        get { return _players; }
    }

    public System.Collections.Generic.IReadOnlyDictionary<string, MineContribution> Contributions
    {
        get { return _contributions; }
    }

    public System.Collections.Generic.IReadOnlyList<MineEnemy> Goblins
    {
        get { return _goblins; }
    }

    public System.Collections.Generic.IReadOnlyCollection<string> CompletedObjectives
    {
        get { return _objectives; }
    }

    public System.Collections.Generic.IReadOnlyList<MineEvent> Events
    {
        get { return _events; }
    }

    public System.Collections.Generic.IReadOnlyList<string> GuardianTargets
    {
        get { return _targetLog; }
    }

    public Telegraph ActiveTelegraph
    {
        get { return _current; }
    }

    public Telegraph ActiveCollapse
    {
        get { return _collapse; }
    }

    public int RubbleProgress
    {
        get { return _rubbleProgress; }
    }

    public BrokenMineEncounter(
        GroupCombatSettings settings,
        System.Guid runId,
        System.Collections.Generic.IEnumerable<(string Id, CombatRole Role)> players,
        AbilityCatalog catalog = null,
        System.Collections.Generic.IReadOnlyDictionary<string, GearProfile> gear = null
    )
    {
        _gear = gear;
        _settings = settings;
        _mine = settings.Mine;
        RunId = runId;
        var spawnIndex = 0;
        // Spawn slots follow input order here, but CompleteObjective later reassigns them by
        // ordinal id order.
        foreach (var (id, role) in players)
        {
            // The size check runs before each add, so the MaximumPlayers + 1th entry throws and
            // construction fails.
            if (_players.Count >= _mine.MaximumPlayers)
                throw new System.InvalidOperationException(
                    $"A Broken Mine run holds at most {_mine.MaximumPlayers} players."
                );
            // Maximum health is PlayerHealth plus the gear's HealthBonus, e.g. 100 + 20 gives 120;
            // a repeated id throws.
            if (
                !_players.TryAdd(
                    id,
                    new MinePlayer(
                        id,
                        role,
                        _mine.PlayerHealth
                            + (
                                gear is not null && gear.TryGetValue(id, out var profile)
                                    ? profile.HealthBonus
                                    : 0
                            ),
                        SpawnFor(MineRoom.EntryHall, spawnIndex++)
                    )
                )
            )
                throw new System.InvalidOperationException("Duplicate player " + id + ".");
            _contributions[id] = new MineContribution();
        }
        // Checked after the loop, so an empty player sequence is rejected here.
        if (_players.Count == 0)
            throw new System.InvalidOperationException("A Broken Mine run needs at least one player.");
        Mitigation = new MitigationLedger(settings.Vanguard.MitigationCapPercent);
        Shields = new ShieldLedger();
        Focus = new FocusLedger(settings.Warden.Focus);
        WeakPoints = new WeakPointLedger(settings.Striker);
        Movement = new MovementContribution(settings.Striker.Movement);
        Vanguard = new VanguardActions(settings, Mitigation);
        Warden = new WardenActions(settings, Focus, Shields);
        // KitEffects receives this encounter so it can call back into it, and it must exist before
        // StrikerActions, which takes it.
        Effects = new KitEffects(this, catalog ?? AbilityCatalog.LoadDefault(), settings);
        Striker = new StrikerActions(settings, Movement, WeakPoints, Effects);
        // Gear bonuses can only be applied once Effects and Focus exist.
        foreach (var playerId in _players.Keys)
        {
            var profile = Gear(playerId);
            Effects.Stamina.SetRegenBonus(playerId, profile.StaminaRegenPercent);
            Effects.Guard.SetGainBonus(playerId, profile.GuardGainPercent);
            Focus.SetRegenBonus(playerId, profile.FocusRegenPercent);
        }
        // Goblins start 40 px apart from x = 120, so goblin_1 is at 120 and goblin_2 at 160; each
        // has its own threat-mode table.
        for (var index = 0; index < _mine.EntryHall.Goblins; index++)
            _goblins.Add(
                new MineEnemy(
                    $"goblin_{index + 1}",
                    _mine.EntryHall.GoblinHealth,
                    new ThreatTable($"goblin_{index + 1}", TargetingMode.Threat, settings.Threat),
                    FixedVector2.FromPixels(120 + index * 40, 0)
                )
            );
        GuardianHealth = _mine.Guardian.Health;
        // Scripted mode: StartTelegraph names the target through ScriptedTarget, and Expose clears
        // it.
        GuardianTable = new ThreatTable(GuardianId, TargetingMode.Scripted, settings.Threat);
        // The "N" format writes the run id as 32 hex digits with no hyphens.
        Log(0, "run_start", RunId.ToString("N"));
    }

    public static FixedVector2 SpawnFor(MineRoom room, int index)
    {
        // x = room value × 1000 + index × 24 px, y = 0; for example index 2 in a room whose value
        // is 1 gives 1048 px.
        return FixedVector2.FromPixels((int)room * 1000 + index * 24, 0);
    }

    public GroupActor Actor(string id)
    {
        // The player indexer throws KeyNotFoundException for an unknown id; the final flag is
        // false for a dead or disconnected player.
        return new GroupActor(
            id,
            _players[id].Role,
            _players[id].Center,
            _players[id].Alive && _players[id].Connected
        );
    }

    /// <summary>Every party member's position and health, keyed by identifier, for threat-table
    /// selection.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, GroupMemberState> PartyView()
    {
        // Builds a new dictionary on each call; dead and disconnected players are included, with
        // their Alive flag carried.
        return _players.Values.ToDictionary(
            p => p.Id,
            p => new GroupMemberState(p.Id, p.Center, p.Health, p.MaximumHealth, p.Alive),
            System.StringComparer.Ordinal
        );
    }

    public MineEnemy Goblin(string id)
    {
        // Returns null for any id that is not a goblin, including GuardianId; TableOf and
        // DamageEnemy use that null to mean the guardian.
        return _goblins.FirstOrDefault(g => g.Id == id);
    }

    public ThreatTable TableOf(string enemyId)
    {
        // Returns null for an id that is neither the guardian nor a goblin, and DamageEnemy then
        // deals nothing.
        return enemyId == GuardianId ? GuardianTable : Goblin(enemyId)?.Table;
    }

    /// <summary>The guardian is a boss: no snare or stop lands.</summary>
    public static string TryCrowdControl(string enemyId, string kind)
    {
        // A null result means no immunity reason, which applies to every goblin id.
        return enemyId == GuardianId ? "boss_immune" : null;
    }

    /// <summary>Suspended presence: no targeting, no death; the life and room remain.</summary>
    public bool Disconnect(string playerId, long tick)
    {
        // Returns false for an unknown id or a player already disconnected, so a repeated call
        // logs only once.
        if (!_players.TryGetValue(playerId, out var player) || !player.Connected)
            return false;
        player.Connected = false;
        Log(tick, "disconnect", playerId);
        return true;
    }

    public bool Reconnect(string playerId, long tick)
    {
        // Mirrors Disconnect: returns false for an unknown or already connected player, and only
        // flips the flag and logs.
        if (!_players.TryGetValue(playerId, out var player) || player.Connected)
            return false;
        player.Connected = true;
        Log(tick, "reconnect", playerId);
        return true;
    }

    public int DamageEnemy(
        string enemyId,
        string actorId,
        int amount,
        System.Guid operationId,
        long tick,
        int flatThreat = 0
    )
    {
        // Dead, disconnected or unknown actors, non-positive amounts and finished runs are
        // rejected before any state changes.
        if (
            Outcome != MineOutcome.InProgress
            || !_players.TryGetValue(actorId, out var player)
            || !player.Alive
            || !player.Connected
            || amount <= 0
        )
            return 0;
        var table = TableOf(enemyId);
        if (table is null)
            return 0;
        // The enemy must be present: a goblin before its room is cleared, the guardian once fought.
        var goblin = Goblin(enemyId);
        // Goblins count only while the party is in the entry hall; the guardian counts from its
        // first telegraph until defeat, never while Opening.
        var present =
            goblin is not null
                ? goblin.Alive && Room == MineRoom.EntryHall
                : Guardian > GuardianState.Opening
                    && Guardian != GuardianState.Defeated
                    && Room == MineRoom.GuardianHall;
        if (!present)
            return 0;
        // Rejected calls above do not consume their operation id, so the same id can still land
        // once the enemy is present.
        if (operationId == System.Guid.Empty || !_damageOperations.Add(operationId))
            return 0; // no-op replays never double-count threat or damage
        _damageOperationOrder.Enqueue(operationId);
        while (_damageOperationOrder.Count > 1024)
            _damageOperations.Remove(_damageOperationOrder.Dequeue());
        // Threat is recorded from the requested amount, not the capped amount dealt below.
        table.RecordDamage(actorId, player.Role, amount, operationId, tick, flatThreat);
        var before = goblin?.Health ?? GuardianHealth;
        // Damage is capped at remaining health, e.g. 50 against 30 remaining deals 30 and returns
        // 30.
        var dealt = System.Math.Min(amount, before);
        if (goblin is not null)
            goblin.Health -= dealt;
        else
            GuardianHealth -= dealt;
        Observe(actorId, tick).DamageDealt += dealt;
        if (goblin is { Alive: false })
            Log(tick, "goblin_down", goblin.Id);
        // Only guardian damage can end the run; the defeat runs inside this call, not in Step.
        if (goblin is null && GuardianHealth <= 0)
            DefeatGuardian(tick);
        return dealt;
    }

    public int ApplyHeals(string actorId, SupportResult result, long tick)
    {
        // Unaccepted or replayed results and unknown or dead healers heal nothing; connection
        // state and run outcome are not checked.
        if (!result.Accepted || result.IsReplay || !_players.TryGetValue(actorId, out var player))
            return 0;
        if (!player.Alive)
            return 0;
        var healed = 0;
        foreach (var heal in result.Heals)
        {
            if (!_players.TryGetValue(heal.TargetId, out var target) || !target.Alive)
                continue;
            // Each heal is capped at missing health, e.g. 50 on a target at 80 of 100 restores 20;
            // dead or unknown targets are skipped.
            var restored = System.Math.Min(heal.Amount, target.MaximumHealth - target.Health);
            target.Health += restored;
            healed += restored;
        }
        // The healer is credited with an action even when the total restored is zero.
        Observe(actorId, tick).HealingDone += healed;
        return healed;
    }

    public void RecordAction(string actorId, long tick)
    {
        // Counts an action and stamps its tick for a known player; unknown ids are ignored.
        if (_players.ContainsKey(actorId))
            Observe(actorId, tick);
    }

    /// <summary>One rubble tick: while a party member stands in the gallery, the fall clears.</summary>
    public bool ClearRubble(string actorId, long tick)
    {
        // Works only in the gallery until rubble is cleared; the player's position is not checked
        // here.
        if (
            Outcome != MineOutcome.InProgress
            || Room != MineRoom.Gallery
            || _objectives.Contains(RubbleObjective)
        )
            return false;
        if (!_players.TryGetValue(actorId, out var player) || !player.Alive || !player.Connected)
            return false;
        // A second call for the same player on the same tick returns false without adding
        // progress.
        if (!_rubbleThisTick.Add((actorId, tick)))
            return false;
        _rubbleProgress++;
        Observe(actorId, tick).RubbleTicks++;
        // Reaching the required total moves the party on to the next room and stops collapses.
        if (_rubbleProgress >= _mine.Gallery.RubbleTicksRequired)
            CompleteObjective(RubbleObjective, tick);
        return true;
    }

    /// <summary>One shared tick for whichever room is active.</summary>
    public System.Collections.Generic.IReadOnlyList<MineHit> Step(
        long tick,
        System.Collections.Generic.IReadOnlyList<PlayerFrame> frames,
        System.Func<string, long, bool> isProtected
    )
    {
        var hits = new System.Collections.Generic.List<MineHit>();
        if (Outcome != MineOutcome.InProgress)
            return hits;
        // Frames for unknown, disconnected or dead players are ignored; accepted frames overwrite
        // position and airborne state.
        foreach (var frame in frames)
        {
            if (!_players.TryGetValue(frame.Id, out var player) || !player.Connected || !player.Alive)
                continue;
            player.Center = frame.Center;
            player.Airborne = frame.Airborne;
            Movement.Record(frame.Id, tick, frame.Center);
            // Counts a present tick without counting an action.
            Observe(frame.Id, tick, action: false).ActiveTicks++;
        }
        // Only pairs from earlier ticks go, so ClearRubble calls for this tick still see entries
        // already made.
        _rubbleThisTick.RemoveWhere(k => k.Item2 < tick);
        // Effects advance before any room logic, so hits resolved below see this tick's effect
        // state.
        Effects.Step(tick);
        switch (Room)
        {
            case MineRoom.EntryHall:
                StepGoblins(tick, hits, isProtected);
                // Checked every entry-hall tick; CompleteObjective ignores repeats, and the room
                // change ends these checks.
                if (_goblins.All(g => !g.Alive))
                    CompleteObjective("defeat_goblins", tick);
                break;
            case MineRoom.Gallery:
                StepCollapse(tick, hits, isProtected);
                break;
            case MineRoom.GuardianHall:
                StepGuardian(tick, hits, isProtected);
                break;
        }
        // The wipe check runs after room logic and counts only dead players, so a disconnected but
        // living player prevents a wipe.
        if (Outcome == MineOutcome.InProgress && _players.Values.All(p => !p.Alive))
        {
            Outcome = MineOutcome.Failed;
            Log(tick, "wipe", "");
        }
        return hits;
    }

    private void CompleteObjective(string objective, long tick)
    {
        if (!_objectives.Add(objective))
            return;
        Log(tick, "objective", objective);
        // The guardian hall is the last room, so an objective there never advances Room.
        if (Room == MineRoom.GuardianHall)
            return; // defeating the guardian decides the run; no advance past the last hall
        // Rooms advance by their underlying byte value, so enum order is room order.
        Room = (MineRoom)((byte)Room + 1);
        var index = 0;
        // Every player, dead or alive, is moved to a spawn slot by ordinal id order and landed.
        foreach (var p in _players.Values.OrderBy(p => p.Id, System.StringComparer.Ordinal))
        {
            p.Center = SpawnFor(Room, index++);
            p.Airborne = false;
        }
        Log(tick, "room_enter", Room.ToString());
        if (Room == MineRoom.Gallery)
            _nextCollapseTick = tick + _mine.Gallery.Collapse.IntervalTicks;
        if (Room == MineRoom.GuardianHall)
        {
            Guardian = GuardianState.Opening;
            _stateEndTick = tick + _mine.Guardian.OpeningDelayTicks;
        }
    }

    private void StepGoblins(
        long tick,
        System.Collections.Generic.List<MineHit> hits,
        System.Func<string, long, bool> isProtected
    )
    {
        // Only living, connected players can be chosen by a goblin's threat table.
        var targets = _players
            .Values.Where(p => p.Alive && p.Connected)
            .Select(p => p.Id)
            .ToArray();
        foreach (var goblin in _goblins.Where(g => g.Alive))
        {
            var target = goblin.Table.SelectTarget(tick, targets);
            if (target is null)
                continue;
            var player = _players[target];
            // Cooldown and reach are checked only after a target is chosen; a goblin out of reach
            // keeps its target and does not reset its cooldown.
            if (
                tick < goblin.NextAttackTick
                || !VanguardActions.InRange(goblin.Center, player.Center, _mine.EntryHall.GoblinReachPixels)
            )
                continue;
            goblin.NextAttackTick = tick + _mine.EntryHall.GoblinAttackIntervalTicks;
            hits.Add(
                HitPlayer(player, goblin.Id, "club", _mine.EntryHall.GoblinDamage, tick, isProtected)
            );
        }
    }

    private void StepCollapse(
        long tick,
        System.Collections.Generic.List<MineHit> hits,
        System.Func<string, long, bool> isProtected
    )
    {
        var cycle = _mine.Gallery.Collapse;
        // A new collapse starts only when none is active, rubble is not yet cleared and the
        // scheduled tick has come.
        if (_collapse is null && !_objectives.Contains(RubbleObjective) && tick >= _nextCollapseTick)
        {
            // Sites sit 80 px apart from x = 1060; with 3 sites the centres run 1060, 1140, 1220,
            // then 1060 again.
            var center = FixedVector2.FromPixels(1060 + (_collapseCount++ % cycle.Sites) * 80, 0);
            _collapse = new Telegraph(
                "gallery_ceiling",
                "collapse",
                new HazardShape(HazardKind.Circle, center, cycle.RadiusPixels, 0, 0, 1),
                tick,
                tick + cycle.TelegraphTicks,
                tick + cycle.TelegraphTicks + cycle.ActiveTicks,
                null
            );
            Log(tick, "telegraph", "collapse");
        }
        var fall = _collapse;
        if (fall is null)
            return;
        // Damage applies only in the active window, from ActiveStartTick up to but not including
        // ActiveEndTick.
        if (tick >= fall.ActiveStartTick && tick < fall.ActiveEndTick)
            ResolveShape(fall, tick, hits, isProtected, cycle.Damage);
        // Clears on the last active tick, after it resolves; the next collapse is timed from the
        // start, e.g. started at 100 with interval 300 gives 400 however long it lasted.
        if (tick >= fall.ActiveEndTick - 1)
        {
            _collapse = null;
            _hitThisAttack.Clear();
            _nextCollapseTick = fall.StartTick + cycle.IntervalTicks;
        }
    }

    private void StepGuardian(
        long tick,
        System.Collections.Generic.List<MineHit> hits,
        System.Func<string, long, bool> isProtected
    )
    {
        // The guardian cycles Opening, Telegraph, Active, Recover, then either Telegraph again or
        // Exposed after every third attack.
        switch (Guardian)
        {
            case GuardianState.Opening:
                // If no player is eligible, StartTelegraph changes nothing and this retries on the
                // next tick.
                if (tick >= _stateEndTick)
                    StartTelegraph(tick);
                break;
            case GuardianState.Telegraph:
                // The hit set is cleared on entry and the first active tick resolves on this same
                // tick.
                if (tick >= _current.ActiveStartTick)
                {
                    Guardian = GuardianState.Active;
                    _hitThisAttack.Clear();
                    ResolveActive(tick, hits, isProtected);
                }
                break;
            case GuardianState.Active:
                ResolveActive(tick, hits, isProtected);
                break;
            case GuardianState.Recover:
                if (tick < _stateEndTick)
                    break;
                _current = null;
                // _attackIndex was incremented when the attack began, so it is 3, 6, … after a
                // sweep: smash, shockwave, sweep, then exposure.
                if (_attackIndex % 3 == 0 && _attackIndex > 0)
                    Expose(tick);
                else
                    StartTelegraph(tick);
                break;
            case GuardianState.Exposed:
                if (tick < _stateEndTick)
                    break;
                // Closes the weak point opened by Expose before the next attack is named.
                WeakPoints.Close(GuardianId);
                StartTelegraph(tick);
                break;
        }
    }

    private void ResolveActive(
        long tick,
        System.Collections.Generic.List<MineHit> hits,
        System.Func<string, long, bool> isProtected
    )
    {
        // Resolves each active tick; the first tick at or past ActiveEndTick instead starts
        // recovery timed from that tick.
        if (tick < _current.ActiveEndTick)
        {
            ResolveShape(_current, tick, hits, isProtected, DamageOf(_current.Attack));
        }
        else
        {
            Guardian = GuardianState.Recover;
            _stateEndTick = tick + RecoverOf(_current.Attack);
            Log(tick, "recover", _current.Attack);
        }
    }

    /// <summary>Scripted rotation: name and aim the attack at connected living party members in
    /// turn, ordered by identifier.</summary>
    private void StartTelegraph(long tick)
    {
        var guardian = _mine.Guardian;
        var party = _players
            .Values.Where(p => p.Alive && p.Connected)
            .OrderBy(p => p.Id, System.StringComparer.Ordinal)
            .ToArray();
        // With no living, connected player, no attack starts and neither counter moves.
        if (party.Length == 0)
            return;
        // For example, with party a, b, c and _rotation at 4, b is named; a change in party size
        // shifts who comes next.
        var target = party[_rotation++ % party.Length];
        GuardianTable.ScriptedTarget = target.Id;
        _targetLog.Add(target.Id);
        // Smash centres on the target's position at this tick and does not follow it, shockwave
        // rings out from the guardian, and sweep faces the target's side (+1 when the target's x
        // is at or past the guardian's).
        var kind = _attackIndex++ % 3;
        // One attack profile, expressed once: damage and radii live in configuration, the numbers
        // here are only who is named and whereabouts the player was read from.
        var (attack, shape, telegraph, active) = kind switch
        {
            0 => (
                "smash",
                new HazardShape(HazardKind.Circle, target.Center, guardian.Smash.RadiusPixels, 0, 0, 1),
                guardian.Smash.TelegraphTicks,
                guardian.Smash.ActiveTicks
            ),
            1 => (
                "shockwave",
                new HazardShape(
                    HazardKind.Ring,
                    GuardianCenter,
                    guardian.Shockwave.RadiusPixels,
                    0,
                    0,
                    1
                ),
                guardian.Shockwave.TelegraphTicks,
                guardian.Shockwave.ActiveTicks
            ),
            _ => (
                "sweep",
                new HazardShape(
                    HazardKind.Box,
                    GuardianCenter,
                    0,
                    guardian.Sweep.ReachPixels,
                    guardian.Sweep.HalfHeightPixels,
                    target.Center.XMicroPixels >= GuardianCenter.XMicroPixels ? 1 : -1
                ),
                guardian.Sweep.TelegraphTicks,
                guardian.Sweep.ActiveTicks
            ),
        };
        // Telegraph window runs from tick to tick + telegraph; the active window follows for the
        // configured active ticks.
        _current = new Telegraph(
            GuardianId,
            attack,
            shape,
            tick,
            tick + telegraph,
            tick + telegraph + active,
            target.Id
        );
        Guardian = GuardianState.Telegraph;
        Log(tick, "telegraph", attack);
    }

    private void Expose(long tick)
    {
        var guardian = _mine.Guardian;
        Guardian = GuardianState.Exposed;
        _stateEndTick = tick + guardian.ExposeTicks;
        // With no scripted target during exposure, the guardian's table names no one.
        GuardianTable.ScriptedTarget = null;
        // Opens the guardian's weak point for ExposeTicks at the configured damage percent;
        // StepGuardian or DefeatGuardian closes it.
        WeakPoints.Expose(GuardianId, tick, guardian.ExposeTicks, guardian.ExposeDamagePercent);
        Log(tick, "exposed", GuardianId);
    }

    private void DefeatGuardian(long tick)
    {
        // Outcome is set first; CompleteObjective then logs the objective but does not advance,
        // because Room is the guardian hall.
        Guardian = GuardianState.Defeated;
        Outcome = MineOutcome.Completed;
        _current = null;
        WeakPoints.Close(GuardianId);
        CompleteObjective("defeat_guardian", tick);
        Log(tick, "guardian_defeated", GuardianId);
    }

    private int DamageOf(string attack)
    {
        // Any name other than smash or shockwave uses the sweep values.
        return attack switch
        {
            "smash" => _mine.Guardian.Smash.Damage,
            "shockwave" => _mine.Guardian.Shockwave.Damage,
            _ => _mine.Guardian.Sweep.Damage,
        };
    }

    private int RecoverOf(string attack)
    {
        // Same mapping as DamageOf: anything not smash or shockwave recovers on sweep timing.
        return attack switch
        {
            "smash" => _mine.Guardian.Smash.RecoverTicks,
            "shockwave" => _mine.Guardian.Shockwave.RecoverTicks,
            _ => _mine.Guardian.Sweep.RecoverTicks,
        };
    }

    private void ResolveShape(
        Telegraph t,
        long tick,
        System.Collections.Generic.List<MineHit> hits,
        System.Func<string, long, bool> isProtected,
        int damage
    )
    {
        // Zero-based offset into the active window and the window's length; only the ring reads
        // them.
        var activeTick = (int)(tick - t.ActiveStartTick);
        var activeLength = (int)(t.ActiveEndTick - t.ActiveStartTick);
        // Players are visited in ordinal id order, so hits come back in a repeatable order.
        foreach (
            var player in _players
                .Values.Where(p => p.Alive && p.Connected)
                .OrderBy(p => p.Id, System.StringComparer.Ordinal)
        )
        {
            if (_hitThisAttack.Contains(player.Id))
                continue;
            if (!Contains(t.Shape, player, activeTick, activeLength))
                continue;
            _hitThisAttack.Add(player.Id);
            hits.Add(HitPlayer(player, t.SourceId, t.Attack, damage, tick, isProtected));
        }
    }

    /// <summary>Exact containment with no rounding in the decision path: every shape predicate is
    /// integer squared distance or integer projection against microunit radii.</summary>
    public static bool Contains(
        HazardShape shape,
        MinePlayer player,
        int activeTick,
        int activeLength
    )
    {
        // Int128 keeps squared micro-pixel distances from overflowing long.
        var dx = (System.Int128)player.Center.XMicroPixels - shape.Center.XMicroPixels;
        var dy = (System.Int128)player.Center.YMicroPixels - shape.Center.YMicroPixels;
        var radiusScale = (System.Int128)FixedVector2.UnitsPerPixel;
        switch (shape.Kind)
        {
            case HazardKind.Circle:
            {
                var radius = (System.Int128)shape.RadiusPixels * radiusScale;
                // The boundary counts: a player exactly one radius away is hit.
                return dx * dx + dy * dy <= radius * radius;
            }
            case HazardKind.Ring:
            {
                // Airborne players clear the ring entirely.
                if (player.Airborne)
                    return false;
                // The ring is a band that moves outward: with radius R and length 3, tick 0 covers
                // 0 to R/3, tick 1 above R/3 to 2R/3, tick 2 above 2R/3 to R; division truncates
                // in microunits.
                var outer = (System.Int128)shape.RadiusPixels * radiusScale * (activeTick + 1) / activeLength;
                var inner = (System.Int128)shape.RadiusPixels * radiusScale * activeTick / activeLength;
                var distanceSquared = dx * dx + dy * dy;
                // On tick 0 the inner check is skipped, so the centre point is covered.
                return distanceSquared <= outer * outer && (activeTick == 0 || distanceSquared > inner * inner);
            }
            default:
            {
                // Any kind other than circle or ring is treated as a box: facing flips dx, so the
                // box reaches from the anchor out to ReachPixels on one side only, within
                // HalfHeightPixels of its row.
                var along = dx * shape.Facing;
                return along >= 0
                    && along <= (System.Int128)shape.ReachPixels * radiusScale
                    && System.Int128.Abs(dy) <= (System.Int128)shape.HalfHeightPixels * radiusScale;
            }
        }
    }

    private MineHit HitPlayer(
        MinePlayer player,
        string sourceId,
        string attack,
        int raw,
        long tick,
        System.Func<string, long, bool> isProtected
    )
    {
        // A protected or dodging player gets an avoided hit carrying the raw damage and zero
        // taken, with no mitigation credited.
        if (isProtected(player.Id, tick) || Effects.IsDodging(player.Id, tick))
            return new MineHit(player.Id, sourceId, attack, raw, 0, true, tick);
        var (after, _, shielded, guarded) = Effects.ResolveHit(player, raw, tick);
        // Guarded and shielded amounts are credited as mitigation without counting an action.
        Observe(player.Id, tick, action: false).DamageMitigated += guarded + shielded;
        // Callers pass only living players, so this logs a downing once, on the hit that causes
        // it.
        if (!player.Alive)
            Log(tick, "player_down", player.Id);
        return new MineHit(player.Id, sourceId, attack, raw, after, false, tick);
    }

    internal MineContribution Observe(string playerId, long tick, bool action = true)
    {
        // Throws for an id without a contribution entry; action false returns the entry without
        // counting an action.
        var contribution = _contributions[playerId];
        if (action)
        {
            contribution.Actions++;
            contribution.LastActionTick = tick;
        }
        return contribution;
    }

    internal void Note(long tick, string kind, string detail)
    {
        // Lets other classes in the assembly add entries to the same event log.
        Log(tick, kind, detail);
    }

    public int HealPlayer(string healerId, string targetId, int amount, long tick)
    {
        // Unlike ApplyHeals, the healer only has to exist: a dead or disconnected healer can still
        // heal a living target.
        if (
            amount <= 0
            || !_players.TryGetValue(targetId, out var target)
            || !target.Alive
            || !_players.ContainsKey(healerId)
        )
            return 0;
        var restored = System.Math.Min(amount, target.MaximumHealth - target.Health);
        // A full-health target returns 0 and credits nothing.
        if (restored <= 0)
            return 0;
        target.Health += restored;
        Observe(healerId, tick, action: false).HealingDone += restored;
        return restored;
    }

    internal void GrantFocus(string playerId, int amount, long tick)
    {
        // Forwards to the focus ledger with the tick.
        Focus.Grant(playerId, amount, tick);
    }

    /// <summary>Healing adds threat, split evenly across every enemy currently present: each living
    /// goblin in the entry hall, or the fighting guardian.</summary>
    public void RecordHealingThreat(string healerId, int healed, System.Guid operationId)
    {
        // Non-positive heals or a non-positive healing threat rate add no threat.
        if (healed <= 0 || _settings.Threat.HealingThreatMilli <= 0)
            return;
        var tables = new System.Collections.Generic.List<ThreatTable>();
        if (Room == MineRoom.EntryHall)
            tables.AddRange(_goblins.Where(g => g.Alive).Select(g => g.Table));
        // The guardian qualifies in the same states that DamageEnemy accepts as present.
        if (Room == MineRoom.GuardianHall && Guardian is > GuardianState.Opening and not GuardianState.Defeated)
            tables.Add(GuardianTable);
        if (tables.Count == 0)
            return;
        // Integer split, truncated: 90 healed at 500 milli over 2 goblins gives 45 / 2 = 22 each.
        var share =
            (long)healed
            * _settings.Threat.HealingThreatMilli
            / 1000L
            / tables.Count;
        foreach (var table in tables)
            table.RecordThreat(healerId, share, operationId);
    }

    public System.Collections.Generic.IReadOnlyList<EnemyView> LiveEnemies()
    {
        // Builds a new list per call, holding the same enemies DamageEnemy treats as present.
        var list = new System.Collections.Generic.List<EnemyView>();
        if (Room == MineRoom.EntryHall)
        {
            foreach (var g in _goblins.Where(x => x.Alive))
                list.Add(
                    new EnemyView(
                        g.Id,
                        g.Center.XMicroPixels,
                        10,
                        14,
                        g.Health,
                        g.MaximumHealth,
                        Small: true
                    )
                );
        }
        // Guardian maximum health comes from configuration, matching the starting GuardianHealth.
        if (Room == MineRoom.GuardianHall && Guardian > GuardianState.Opening && Guardian != GuardianState.Defeated)
            list.Add(
                new EnemyView(
                    GuardianId,
                    GuardianCenter.XMicroPixels,
                    30,
                    40,
                    GuardianHealth,
                    _mine.Guardian.Health,
                    Small: false
                )
            );
        return list;
    }

    private void Log(long tick, string kind, string detail)
    {
        // Entries are appended in call order and never removed.
        _events.Add(new MineEvent(tick, kind, detail));
    }
}
