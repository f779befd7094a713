namespace Quavenia.Domain;

/// <summary>One worn item: its instance, definition, the body slot it sits in, its rarity and, for a relic, its roll.</summary>
public sealed record EquippedItem(Guid InstanceId, string DefinitionId, string Slot, string Rarity, RelicRoll? Roll);
