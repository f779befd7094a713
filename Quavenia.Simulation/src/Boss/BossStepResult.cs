using Quavenia.Simulation.Combat;

namespace Quavenia.Simulation.Boss;

/// <summary>
/// Aggregate output of a boss tick: every state transition that occurred this
/// tick, every damage hit registered, every summon request, and the phase the
/// boss has now entered (null if unchanged).
/// </summary>
public sealed record BossStepResult(
    IReadOnlyList<BossTransition> Transitions,
    IReadOnlyList<EnemyHit>       Hits,
    IReadOnlyList<BossSummonRequest> Summons,
    string? PhaseEntered)
{
    /// <summary>
    /// Shared result for ticks where nothing happened; record equality compares the lists by
    /// reference, so fresh empty lists won't equal None.
    /// </summary>
    public static readonly BossStepResult None = new(
        Array.Empty<BossTransition>(),
        Array.Empty<EnemyHit>(),
        Array.Empty<BossSummonRequest>(),
        PhaseEntered: null);
}
