/*
 * Runs one Mine encounter tick by tick for a fixed roster. Players submit held intents, and each
 * Advance turns fresh intents into movement and jump frames, steps the encounter, then applies
 * interact, dodge and ability casts in roster order before advancing the ability runtime. The host
 * keeps per-player timing in its own dictionaries keyed by player id, while health, rooms, effects
 * and outcome live in the encounter and ability cooldowns live in the runtime. Hits accumulate
 * until a snapshot drains them, and a separate per-player view reports slot cooldowns,
 * affordability and unlock state.
 */
using Quavenia.Domain;

namespace Quavenia.Simulation.Group;

/// <summary>
/// Whole-run host for the Mine encounter.  One encounter with all players across
/// both rooms: the host owns the shared room position, dodge timing, per-player
/// cooldowns on the ability system, and the outcome, and produces a single
/// broadcastable snapshot.
/// </summary>
public sealed class MineRunHost
{
    /// <summary>
    /// Positions are held in micro-pixels, where one pixel is 1_000_000 units, so these pixel
    /// values are scaled up where they are used.
    /// </summary>
    public const int MoveSpeedPixelsPerTick = 3;
    public const int RoomWidthPixels = 600;
    public const int JumpAirTicks = 12;
    public const int JumpCooldownTicks = 30;
    public const int DodgeProtectTicks = 9;
    public const int DodgeCooldownTicks = 17;
    public const int DodgeStaminaCost = 25;
    /// <summary>
    /// A stored intent keeps acting for this many ticks: stored at Tick 10, it is fresh for Advance
    /// ticks 11 through 25 and ignored from tick 26.
    /// </summary>
    public const int HeldIntentTicks = 15;

    private readonly GroupCombatSettings _settings;
    private readonly AbilityCatalog _catalog;
    private readonly Func<string, Discipline, int> _levelOf;
    private readonly List<string> _playerOrder;
    private readonly int _runSalt;

    /// <summary>
    /// _held and _heldAt pair each player's latest intent with the Tick it was stored at, and
    /// freshness is judged from the difference between them.
    /// </summary>
    private readonly Dictionary<string, MineIntent> _held = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _heldAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Highest accepted sequence per player; Submit rejects any sequence equal to or lower than it.
    /// </summary>
    private readonly Dictionary<string, long> _lastSequence = new(StringComparer.Ordinal);
    /// <summary>
    /// These three maps hold the tick until which a player is airborne and the ticks from which a
    /// jump or a dodge is allowed again. A missing entry reads as 0, which means grounded and
    /// ready.
    /// </summary>
    private readonly Dictionary<string, long> _airborneUntil = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _jumpReady = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _dodgeReady = new(StringComparer.Ordinal);
    /// <summary>
    /// Last nonzero horizontal direction per player, passed to casts; it reads as 0 if the player
    /// has never moved.
    /// </summary>
    private readonly Dictionary<string, int> _facing = new(StringComparer.Ordinal);
    /// <summary>
    /// Hits collected across Advance calls until Snapshot drains them.
    /// </summary>
    private readonly List<MineHit> _recentHits = [];

    public MineRunHost(
        GroupCombatSettings settings,
        Guid runId,
        IEnumerable<(string PlayerId, CombatRole Role)> players,
        AbilityCatalog? catalog = null,
        Func<string, Discipline, int>? levelOf = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? loadouts = null,
        IReadOnlyDictionary<string, GearProfile>? gear = null)
    {
        _settings = settings;
        _catalog = catalog ?? AbilityCatalog.LoadDefault();
        // Without a level lookup, every player counts as level 100 for unlock checks.
        _levelOf = levelOf ?? ((_, _) => 100);
        var roster = players.ToArray();
        Encounter = new BrokenMineEncounter(settings, runId, roster, _catalog, gear);
        Runtime = new AbilityRuntime(Encounter, _catalog, _levelOf);
        // Roster order fixes the order in which button inputs resolve and players appear in
        // snapshots, and each player's index also feeds the operation id.
        _playerOrder = roster.Select(p => p.PlayerId).ToList();
        // The hash of the run id fills the first four bytes of every operation id.
        _runSalt = runId.GetHashCode();

        // A supplied loadout wins; players missing from it get the six defaults for their role.
        foreach (var (id, role) in roster)
            Runtime.SetLoadout(id, loadouts is not null && loadouts.TryGetValue(id, out var l)
                ? l
                : DefaultLoadout(role));
    }

    public BrokenMineEncounter Encounter { get; }
    public AbilityRuntime Runtime { get; }
    public long Tick { get; private set; }
    public bool Finished => Encounter.Outcome != MineOutcome.InProgress;

    /// <summary>A standard loadout per role: six abilities.</summary>
    public static IReadOnlyList<string> DefaultLoadout(CombatRole role) => role switch
    {
        CombatRole.Vanguard => ["shield_bash", "taunt", "brace", "guarding_stance", "shield_rush", "rally"],
        CombatRole.Warden => ["stream", "mend", "ward", "mend_burst", "renewal", "sanctuary"],
        _ => ["lunge", "throwing_knife", "whirl", "weak_point_strike", "dash_strike", "execute"]
    };

    public bool Disconnect(string playerId)
    {
        // Dropping the held intent keeps it from replaying in the input loop or after a reconnect.
        _held.Remove(playerId);
        return Encounter.Disconnect(playerId, Tick);
    }

    public bool Reconnect(string playerId) => Encounter.Reconnect(playerId, Tick);

    /// <summary>Store the player's held intent; returns null on success or a reason.</summary>
    public string? Submit(string playerId, MineIntent intent)
    {
        // Checks run in this order, so a stale sequence from a disconnected player reports
        // stale_sequence. The sequence is recorded only when every check passes.
        if (!Encounter.Players.TryGetValue(playerId, out var player)) return "unknown_player";
        if (Finished) return "run_finished";
        // Slot 0 means no cast, and slots 1 to 6 are loadout slots.
        if (intent.MoveX is < -1 or > 1 || intent.Slot is < 0 or > 6) return "intent_invalid";
        if (_lastSequence.TryGetValue(playerId, out var last) && intent.Sequence <= last)
            return "stale_sequence";
        if (!player.Connected) return "not_connected";
        _lastSequence[playerId] = intent.Sequence;
        _held[playerId] = intent;
        _heldAt[playerId] = Tick;
        if (intent.MoveX != 0) _facing[playerId] = intent.MoveX;
        return null;
    }

    /// <summary>Advance one tick; returns this tick's hits for the broadcast.</summary>
    public IReadOnlyList<MineHit> Advance()
    {
        Tick++;
        var tick = Tick;

        // Movement and jumps compose into one shared frame.
        var frames = new List<PlayerFrame>();
        foreach (var player in Encounter.Players.Values.Where(p => p.Connected && p.Alive))
        {
            var intent = _held.GetValueOrDefault(player.Id);
            var fresh = intent is not null && tick - _heldAt[player.Id] <= HeldIntentTicks;
            var xMicro = player.Center.XMicroPixels;
            if (fresh && intent!.MoveX != 0)
            {
                // Room index n starts at n * 1000 pixels, and movement is clamped to the 600-pixel
                // span from there.
                var roomMin = (int)Encounter.Room * 1000L * 1_000_000L;
                // Example: 3 pixels per tick with a 20% move penalty and +10% gear speed gives
                // 3_000_000 * 80 * 110 / 10_000 = 2_640_000 micro-pixels, which is 2.64 pixels.
                var stride = MoveSpeedPixelsPerTick * 1_000_000L
                    * (100 - Encounter.Effects.MovePenaltyPercent(player.Id, tick))
                    * (100 + Encounter.Gear(player.Id).MoveSpeedPercent) / 10_000;
                xMicro = Math.Clamp(xMicro + intent.MoveX * stride, roomMin, roomMin + RoomWidthPixels * 1_000_000L);
            }
            // Jump fires on the held intent being fresh and the cooldown being clear.
            if (fresh && intent!.Jump && tick >= _jumpReady.GetValueOrDefault(player.Id))
            {
                // A jump at tick 50 leaves the player airborne for ticks 50 to 61 and blocks the
                // next jump until tick 80.
                _jumpReady[player.Id] = tick + JumpCooldownTicks;
                _airborneUntil[player.Id] = tick + JumpAirTicks;
            }
            frames.Add(new PlayerFrame(
                player.Id,
                new FixedVector2(xMicro, player.Center.YMicroPixels),
                tick < _airborneUntil.GetValueOrDefault(player.Id)));
        }

        // The encounter resolves this tick's frames first, so the button inputs below act on the
        // post-hit state.
        var hits = Encounter.Step(tick, frames, static (_, _) => false);

        // Button inputs fire after the tick's hits land: dodge, interact, and abilities.
        foreach (var id in _playerOrder)
        {
            var player = Encounter.Players[id];
            // Finished is checked again for each player because an earlier player's action in this
            // loop can end the run.
            if (!player.Alive || !player.Connected || Finished) continue;   // death voids intents
            // Uses the same freshness window as movement, so a held button repeats its action on
            // every tick until the intent goes stale or is replaced.
            if (!_held.TryGetValue(id, out var intent) || tick - _heldAt[id] > HeldIntentTicks) continue;
            if (intent.Interact && Encounter.Room == MineRoom.Gallery)
                Encounter.ClearRubble(id, tick);
            if (intent.Dodge)
                TryDodge(id, tick);
            if (intent.Slot != 0)
                Cast(id, intent, tick);
        }

        // The runtime advances only after this tick's casts are made, and not at all once the run
        // has ended.
        if (!Finished) Runtime.Advance(tick);
        _recentHits.AddRange(hits);
        return hits;
    }

    private void TryDodge(string id, long tick)
    {
        // The cooldown is checked before stamina, and the cooldown is set only after stamina is
        // spent. A failed spend therefore costs nothing and leaves the dodge ready.
        if (tick < _dodgeReady.GetValueOrDefault(id)) return;
        if (!Encounter.Effects.Stamina.TrySpend(id, DodgeStaminaCost, tick)) return;
        _dodgeReady[id] = tick + DodgeCooldownTicks;
        // Protection is granted up to tick + 9, and the next dodge opens at tick + 17.
        Encounter.Effects.GrantDodge(id, tick + DodgeProtectTicks);
        Encounter.RecordAction(id, tick);
    }

    private void Cast(string id, MineIntent intent, long tick)
    {
        var ability = Runtime.SlotAbility(id, intent.Slot);
        if (ability is null) return;
        var facing = _facing.GetValueOrDefault(id);
        // An unknown target id is dropped to null rather than rejected.
        var target = intent.TargetId is not null && Encounter.Players.ContainsKey(intent.TargetId)
            ? intent.TargetId
            : null;
        // The tick is part of the operation id, so a held intent yields a new id on each tick it
        // casts.
        Runtime.Cast(id, new CastRequest(
            OperationFor("act", id, intent.Sequence, tick), ability, facing, target), tick);
    }

    /// <summary>A full-state snapshot for the player-position + boss-health broadcasts.</summary>
    public MineSnapshotView Snapshot(bool drainHits = true)
    {
        var e = Encounter;
        // The micro-pixel x is divided by 1_000_000, which truncates it to whole pixels.
        var players = _playerOrder.Select(id => e.Players[id]).Select(p => new MinePlayerView(
            p.Id,
            p.Role,
            (int)(p.Center.XMicroPixels / 1_000_000),
            p.Health,
            p.MaximumHealth,
            p.Alive,
            p.Connected,
            p.Airborne,
            e.Shields.RemainingAt(p.Id, Tick))).ToArray();
        var goblins = e.Goblins.Select(g => new MineGoblinView(
            g.Id,
            (int)(g.Center.XMicroPixels / 1_000_000),
            g.Health,
            g.MaximumHealth)).ToArray();
        // Hits are copied before clearing so the returned view keeps them. With drainHits false,
        // the same hits also appear in the next snapshot.
        var hits = _recentHits.ToArray();
        if (drainHits) _recentHits.Clear();
        return new MineSnapshotView(
            Tick,
            e.Room,
            e.Outcome,
            e.Guardian,
            e.GuardianHealth,
            _settings.Mine.Guardian.Health,
            (int)(e.GuardianCenter.XMicroPixels / 1_000_000),
            e.WeakPoints.IsExposed("stone_guardian", Tick),
            e.RubbleProgress,
            _settings.Mine.Gallery.RubbleTicksRequired,
            players,
            goblins,
            e.ActiveTelegraph,
            e.ActiveCollapse,
            hits);
    }

    /// <summary>A player's private costed-ability view.</summary>
    public SelfView SelfViewOf(string playerId)
    {
        var slots = new List<SlotView>();
        // A slot with no ability, or one the catalog cannot find, is reported empty, with zero
        // cooldown and as neither affordable nor unlocked.
        for (var slot = 1; slot <= 6; slot++)
        {
            var abilityId = Runtime.SlotAbility(playerId, slot);
            var definition = abilityId is null ? null : _catalog.Find(abilityId);
            if (definition is null)
            {
                slots.Add(new SlotView(slot, null, null, 0, false, false));
                continue;
            }
            var level = _levelOf(playerId, definition.DisciplineValue);
            // Resources other than stamina, guard and focus read as int.MaxValue, so such
            // abilities always show as affordable.
            var balance = definition.ResourceValue switch
            {
                AbilityResource.Stamina => Encounter.Effects.Stamina.At(playerId, Tick),
                AbilityResource.Guard => Encounter.Effects.Guard.At(playerId, Tick),
                AbilityResource.Focus => Encounter.Focus.At(playerId, Tick),
                _ => int.MaxValue
            };
            slots.Add(new SlotView(
                slot,
                definition.Id,
                definition.Name,
                (int)Math.Max(0, Runtime.ReadyAtTick(playerId, definition.Id) - Tick),
                balance >= definition.Cost,
                level >= definition.UnlockLevel));
        }
        return new SelfView(
            slots,
            Encounter.Effects.Stamina.At(playerId, Tick),
            Encounter.Effects.Guard.At(playerId, Tick),
            Encounter.Focus.At(playerId, Tick),
            (int)Math.Max(0, _dodgeReady.GetValueOrDefault(playerId) - Tick));
    }

    /// <summary>Stable-per-run operation id, tick-based so a retried cast still maps
    /// to one operation.</summary>
    private Guid OperationFor(string kind, string playerId, long sequence, long tick)
    {
        // Bytes 0 to 3 hold the run salt, 4 to 7 the sequence cut to 32 bits, 8 the first
        // character of kind, 9 to 11 the low 24 bits of the tick, and 12 to 15 the player's roster
        // index, which is -1 for a player not on the roster.
        var bytes = new byte[16];
        BitConverter.GetBytes(_runSalt).CopyTo(bytes, 0);
        BitConverter.GetBytes((int)sequence).CopyTo(bytes, 4);
        bytes[8] = (byte)kind[0];
        bytes[9] = (byte)tick;
        bytes[10] = (byte)(tick >> 8);
        bytes[11] = (byte)(tick >> 16);
        BitConverter.GetBytes(_playerOrder.IndexOf(playerId)).CopyTo(bytes, 12);
        return new Guid(bytes);
    }
}
