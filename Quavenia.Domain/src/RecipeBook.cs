namespace Quavenia.Domain;

/// <summary>
/// What a traveller knows about making things. Nobody starts knowing how to craft anything; they read a
/// pamphlet, watch someone at a forge, or simply work with something long enough. Once a
/// recipe is known it stays known, except when the realm is wiped, because that wipe is the designer's
/// remedy and everything else is meant to outlast a single traveller.
/// </summary>
public static class RecipeBookBuilder
{
    /// <summary>Gear is the only kind with grades and stations and timers; the other two are flat.</summary>
    public const string Gear = "gear";
    public const string Attachment = "attachment";
    public const string Potion = "potion";

    /// <summary>Twelve rows a screen is what fits the 64x18 grid with an overlay box; one spare row keeps
    /// the box clear of the paging line.</summary>
    public const int PageSize = 12;

    public static readonly IReadOnlyList<string> Kinds = ["gear", "attachment", "potion"];

    /// <summary>
    /// Every distinct material a recipe spends once it is discovered, across every grade and both
    /// destinations. Discovery is deliberately generous: knowing how to make something means knowing what
    /// it takes once, not once paid for out of one particular pocket. A diamond chestplate reads its
    /// electrum, its diamond and its obsidian in every grade it can be made.
    /// </summary>
    public static IReadOnlyCollection<string> AllMaterialsOf(
        string kind, string id, ItemCatalog items, GearCraftingCatalog crafting, AlchemyCatalog alchemy)
    {
        // Any kind that is neither gear nor attachment falls through to the alchemy lookup. An
        // unknown id there gives an empty set of materials, not an exception.
        return kind switch
        {
            Gear => crafting.Grades
                .SelectMany(g => crafting.Plan(items, id, g.Rarity).Ingredients.Keys).Distinct().ToArray(),
            Attachment => crafting.AttachmentOf(id)?.Ingredients.Keys.ToArray() ?? [],
            _ => alchemy.RecipeOf(id)?.Ingredients.Keys.ToArray() ?? []
        };
    }

    /// <summary>
    /// Every recipe the realm can teach, ordered by tier, then by kind, then by id. Candidates for
    /// discovery, not a list of what any one traveller knows.
    /// </summary>
    public static IReadOnlyList<(string Kind, string Id, int Tier)> AllRecipes(
        ItemCatalog items, GearCraftingCatalog crafting, AlchemyCatalog alchemy) =>
        [
            .. items.Definitions.Where(crafting.IsCraftable).Select(i => (Kind: Gear, i.Id, i.Tier))
                .Concat(crafting.Attachments.Select(a => (Kind: Attachment, a.Id, Tier: 0)))
                .Concat(alchemy.Recipes.Select(r => (Kind: Potion, Id: r.Consumable, Tier: 0)))
                .OrderBy(r => r.Tier).ThenBy(r => r.Kind, StringComparer.Ordinal)
                .ThenBy(r => r.Id, StringComparer.Ordinal)
        ];

    /// <summary>
    /// What a single action learns from: every recipe that spends at least one material the traveller
    /// currently holds.
    /// </summary>
    public static IReadOnlyCollection<string> Discover(
        IReadOnlyDictionary<string, int> stacks, ItemCatalog items, GearCraftingCatalog crafting, AlchemyCatalog alchemy) =>
        AllRecipes(items, crafting, alchemy)
            .Where(r => AllMaterialsOf(r.Kind, r.Id, items, crafting, alchemy).Any(m => stacks.GetValueOrDefault(m) > 0))
            .Select(r => Key(r.Kind, r.Id)).ToArray();

    /// <summary>
    /// The colon joins kind and id into the key that the discovered set is checked against, so
    /// changing this format stops existing entries from matching.
    /// </summary>
    public static string Key(string kind, string id) => kind + ":" + id;

    /// <summary>How many distinct materials of a recipe, across all its grades, the traveller holds at
    /// least one of.</summary>
    internal static int MaterialsCount(RecipeView r) => r.Grades.SelectMany(g => g.Ingredients).Select(i => i.MaterialId).Distinct().Count(m => r.Grades.SelectMany(g => g.Ingredients).Any(i => i.MaterialId == m && i.Have > 0));

    /// <summary>
    /// The recipe book as it should be drawn: only discovered recipes are listed, those the traveller could
    /// make right now first, then those with the most materials at hand. The page is clamped to the last
    /// page that holds anything, so a book the traveller is paging through never lands on an empty screen
    /// after it shrinks.
    /// </summary>
    public static RecipeBookView Build(
        ItemCatalog items, GearCraftingCatalog crafting, AlchemyCatalog alchemy,
        IReadOnlyDictionary<string, int> stacks, IReadOnlySet<string> discovered,
        IReadOnlyList<ProfessionStanding> professions, IReadOnlyList<NearbyStation> stations, long gold,
        int page = 0, string kindFilter = "")
    {
        // A negative page is treated as the first page. Pages past the end are clamped further
        // down, once the known count is known.
        page = Math.Max(0, page);
        // ToDictionary throws if two standings name the same profession.
        var levels = professions.ToDictionary(p => p.Profession, p => p.Level);
        List<RecipeView> listed = [];
        var known = 0;
        foreach (var (kind, id, tier) in AllRecipes(items, crafting, alchemy))
        {
            // Only discovered keys in the "kind:id" form from Key count. The kind filter is
            // applied next, so known counts only recipes that pass both checks, and paging relies
            // on that count.
            if (!discovered.Contains(Key(kind, id))) continue;
            // An empty filter lets every kind through. Any other value must match a kind exactly,
            // so an unknown kind lists nothing.
            if (kindFilter != "" && kind != kindFilter) continue;
            known++;
            List<RecipeGradeView> grades = [];
            if (kind == Gear)
            {
                foreach (var grade in crafting.Grades)
                {
                    var plan = crafting.Plan(items, id, grade.Rarity);
                    grades.Add(GradeView(items.RarityOf(grade.Rarity).GradeName, plan.Rarity, plan.Ingredients, plan.RequiredLevel, plan.Station, plan.Attachment, plan.TimerSeconds, plan.GoldFee, "blacksmith", levels, stacks, stations, gold));
                }
            }
            else if (kind == Attachment)
            {
                // The recipe came from crafting.Attachments, so AttachmentOf is expected to find
                // it here. The gear and potion branches make the same assumption about their
                // catalogs.
                var attachment = crafting.AttachmentOf(id)!;
                // Attachments and potions have a single ungraded row, with no attachment, no timer
                // and no fee.
                grades.Add(GradeView("", "common", attachment.Ingredients, attachment.Level, "forge", "", 0, 0, "blacksmith", levels, stacks, stations, gold));
            }
            else
            {
                var recipe = alchemy.RecipeOf(id)!;
                grades.Add(GradeView("", "common", recipe.Ingredients, recipe.Level, "workbench", "", 0, 0, "alchemist", levels, stacks, stations, gold));
            }

            listed.Add(new RecipeView(id, kind, tier, grades));
        }

        // Craftable recipes come first, then those with more held materials. Tier, kind and id
        // break ties in ordinal order, so equal rows keep a stable order between builds.
        var ordered = listed
            .OrderByDescending(r => r.Grades.Any(g => g.CanCraft)).ThenByDescending(r => MaterialsCount(r))
            .ThenBy(r => r.Tier).ThenBy(r => r.Kind, StringComparer.Ordinal).ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToArray();
        // A book that shrank under the traveller lands on the last page that holds anything rather than
        // an empty one.
        var last = Math.Max(0, (known - 1) / PageSize);
        // Uses the count of known recipes, not ordered.Length, which is the same number. Example:
        // 25 known recipes give last = (25 - 1) / 12 = 2, so a requested page 5 shows page 2 with
        // its single row. With nothing known, last is 0.
        page = Math.Min(page, last);
        return new RecipeBookView(professions, stations, [.. ordered.Skip(page * PageSize).Take(PageSize)], known, page, kindFilter);
    }

    /// <summary>One craft, graded against what the traveller has, with the reason it cannot be made
    /// named so the screen can say why the button is disabled.</summary>
    private static RecipeGradeView GradeView(
        string gradeName, string rarity, IReadOnlyDictionary<string, int> needs, int level, string station,
        string attachment, int timer, long fee, string profession,
        IReadOnlyDictionary<string, int> levels, IReadOnlyDictionary<string, int> stacks,
        IReadOnlyList<NearbyStation> stations, long gold)
    {
        // Ingredients are sorted by material id with an ordinal comparer, so the rows keep the
        // same order whatever order the dictionary enumerates in. Have is 0 for a material not in
        // the stacks.
        RecipeIngredient[] ingredients = [.. needs.OrderBy(n => n.Key, StringComparer.Ordinal).Select(n => new RecipeIngredient(n.Key, n.Value, stacks.GetValueOrDefault(n.Key)))];
        string? blocked = null;
        // A profession missing from the standings counts as level 1. The checks run in a fixed
        // order and only the first failure is reported, so a recipe that is both locked and short
        // of materials reads "profession_locked".
        if (levels.GetValueOrDefault(profession, 1) < level) blocked = "profession_locked";
        else if (!stations.Any(s => s.CanUse && s.Kind == station)) blocked = "no_station";
        else if (attachment != "" && !stations.Any(s => s.CanUse && s.Kind == station && s.Attachments.Contains(attachment))) blocked = "attachment_missing";
        else if (ingredients.Any(i => i.Missing)) blocked = "ingredients_missing";
        else if (fee > gold) blocked = "insufficient_gold";
        return new RecipeGradeView(rarity, gradeName, level, station, attachment, timer, fee, ingredients, blocked == null, blocked);
    }
}

/// <summary>
/// Region and realm ids are restricted to a character set that is safe everywhere they travel.
/// </summary>
public static class RegionIds
{
    /// <summary>
    /// Region ids start with a lowercase letter and run 1 to 64 characters of lowercase letters,
    /// digits and underscores. CultureInvariant keeps matching the same under every culture.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Pattern = new("^[a-z][a-z0-9_]{0,63}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Realm ids also allow uppercase letters, dots and hyphens, and may start with any of these,
    /// from 1 to 64 characters.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RealmPattern = new("^[a-zA-Z0-9._-]{1,64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Null is rejected before matching, so callers can pass unchecked input.
    /// </summary>
    public static bool IsValidRegion(string? id) => id is not null && Pattern.IsMatch(id);
    public static bool IsValidRealm(string? id) => id is not null && RealmPattern.IsMatch(id);

    /// <summary>Same rule as a region id.</summary>
    public static bool IsValidProcessName(string? name) => name is not null && Pattern.IsMatch(name);
}
