/*
 * Immutable value record pairing an item string with an integer quantity.
 */
namespace Quavenia.World.Generation;

public sealed record LootEntry(string Item, int Quantity);
