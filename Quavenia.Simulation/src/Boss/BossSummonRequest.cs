namespace Quavenia.Simulation.Boss;

/// <summary>
/// Request from a boss to summon minions.
/// </summary>
public sealed record BossSummonRequest(string Family, int Count, string PhaseId);
