using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Simulation.Combat;

/// <summary>Weapon ability numbers.</summary>
public sealed record WeaponStats(Guid ItemInstanceId, int Damage, int SpeedMilli);

/// <summary>An attack attempt and its action timeline, as entered or replayed.</summary>
public sealed record AttackStart(
    Guid OperationId,
    bool Accepted,
    string RejectionCode,
    AttackKind Kind,
    int AimX,
    int AimY,
    long StartTick,
    ActionTimeline Timeline,
    bool Replay = false)
{
    /// <summary>-1 when aiming left, otherwise 1.</summary>
    public int Facing => AimX < 0 ? -1 : 1;
}
