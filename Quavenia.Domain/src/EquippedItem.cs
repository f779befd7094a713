namespace Quavenia.Domain;

/// <summary>One worn item as the gear rules read it: the instance, its definition, the slot it is worn in, its rarity
/// and, for a relic, its roll.</summary>
public sealed record EquippedItem(Guid InstanceId, string DefinitionId, string Slot, string Rarity, RelicRoll? Roll);
