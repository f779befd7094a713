namespace Quavenia.Simulation.Group;

/// A client request to cast an ability, optionally aimed and targeted.
public sealed record CastRequest(Guid OperationId, string AbilityId, int AimX = 0, string? TargetId = null);

/// Outcome of a cast request: accepted or rejected, possibly flagged as a replay.
public sealed record CastResult(
    bool Accepted, string Reason, bool IsReplay = false,
    int Damage = 0, int Healing = 0, int Targets = 0)
{
    /// <summary>
    /// Rejections carry only the reason; IsReplay stays false and damage, healing and targets stay
    /// zero.
    /// </summary>
    public static CastResult Reject(string reason) => new(false, reason);
}
