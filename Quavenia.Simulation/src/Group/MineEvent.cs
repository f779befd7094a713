namespace Quavenia.Simulation.Group;

/// <summary>
/// A match beat stamped with the tick it happened. Not a fold input:
/// it is the match's record of itself.
/// </summary>
public sealed record MineEvent(long Tick, string Kind, string Detail);
