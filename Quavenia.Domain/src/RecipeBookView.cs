namespace Quavenia.Domain;

/// <summary>
/// What a character sees when they open the recipe book: their profession standings,
/// the stations nearby, and one page of the recipes they have discovered.
/// </summary>
public sealed record RecipeBookView(
    IReadOnlyList<ProfessionStanding> Professions,
    IReadOnlyList<NearbyStation> Stations,
    IReadOnlyList<RecipeView> Recipes,
    int TotalDiscovered,
    int Page = 0,
    string Kind = "");

/// <summary>One discovered recipe as it appears in the book — kind, tier, and grades.</summary>
public sealed record RecipeView(string Id, string Kind, int Tier, IReadOnlyList<RecipeGradeView> Grades);

/// <summary>A nearby station and the recipe kind it serves.</summary>
public sealed record NearbyStation(Guid StationId, string Kind, bool CanUse, IReadOnlyList<string> Attachments);
