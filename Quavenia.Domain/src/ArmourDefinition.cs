/*
 * Immutable records describing armour classes and accessory archetypes.
 */
namespace Quavenia.Domain;

/// <summary>
/// Record equality compares PartNames by reference, not by dictionary contents.
/// </summary>
public sealed record ArmourClass(
    string Id, string Name, string Discipline,
    int DefencePermille, int HealthPerDefence,
    string Prefix, Dictionary<string, string> PartNames,
    SetBonusDefinition SetBonus);

public sealed record AccessoryArchetype(
    string Id, string Name, string Slot,
    string Stat, string Baseline, int Permille);
