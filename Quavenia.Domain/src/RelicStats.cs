namespace Quavenia.Domain;

/// <summary>
/// A relic's stats: the base item's lines under the relic multiplier with the scaling modifiers
/// laid on (<see cref="Stats"/>), and the independent modifiers the fight reads directly.
/// </summary>
public sealed record RelicStats(IReadOnlyDictionary<string, int> Stats, IReadOnlyDictionary<string, int> Extras);
