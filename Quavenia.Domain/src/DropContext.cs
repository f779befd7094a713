namespace Quavenia.Domain;

/// <summary>
/// Where and how a drop is rolled: the tier and realm of the encounter, this week's condition,
/// rare biome and modifiers, and whether this is the character's first clear. Gates are checked
/// against it (<see cref="DropRules.Passes"/>).
/// </summary>
public sealed record DropContext(
    int Tier,
    string Realm,
    IReadOnlyList<string> Conditions,
    IReadOnlyList<string> RareBiomes,
    IReadOnlyList<string> Modifiers,
    bool FirstClear = false);
