/*
 * Ability outcome record; Reject builds a refusal with zero damage and threat.
 */
namespace Quavenia.Simulation.Group;

public sealed record AbilityResult(bool Accepted, string Reason, int Damage = 0, long ThreatAfter = 0, bool IsReplay = false)
{
    public static AbilityResult Reject(string reason) => new(false, reason);
}
