/*
 * Immutable record for a consumable's effect, value, tick duration and chest-only flag.
 */
namespace Quavenia.Domain;

public sealed record ConsumableDefinition(
    string Id, string Name, string Effect,
    int Value, int DurationTicks, bool ChestOnly);
