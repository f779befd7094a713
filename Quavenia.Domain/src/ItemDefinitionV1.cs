/*
 * Immutable item definition record whose armour class, armour part and set fields default to null,
 * and which defaults to non-stackable.
 */
namespace Quavenia.Domain;

public sealed record ItemDefinitionV1(
    string Id, string Name, string Kind,
    string Family, string Archetype, int Tier,
    string Slot, string Discipline, bool TwoHanded,
    string? ArmourClass = null,
    string? ArmourPart = null,
    string? SetId = null,
    bool Stackable = false);
