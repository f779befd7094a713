namespace Quavenia.Simulation.Boss;

/// <summary>
/// Record of a state transition for a boss.
/// </summary>
public sealed record BossTransition(
    long       ServerTick,
    BossState  From,
    BossState  To,
    string     AttackId,
    string     TargetId);
