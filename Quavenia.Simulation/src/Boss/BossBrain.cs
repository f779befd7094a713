using System.Text.Json;
using Quavenia.Domain;
using Quavenia.Simulation.Combat;

namespace Quavenia.Simulation.Boss;

// The server-side brain of a boss encounter. It owns the number behind the
// boss-health strip, picks an attack a player can read and then carries it
// out, walking toward its prey rather than teleporting. The intensification
// is carried by the HEALTH THRESHOLD (the phase).
//
// Every draw comes from a stream keyed by the seed and the boss's life, so a
// boss run with the same seed, players and definition plays back identically.
// Nothing draws from the stream until the boss is engaged.
public sealed class BossBrain
{
    private readonly BossDefinition _definition;
    private readonly CombatTarget _target;
    private readonly string _seed;
    private readonly FixedVector2 _home;
    private DrawStream _stream;
    private int _life;
    private long _nextSummonAt;
    private string? _lastAttack;
    private string? _stickyTarget;
    private readonly HashSet<string> _resolved = new(StringComparer.Ordinal);
    private string _phaseId = "";

    public BossBrain(BossDefinition definition, CombatTarget target, string seed)
    {
        _definition = definition;
        _target = target;
        _seed = seed;
        _home = target.Center;
        _life = target.Life;
        _stream = new DrawStream($"wb-boss|{seed}|{_life}");
        _phaseId = definition.Phases[0].Id;
    }

    public BossState State { get; private set; } = BossState.Idle;
    public CombatTarget Target => _target;
    public BossDefinition Definition => _definition;
    public int Facing { get; private set; } = 1;
    public long StateEnteredTick { get; private set; }
    /// <summary>The attack last chosen, or null before the first one of this life.</summary>
    public BossAttack? Current { get; private set; }
    public string PhaseId => _phaseId;
    public string? TargetId { get; private set; }
    /// <summary>The aimed position of the current attack.</summary>
    public (long X, long Y) AimPixels { get; private set; }
    public IReadOnlyList<(long X, long Y)> RainPoints { get; private set; } = Array.Empty<(long, long)>();
    /// <summary>
    /// Health percent rounds down and is clamped to 0 to 100. A maximum of zero or less reads as 0.
    /// </summary>
    public int HealthPercent => _target.MaximumHealth <= 0
        ? 0
        : (int)Math.Clamp((long)_target.Health * 100 / _target.MaximumHealth, 0, 100);

    public BossPhase Phase => _definition.Phases.Single(p => p.Id == _phaseId);

    private static long PxX(FixedVector2 v) => v.XMicroPixels / 1_000_000L;
    private static long PxY(FixedVector2 v) => v.YMicroPixels / 1_000_000L;

    private BossStepResult Move(BossState to, long tick, List<BossTransition> transitions, string? attack = null)
    {
        transitions.Add(new BossTransition(tick, State, to, attack ?? Current?.Id, TargetId));
        State = to;
        StateEnteredTick = tick;
        return BossStepResult.None;
    }

    /// <summary>
    /// Picks the target per `BossDefinition.Targeting`: the nearest player, a
    /// random live player, or the highest threat (nearest when nobody has any
    /// threat), keeping the previous target unless it is outdone by 10%.
    /// </summary>
    private string ChooseTarget(IReadOnlyList<CombatPlayer> alive, Func<string, long> threatOf) =>
        alive.Count == 0 ? null!
        : _definition.Targeting == "nearest"
            ? alive.OrderBy(p => Math.Abs(p.Center.XMicroPixels - _target.Center.XMicroPixels)).ThenBy(p => p.Id, StringComparer.Ordinal).First().Id
        : _definition.Targeting == "random_alive"
            ? alive.OrderBy(p => p.Id, StringComparer.Ordinal).ElementAt(_stream.Next(alive.Count)).Id
        : alive.OrderByDescending(p => threatOf(p.Id)).ThenBy(p => p.Id, StringComparer.Ordinal).First() is { } first
          && threatOf(first.Id) == 0
            ? alive.OrderBy(p => Math.Abs(p.Center.XMicroPixels - _target.Center.XMicroPixels)).ThenBy(p => p.Id, StringComparer.Ordinal).First().Id
            : _stickyTarget is { } sticky
              && alive.Any(p => p.Id == sticky)
              && threatOf(first.Id) * 100 < threatOf(sticky) * 110
                ? sticky
                : first.Id;

    public BossStepResult Step(
        long tick,
        IReadOnlyList<CombatPlayer> players,
        Func<string, bool> isProtected,
        Func<string, long> threatOf,
        int aliveAdds = 0)
    {
        var transitions = new List<BossTransition>();
        var hits = new List<EnemyHit>();
        var summons = new List<BossSummonRequest>();
        string? phaseChange = null;

        // A new life re-keys the draw stream, so every life plays back the same.
        if (_target.Life != _life)
        {
            _life = _target.Life;
            _stream = new DrawStream($"wb-boss|{_seed}|{_life}");
            // On respawn the boss returns to where it was constructed, not to where it died.
            _target.Center = _home;
            State = BossState.Idle;
            StateEnteredTick = tick;
            Current = null;
            TargetId = null;
            _stickyTarget = null;
            _phaseId = _definition.Phases[0].Id;
            _lastAttack = null;
        }

        if (!_target.IsAlive)
        {
            // The boss goes to Dead only once, even across repeated dead ticks.
            if (State != BossState.Dead) Move(BossState.Dead, tick, transitions, Current?.Id);
            return new BossStepResult(transitions, hits, summons, null);
        }

        var alive = players.Where(p => p.Alive).ToArray();
        var bossX = PxX(_target.Center);

        // The phase only ever rises; a change is reported once.
        var wanted = _definition.PhaseAt(HealthPercent);
        var currentIndex = _definition.Phases.ToList().FindIndex(p => p.Id == _phaseId);
        // The phase moves only to a later index, so healing never returns it to an earlier phase.
        if (_definition.Phases.ToList().IndexOf(wanted) > currentIndex)
        {
            _phaseId = wanted.Id;
            phaseChange = wanted.Id;
            // Setting the summon time to now lets a new phase's summon fire on this same tick, if
            // the boss is not idle.
            _nextSummonAt = tick; // the phase's summon may begin at once.
        }

        // Summons are paced and capped; an idle boss summons nothing.
        var summon = Phase.Summon;
        if (summon is not null && State != BossState.Idle
            && tick >= _nextSummonAt
            && aliveAdds + summon.Count <= summon.MaximumAlive)
        {
            summons.Add(new BossSummonRequest(summon.Family, summon.Count, _phaseId));
            _nextSummonAt = tick + summon.EveryTicks;
        }

        switch (State)
        {
            case BossState.Idle:
                if (alive.Any(p => Math.Abs(PxX(p.Center) - bossX) <= _definition.DetectRadiusPixels
                                   && Math.Abs(PxY(p.Center) - PxY(_target.Center)) <= 400))
                {
                    // Engaging pushes back any summon that was pending, so the first one comes 60
                    // ticks after aggro.
                    _nextSummonAt = tick + 60; // the first summon waits 60 ticks after aggro
                    Move(BossState.Engaged, tick, transitions);
                }
                break;

            case BossState.Engaged:
                if (alive.Length == 0)
                {
                    TargetId = null;
                    Move(BossState.Idle, tick, transitions);
                    break;
                }

                var nearest = alive
                    .OrderBy(p => Math.Abs(p.Center.XMicroPixels - _target.Center.XMicroPixels))
                    .ThenBy(p => p.Id, StringComparer.Ordinal)
                    .First();

                // Face it, and walk at it: a step of at most the run speed per
                // tick, never past the player.
                var deltaX = PxX(nearest.Center) - bossX;
                Facing = deltaX < 0 ? -1 : 1;
                // Within 40 pixels the boss stands still, which stops it from jittering around the
                // player.
                if (Math.Abs(deltaX) > 40 && _definition.RunSpeedPixelsPerSecond > 0)
                {
                    // The run speed is pixels per second at 30 ticks per second, in micro-pixels
                    // per tick. For example, 90 px/s gives 3,000,000 µpx per tick. The step is
                    // capped at the remaining gap, so it never overshoots.
                    var step = Math.Min(
                        _definition.RunSpeedPixelsPerSecond * 1_000_000L / 30,
                        Math.Abs(nearest.Center.XMicroPixels - _target.Center.XMicroPixels));
                    _target.Center = _target.Center.WithX(_target.Center.XMicroPixels + Math.Sign(deltaX) * step);
                }

                // Attacks wait GapTicks after entering Engaged, which also covers the return from
                // Recover, so that wait is the pause between attacks.
                if (tick - StateEnteredTick < Phase.GapTicks) break;
                // An attack is not repeated twice in a row unless the phase offers only that one;
                // a one-attack phase falls back to the full list.
                var pool = Phase.Attacks.Where(a => a != _lastAttack).ToArray();
                if (pool.Length == 0) pool = Phase.Attacks.ToArray();
                // The pool keeps the phase's listed order, so the same seed picks the same attack.
                var chosen = _definition.Attack(pool[_stream.Next(pool.Length)]);
                Current = chosen;
                _lastAttack = chosen.Id;
                // Target choice runs after the attack draw, so the order of draws stays fixed for
                // replays.
                TargetId = ChooseTarget(alive, threatOf);
                _stickyTarget = TargetId;
                var match = alive.FirstOrDefault(p => p.Id == TargetId);
                // An Id of null means no live player matched, so aim falls back to the nearest
                // player.
                var aim = match.Id is null ? nearest : match;
                Facing = PxX(aim.Center) < bossX ? -1 : 1;
                AimPixels = chosen.Shape == "circle"
                    ? (PxX(aim.Center), PxY(aim.Center))
                    : (bossX, PxY(_target.Center)); // other shapes center on the boss
                // Rain points fall near random live players, jittered by up to 20 pixels either
                // way. Each point takes two draws, so the stream advances by 2 × Count.
                RainPoints = chosen.Shape == "rain"
                    ? Enumerable.Range(0, chosen.Count)
                        .Select(_ => (PxX(alive[_stream.Next(alive.Length)].Center) + _stream.Next(41) - 20,
                                      PxY(_target.Center) + _definition.HalfHeightPixels - 14))
                        .ToArray()
                    : Array.Empty<(long, long)>();
                // A new attack starts with nobody struck, which enables the once-per-attack rule
                // in Strike.
                _resolved.Clear();
                Move(BossState.Telegraph, tick, transitions, chosen.Id);
                break;

            // Current is always set here: Telegraph, Active and Recover are only entered from
            // Engaged, which assigns Current first.
            case BossState.Telegraph when tick - StateEnteredTick >= Current!.TelegraphTicks:
                Move(BossState.Active, tick, transitions);
                Strike(tick, alive, isProtected, hits);
                break;

            case BossState.Active when tick - StateEnteredTick >= Current!.ActiveTicks:
                Move(BossState.Recover, tick, transitions);
                break;

            case BossState.Active:
                Strike(tick, alive, isProtected, hits);
                break;

            case BossState.Recover when tick - StateEnteredTick >= Current!.RecoverTicks:
                Move(BossState.Engaged, tick, transitions);
                break;
        }

        return new BossStepResult(transitions, hits, summons, phaseChange);
    }

    /// <summary>
    /// The hitboxes of the attack shapes. Each player is struck at most once
    /// per attack.
    /// </summary>
    private void Strike(long tick, IReadOnlyList<CombatPlayer> alive, Func<string, bool> isProtected, List<EnemyHit> hits)
    {
        var attack = Current!;
        // Damage is scaled by the phase and rounded up. For example, 25 damage at 110% gives 27.5,
        // which becomes 28.
        var damage = (int)Math.Ceiling(attack.Damage * Phase.DamagePercent / 100.0);
        var originX = PxX(_target.Center);
        var originY = PxY(_target.Center);
        var feetY = originY + _definition.HalfHeightPixels;

        foreach (var player in alive)
        {
            // Rain may test a player who was already hit on an earlier tick; the duplicate check
            // waits until after the shape test.
            if (_resolved.Contains(player.Id) && attack.Shape != "rain") continue;
            var px = PxX(player.Center);
            var py = PxY(player.Center);

            var hit = attack.Shape switch
            {
                // `CircleHit`: Euclidean distance to the aimed point.
                "circle" => Dist(px - AimPixels.X, py - AimPixels.Y) <= attack.RadiusPixels,

                // `BandHit`: a ring of width `BandPixels` around the aim,
                // height-limited.
                "band" => Math.Abs(px - AimPixels.X) <= attack.RadiusPixels
                          && Math.Abs(px - AimPixels.X) >= attack.RadiusPixels - attack.BandPixels
                          && feetY - py <= attack.HeightPixels + 14,

                // `SweepHit`: forward along the facing axis, height-limited,
                // mirrored for a left-facing boss.
                "sweep" => (px - originX) * Facing is var along && along >= 0 && along <= attack.ReachPixels
                           && Math.Abs(py - originY) <= attack.HalfHeightPixels,

                // `SurgeHit`: anyone not high enough above the boss's feet —
                // jumping over it is the way.
                "surge" => feetY - py < attack.SafeAbovePixels,

                // `RainHit`: a ring per falling point.
                _ => RainPoints.Any(point => Dist(px - point.X, py - point.Y) <= attack.RadiusPixels),
            };

            if (!hit) continue;
            // Rain still strikes each player at most once per attack, even when several points
            // overlap them.
            if (attack.Shape == "rain" && _resolved.Contains(player.Id)) continue;
            _resolved.Add(player.Id);
            hits.Add(new EnemyHit(_target.Id, player.Id, damage, isProtected(player.Id), tick));
        }
    }

    private static double Dist(long dx, long dy) => Math.Sqrt((double)dx * dx + (double)dy * dy);
}
