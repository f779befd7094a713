/*
 * Immutable record holding one consumable's level, yield, XP and string-keyed ingredient integers.
 */
using System.Collections.Generic;

namespace Quavenia.Domain;

/// <summary>
/// Generated equality compares Ingredients by dictionary reference, not by contents.
/// </summary>
public sealed record AlchemyRecipe(
        string Consumable,
        int Level,
        int Yield,
        int Xp,
        IReadOnlyDictionary<string, int> Ingredients
);
