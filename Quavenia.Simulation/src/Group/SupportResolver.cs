/*
 * Records the outcome of a support action: acceptance, reason, heals applied per target, and focus
 * left afterward.
 */
namespace Quavenia.Simulation.Group;

public sealed record HealApplied(string TargetId, int Amount);

public sealed record SupportResult(
    bool Accepted,
    string Reason,
    IReadOnlyList<HealApplied> Heals,
    int FocusAfter,
    bool IsReplay = false)
{
    /// <summary>
    /// Rejections carry no heals, and focus defaults to zero.
    /// </summary>
    public static SupportResult Reject(string reason, int focus = 0)
        => new(false, reason, Array.Empty<HealApplied>(), focus);

    /// <summary>
    /// Zero when no heals were applied.
    /// </summary>
    public int TotalHealing => Heals.Sum(h => h.Amount);
}
