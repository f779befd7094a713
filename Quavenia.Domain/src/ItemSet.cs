/*
 * Immutable item-set description; record equality compares the Pieces list by reference, not by
 * contents.
 */
namespace Quavenia.Domain;

public sealed record ItemSet(
    string Id,
    string Name,
    string Discipline,
    string ArmourClass,
    int Tier,
    IReadOnlyList<string> Pieces,
    SetBonusDefinition Bonus);
