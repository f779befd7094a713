using System.Collections.Generic;

namespace Quavenia.Client;

/// <summary>
/// Visible gear/appearance state for a character — which slots show an equipped
/// item vs. being bare. Flat booleans keep the contract trivial; a richer
/// slot→item-key dictionary is carried alongside in the (initially empty)
/// <see cref="Items"/> map.
/// </summary>
public sealed record CharacterAppearance(
    bool Hair = true,
    bool Clothes = true,
    bool Helmet = false,
    bool Chest = false,
    bool Legs = false,
    bool Boots = false,
    CharacterWeapon Weapon = CharacterWeapon.None)
{
    /// <summary>
    /// Per-slot equipment keys — a <c>slot → key</c> map (e.g.
    /// <c>["chest"] = "wizard_gold"</c>). Empty unless set on construction.
    /// </summary>
    public IReadOnlyDictionary<string, string> Items { get; init; } =
        new Dictionary<string, string>();
}
