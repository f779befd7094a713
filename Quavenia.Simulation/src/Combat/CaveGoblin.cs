namespace Quavenia.Simulation.Combat;
// The server-only Cave Goblin brain (ADR 0010).
//
// A pure, bounded, server-owned six-state machine — Idle -> Detect ->
// Approach -> Telegraph -> Attack -> Recover, with a Dead state for respawn —
// as a separate, lightweight brain that REUSES the player's authoritative
// movement body physics (MovementSimulator) but never depends on a player's
// Peer. ADR 0010 §3a's firm rule holds: the movement brain is player-only and
// untouched; this goblin is the lighter sibling, the seam future enemies drop
// into. It owns no actor id (the client prediction must not reconcile it), no
// network, no owner — the arena clamps any identity/direction it proposes
// (ADR 0010 §9e: identity from the server, never a client message). Every
// transition is a structured result the arena emits as gameplay.enemy.state
// .changed; the attack window resolves into combat.EnemyHit records the arena
// maps to combat.damaged/died via Combat.Resolve.

using System.Linq;

public sealed class CaveGoblin
{
    // The allowed transition graph (ADR 0010 §5b). Any other move is a
    // bug and Enter() rejects it; Dead is reachable from anywhere (cave-in) and
    // only leads back to Idle on respawn.
    public static readonly IReadOnlyDictionary<GoblinState, GoblinState[]> AllowedTransitions =
        new Dictionary<GoblinState, GoblinState[]>
        {
            [GoblinState.Idle] = [GoblinState.Detect, GoblinState.Dead],
            [GoblinState.Detect] = [GoblinState.Approach, GoblinState.Idle, GoblinState.Dead],
            [GoblinState.Approach] = [GoblinState.Telegraph, GoblinState.Idle, GoblinState.Dead],
            [GoblinState.Telegraph] = [GoblinState.Attack, GoblinState.Dead],
            [GoblinState.Attack] = [GoblinState.Recover, GoblinState.Dead],
            [GoblinState.Recover] = [GoblinState.Approach, GoblinState.Idle, GoblinState.Dead],
            [GoblinState.Dead] = [GoblinState.Idle],
        };

    private readonly CaveGoblinSettings _settings;
    private readonly MovementSettings _movement;
    private readonly MovementCollisionWorld _world;
    private readonly FixedVector2 _home;
    private MovementState _body;
    private bool _blockedLastTick;
    /// <summary>
    /// Player ids are compared ordinally, matching the ordinal sort used for candidates.
    /// </summary>
    private readonly HashSet<string> _resolvedThisAttack = new(StringComparer.Ordinal);

    public CaveGoblin(CombatTarget target, CaveGoblinSettings settings, MovementSettings playerMovement, MovementCollisionWorld world)
    {
        Target = target ?? throw new ArgumentNullException(nameof(target));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // The goblin reuses the player's body physics, tuned to its own speed
        // and size (ADR 0010 §5b): same gravity/jump, slower run, smaller box.
        _movement = (playerMovement ?? throw new ArgumentNullException(nameof(playerMovement))) with
        {
            RunSpeedPixelsPerSecond = settings.RunSpeedPixelsPerSecond,
            ColliderWidthPixels = settings.HalfWidthPixels * 2,
            ColliderHeightPixels = settings.HalfHeightPixels * 2,
        };
        // The adjusted settings are validated here, so an invalid goblin size or speed fails at
        // construction rather than mid-tick.
        _movement.Validate();
        _home = FixedVector2.FromPixels(settings.HomeXPixels, settings.HomeYPixels);
        // The body starts at home rather than at the movement spawn point, and the target's center
        // is placed to match.
        _body = MovementState.AtSpawn(_movement) with { Position = _home };
        Target.Center = _home;
    }

    public CombatTarget Target { get; }
    public GoblinState State { get; private set; } = GoblinState.Idle;
    public long StateEnteredTick { get; private set; }
    public string? TargetPlayerId { get; private set; }
    public int Facing { get; private set; } = 1;
    public FixedVector2 Home => _home;

    // One authoritative tick. players: the alive, joined candidates (the
    // arena pre-filters); isProtected: the zone-death protection window.
    public GoblinStepResult Step(long serverTick, IReadOnlyList<CombatPlayer> players, Func<string, bool> isProtected)
    {
        ArgumentNullException.ThrowIfNull(players);
        ArgumentNullException.ThrowIfNull(isProtected);
        var transitions = new List<GoblinTransition>();
        var hits = new List<EnemyHit>();
        // A caught-in-a-cave-in goblin is already Dead (CombatMvp.KillPlayer) —
        // it just respawns (below). This only catches a kill that found it
        // alive.
        if (!Target.IsAlive && State is not GoblinState.Dead)
        {
            // The target is not alive at this point, so the Dead case below does not respawn on
            // this same tick.
            Enter(GoblinState.Dead, serverTick, transitions);
        }

        // ADR 0010 §3 / §9g: when no player can be detected (none within the
        // detect radius, or the only one is beyond the leash) the goblin leaves
        // Detect for Idle — this arena's Patrol stand-in (an always-Patrol loop
        // would just never settle). Detection is LEASH-gated here, so a player
        // the goblin has already chased out of its leash area is ignored: it
        // neither re-picks a stale lock nor is protected by its own territory.
        var ordered = players.OrderBy(player => player.Id, StringComparer.Ordinal).ToArray();
        var elapsed = serverTick - StateEnteredTick;
        // The cast to nullable makes FirstOrDefault return null when the locked player is absent
        // from this tick's candidates, so a departed player reads as "not in leash" instead of a
        // default struct.
        CombatPlayer? locked = TargetPlayerId is null ? null : ordered.Cast<CombatPlayer?>().FirstOrDefault(p => p!.Value.Id == TargetPlayerId);
        var targetInLeash = locked is { Alive: true } && WithinLeash(locked.Value.Center);
        var wantVelocity = 0.0;
        switch (State)
        {
            case GoblinState.Dead:
                // Coffin respawn (ADR 0010 §9i): once the target is alive again
                // the body returns home and the state machine restarts at Idle.
                // CombatMvp revives the target separately.
                if (Target.IsAlive)
                {
                    // AtSpawn resets the whole body, velocity included, before it is moved to
                    // home, so no motion carries over from before death.
                    _body = MovementState.AtSpawn(_movement) with { Position = _home };
                    Enter(GoblinState.Idle, serverTick, transitions);
                }
                break;
            case GoblinState.Idle:
                var fresh = NearestDetectable(ordered);
                if (fresh is not null)
                {
                    Enter(GoblinState.Detect, serverTick, transitions, fresh.Value.Id);
                }
                else
                {
                    // Within 4 px of home counts as arrived, so the goblin does not jitter back
                    // and forth over its spawn point.
                    wantVelocity = HorizontalToward(_home, stopWithinPixels: 4); // walk back to the coffin
                }
                break;
            case GoblinState.Detect:
                if (!targetInLeash) // target lost, dead or outside the leash
                {
                    Enter(GoblinState.Idle, serverTick, transitions);
                }
                else if (elapsed >= _settings.DetectTicks)
                {
                    Enter(GoblinState.Approach, serverTick, transitions, TargetPlayerId);
                }
                break;
            case GoblinState.Approach:
                // Approach is leash-gated too: leaving the leash area resets the
                // goblin to Idle (ADR 0010 §3) — terminating chases.
                if (!targetInLeash)
                {
                    Enter(GoblinState.Idle, serverTick, transitions);
                }
                else if (InAttackRange(locked!.Value.Center))
                {
                    // locked is non-null here because targetInLeash was true. Facing is fixed
                    // toward the target before Telegraph, and Telegraph and Attack request no
                    // velocity, so the facing set at line 205 never changes mid-swing and the hit
                    // box stays on this side.
                    Facing = locked.Value.Center.XMicroPixels < _body.Position.XMicroPixels ? -1 : 1;
                    Enter(GoblinState.Telegraph, serverTick, transitions, TargetPlayerId);
                }
                else
                {
                    // Walk to just inside strike range (not onto the target), so
                    // the goblin closes the gap without overlapping the player —
                    // the body physics clamp at walls (ADR 0010 §5b).
                    wantVelocity = HorizontalToward(locked.Value.Center, _settings.AttackRangePixels - 4);
                }
                break;
            case GoblinState.Telegraph:
                if (elapsed >= _settings.TelegraphTicks)
                {
                    // Clearing here, before entering Attack, resets the once-per-swing set. Each
                    // new swing can hit the same players again, but no player is hit twice within
                    // one swing.
                    _resolvedThisAttack.Clear();
                    Enter(GoblinState.Attack, serverTick, transitions, TargetPlayerId);
                    // The first strike is resolved on the same tick Attack is entered, so the
                    // active window's opening tick can land a hit. The Attack case then keeps
                    // resolving for the remaining AttackActiveTicks - 1 ticks.
                    ResolveAttack(serverTick, ordered, isProtected, hits);
                }
                break;
            case GoblinState.Attack:
                if (elapsed >= _settings.AttackActiveTicks)
                {
                    Enter(GoblinState.Recover, serverTick, transitions, TargetPlayerId);
                }
                else
                {
                    ResolveAttack(serverTick, ordered, isProtected, hits);
                }

                break;
            case GoblinState.Recover:
                if (elapsed >= _settings.RecoverTicks)
                {
                    // Re-engage the nearest player in the leash.
                    var next = NearestDetectable(ordered, _settings.LeashRadiusPixels);
                    if (next is not null)
                    {
                        Enter(GoblinState.Approach, serverTick, transitions, next.Value.Id);
                    }
                    else
                    {
                        Enter(GoblinState.Idle, serverTick, transitions);
                    }
                }

                break;
        }

        // Movement is shared movement physics (ADR 0010 §5b), fed as axis state,
        // never touching a player Peer.
        if (State is not GoblinState.Dead)
        {
            var result = MovementSimulator.Step(
                _body,
                new MovementInput(wantVelocity, JumpPressed: _blockedLastTick && wantVelocity != 0 && _body.IsGrounded),
                _movement,
                _world,
                Math.Max(1, serverTick));
            // This is kept for the next tick's jump decision only, so a hop lags one tick behind
            // the collision that caused it.
            _blockedLastTick = result.HitHorizontal;
            _body = result.State;
            if (wantVelocity != 0)
            {
                Facing = wantVelocity < 0 ? -1 : 1;
            }
        }

        // The combat target's center follows the body every tick, including while dead, so hits
        // and kills use the current position.
        Target.Center = _body.Position;
        return new GoblinStepResult(transitions, hits);
    }

    public static bool IsAllowed(GoblinState from, GoblinState to) => AllowedTransitions[from].Contains(to);

    /// <summary>
    /// Every state change goes through here, so each one is checked against the graph and recorded
    /// with its tick. A disallowed move throws instead of being silently applied.
    /// </summary>
    private void Enter(GoblinState next, long serverTick, List<GoblinTransition> transitions, string? targetId = null)
    {
        if (!IsAllowed(State, next))
        {
            throw new InvalidOperationException($"Cave Goblin transition {State} -> {next} is not in the allowed graph.");
        }

        transitions.Add(new GoblinTransition(serverTick, State, next, targetId));
        State = next;
        StateEnteredTick = serverTick;
        // Transitions that pass no id, such as to Idle or Dead, clear the lock.
        TargetPlayerId = targetId;
    }

    // Active-window strike: each living candidate inside the attack hit box is
    // struck at most once per Attack entry; a protected one takes zero damage.
    private void ResolveAttack(long serverTick, CombatPlayer[] players, Func<string, bool> isProtected, List<EnemyHit> hits)
    {
        // Settings are in whole pixels and positions in micro-pixels, where 1 px = 1,000,000. A
        // reach of 20 px becomes 20,000,000.
        var reachMicro = _settings.AttackReachPixels * 1_000_000L;
        var halfHeightMicro = _settings.AttackHalfHeightPixels * 1_000_000L;
        var origin = _body.Position;
        // The hit box extends only on the facing side. With Facing 1, x at 100 px and reach 20 px,
        // it spans 100..120 px; with Facing -1 it spans 80..100 px. Both edges are inclusive.
        var minX = Facing > 0 ? origin.XMicroPixels : origin.XMicroPixels - reachMicro;
        var maxX = Facing > 0 ? origin.XMicroPixels + reachMicro : origin.XMicroPixels;
        foreach (var player in players)
        {
            if (!player.Alive || _resolvedThisAttack.Contains(player.Id))
            {
                continue;
            }

            if (player.Center.XMicroPixels < minX || player.Center.XMicroPixels > maxX
                || Math.Abs(player.Center.YMicroPixels - origin.YMicroPixels) > halfHeightMicro)
            {
                continue;
            }

            _resolvedThisAttack.Add(player.Id);
            // isProtected is queried only for players actually inside the box. A protected player
            // is still recorded, with zero damage, and still uses up this swing's single hit.
            var protectedNow = isProtected(player.Id);
            hits.Add(new EnemyHit(
                Target.Id,
                player.Id,
                protectedNow ? 0 : _settings.AttackDamage,
                protectedNow,
                serverTick));
        }
    }

    // A candidate is a living, joined player whose CURRENT center is within the
    // detect radius AND inside the goblin's leash area (ADR 0010 §3: "no player
    // within detection radius AND inside the leash area" → Idle). The leash
    // gate is what stops a player who has chased the goblin out of its zone
    // from still reading as "detectable" — without it the goblin reverses back
    // into attack range every tick, never settling (Recover→Approach oscillates
    // at 6⇄30px, never the ≥32px that'd send it to Idle) and never respawning
    // because the player it's stuck chasing never wanders into its own strike
    // box — 2026-10-02 live regression.
    private CombatPlayer? NearestDetectable(CombatPlayer[] players, int? radiusPixels = null)
    {
        var detectMicro = (radiusPixels ?? _settings.DetectRadiusPixels) * 1_000_000L;
        CombatPlayer? nearest = null;
        // Distances are squared in BigInteger because micro-pixel coordinates overflow a long when
        // squared. For example, 10,000 px is 1e10 micro, and its square, 1e20, exceeds the long
        // maximum of about 9.2e18.
        System.Numerics.BigInteger bestSquared = 0;
        foreach (var player in players)
        {
            if (!player.Alive || !WithinLeash(player.Center))
            {
                continue;
            }

            System.Numerics.BigInteger dx = player.Center.XMicroPixels - _body.Position.XMicroPixels;
            System.Numerics.BigInteger dy = player.Center.YMicroPixels - _body.Position.YMicroPixels;
            var squared = (dx * dx) + (dy * dy);
            if (squared > (System.Numerics.BigInteger)detectMicro * detectMicro)
            {
                continue;
            }

            // The input is pre-sorted by ordinal id and only a strictly smaller distance replaces
            // the best, so on equal distances the lowest id wins.
            if (nearest is null || squared < bestSquared) // ordered input makes ties deterministic
            {
                nearest = player;
                bestSquared = squared;
            }
        }

        return nearest;
    }

    private bool WithinLeash(FixedVector2 point)
    {
        System.Numerics.BigInteger dx = point.XMicroPixels - _home.XMicroPixels;
        System.Numerics.BigInteger dy = point.YMicroPixels - _home.YMicroPixels;
        System.Numerics.BigInteger leash = (System.Numerics.BigInteger)_settings.LeashRadiusPixels * 1_000_000;
        // The check is inclusive, so a point exactly on the leash radius counts as inside.
        return (dx * dx) + (dy * dy) <= leash * leash;
    }

    private bool InAttackRange(FixedVector2 point) => Math.Abs(point.XMicroPixels - _body.Position.XMicroPixels)
            <= _settings.AttackRangePixels * 1_000_000L
        && Math.Abs(point.YMicroPixels - _body.Position.YMicroPixels)
            <= _settings.AttackHalfHeightPixels * 1_000_000L;

    // Desired input toward a point: the sign of the dx, but 0 once within
    // stopWithinPixels — the goblin stops at its destination instead of
    // overshooting.
    private double HorizontalToward(FixedVector2 point, int stopWithinPixels)
    {
        var dx = point.XMicroPixels - _body.Position.XMicroPixels;
        return Math.Abs(dx) <= stopWithinPixels * 1_000_000L ? 0 : Math.Sign(dx);
    }
}
