/*
 * Immutable value pairing a character id and X/Y position with a string-accepting predicate.
 */
namespace Quavenia.World;

public readonly record struct DropCollector(Guid CharacterId, float X, float Y, Func<string, bool> CanAccept);
