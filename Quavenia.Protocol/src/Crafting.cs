/*
 * Immutable positional records for crafting data: recipes nest their grades, and grades nest
 * ingredient records, while stations, professions and craft jobs stand alone.
 */
namespace Quavenia.Protocol;

/// <summary>
/// One entry of RecipeMessage.Grades, pairing its requirements and costs with a CanCraft flag and a
/// nullable Blocker text.
/// </summary>
public sealed record RecipeGradeMessage(
    string Rarity,
    string GradeName,
    int RequiredLevel,
    string Station,
    string Attachment,
    int TimerSeconds,
    long GoldFee,
    IReadOnlyList<RecipeIngredientMessage> Ingredients,
    bool CanCraft,
    string? Blocker);

public sealed record RecipeMessage(
    string Id,
    string Kind,
    int Tier,
    IReadOnlyList<RecipeGradeMessage> Grades);

public sealed record StationMessage(
    Guid StationId,
    string Kind,
    bool CanUse,
    IReadOnlyList<string> Attachments);

public sealed record ProfessionMessage(string Profession, long Experience, int Level);

public sealed record CraftJobMessage(Guid CraftId, string ItemId, string Rarity, long ReadyInSeconds);
