/*
 * Immutable records describe a recipe grade's requirements, fees and ingredients, with a craftable
 * flag and blocker.
 */
using System.Collections.Generic;

namespace Quavenia.Domain;

public sealed record RecipeIngredient(string MaterialId, int Need, int Have)
{
    /// <summary>
    /// Equal counts, such as 3 of 3, are not missing.
    /// </summary>
    public bool Missing => Have < Need;
}

public sealed record RecipeGradeView(
    string Rarity,
    string GradeName,
    int RequiredLevel,
    string Station,
    string Attachment,
    int TimerSeconds,
    long GoldFee,
    IReadOnlyList<RecipeIngredient> Ingredients,
    bool CanCraft,
    string Blocker);
