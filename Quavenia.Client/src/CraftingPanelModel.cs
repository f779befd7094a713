/*
 * Turns the recipe book that the server sends into what the crafting screen shows, and turns
 * player choices into CraftAction requests. Update stores each new book and pulls the recipe and
 * grade selection back into range. Kind and WantedPage hold the filter and page the player asked
 * for, while Page reflects the page the server confirmed. Name lookups try the material catalog,
 * then consumables, then a titled id. The economy and crafting catalogs supply repair quotes,
 * dismantle returns and shop entries. Resolve takes the server's answer, clears its pending
 * operation and sets the banner.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>What the crafting surface holds: the recipe book the server sent, and a page.</summary>
public sealed class CraftingPanelModel
{
    private ItemCatalog _items;
    private MaterialCatalog _materials;
    /// <summary>
    /// HasNext uses this to decide whether discovered recipes lie past the current page; with Page
    /// 1 and 30 discovered, (1+1)*12 = 24 &lt; 30, so there is a next page.
    /// </summary>
    public const int PageSize = 12;

    private readonly EconomyCatalog _economy;

    private readonly GearCraftingCatalog _crafting;

    public CraftingPanelModel(ItemCatalog items, MaterialCatalog materials,
        EconomyCatalog? economy = null, GearCraftingCatalog? crafting = null)
    {
        _items = items; _materials = materials;
        // The economy default receives the crafting argument as passed, which may be null, because
        // _crafting is only assigned on the next line.
        _economy = economy ?? EconomyCatalog.LoadDefault(_items, _materials, crafting);
        _crafting = crafting ?? GearCraftingCatalog.LoadDefault(_items, _materials);
        // An empty Kind means no kind filter, which SetKind also accepts.
        Banner = ""; Pending = new PendingCommands(); Kind = "";
    }

    public RecipeBookMessage? Book { get; private set; }
    public string Banner { get; private set; }
    public bool BannerIsError { get; private set; }
    public PendingCommands Pending { get; }
    public int SelectedRecipe { get; private set; }
    public int SelectedGrade { get; private set; }
    public int Page => Book?.Page ?? 0;

    public string Kind { get; private set; }
    /// <summary>
    /// This is the page the player asked for, which can differ from Page until a book for it
    /// arrives; Update resets it to the page the server sent.
    /// </summary>
    public int WantedPage { get; private set; }

    public bool HasNext => Book is { } b && (Page + 1) * PageSize < b.TotalDiscovered;
    public bool HasPrevious => Page > 0;

    public void Update(RecipeBookMessage book)
    {
        Book = book; WantedPage = book.Page;
        // Math.Max keeps the upper bound at 0 or more, because Math.Clamp throws when max < min on
        // an empty list; selection 5 with 3 recipes becomes 2.
        SelectedRecipe = Math.Clamp(SelectedRecipe, 0, Math.Max(0, book.Recipes.Count - 1));
        // If there is no recipe at the clamped index, the null-propagated Count - 1 becomes null
        // and falls back to 0, so the grade resets to 0.
        SelectedGrade = Math.Clamp(SelectedGrade, 0,
            Math.Max(0, book.Recipes.ElementAtOrDefault(SelectedRecipe)?.Grades.Count - 1 ?? 0));
    }

    public void SelectRecipe(int index)
    {
        if (Book is null || index < 0 || index >= Book.Recipes.Count) return;
        // Grade indexes belong to one recipe, so changing recipe starts again at grade 0.
        SelectedRecipe = index; SelectedGrade = 0;
    }

    public void SetKind(string kind)
    {
        // Only "" or a known kind is taken; anything else leaves Kind and WantedPage unchanged. A
        // new filter restarts at page 0.
        if (kind != "" && !RecipeBookBuilder.Kinds.Contains(kind)) return;
        Kind = kind; WantedPage = 0;
    }

    /// <summary>
    /// Both steps are measured from the confirmed Page, not from WantedPage, so repeated calls
    /// before a new book arrives move at most one page.
    /// </summary>
    public void NextPage() { if (HasNext) WantedPage = Page + 1; }

    public void PreviousPage() { if (HasPrevious) WantedPage = Page - 1; }

    public void SelectGrade(int index)
    {
        if (Selected is { } r && index >= 0 && index < r.Grades.Count) SelectedGrade = index;
    }

    /// <summary>
    /// ElementAtOrDefault gives null rather than throwing when the stored index is out of range.
    /// </summary>
    public RecipeMessage? Selected =>
        Book is null ? null : Book.Recipes.ElementAtOrDefault(SelectedRecipe);
    public RecipeGradeMessage? Grade => Selected is null ? null : Selected.Grades.ElementAtOrDefault(SelectedGrade);

    // a display name a person can read
    public static string Titled(string id) => string.Join(' ', id.Split('_').Select(w =>
        w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));

    /// <summary>
    /// The lookup order is material, then consumable, then the id itself titled, for example
    /// "ancient_forge" becomes "Ancient Forge". Empty segments from doubled underscores stay empty.
    /// </summary>
    public string MaterialName(string id) => _materials.Find(id)?.Name
        ?? _items.Consumables.FirstOrDefault(c => c.Id == id)?.Name ?? Titled(id);

    /// <summary>
    /// Gear recipes try the item catalog first and fall back to the material path when the id is
    /// not an item.
    /// </summary>
    public string RecipeName(RecipeMessage recipe) => recipe.Kind == "gear"
        ? (_items.Find(recipe.Id) is { } item ? item.Name : MaterialName(recipe.Id))
        : MaterialName(recipe.Id);

    public string GradeLabel(RecipeGradeMessage grade) =>
        grade.GradeName.Length > 0 ? grade.GradeName : "Plain";

    // one row per recipe, with whether any grade can be made now
    public IReadOnlyList<CraftRecipeRow> Rows()
    {
        if (Book is null) return [];
        return Book.Recipes.Select(r =>
        {
            // Status precedence: any craftable grade wins, then any ingredient held in any grade,
            // then "materials needed".
            var anyCan = r.Grades.Any(g => g.CanCraft);
            var anyHave = r.Grades.Any(g => g.Ingredients.Any(i => i.Have > 0));
            var status = anyCan ? "can craft" : anyHave ? "have some materials" : "materials needed";
            return new CraftRecipeRow(r.Id, r.Kind, RecipeName(r), r.Tier, status);
        }).ToArray();
    }

    public IReadOnlyList<CraftRecipeRow> PageRows() => Rows();

    /// <summary>Why a grade cannot be made, said in words a player can act on.</summary>
    public static string Blocker(string code, RecipeGradeMessage g,
        Func<string, int> level, string profession)
    {
        // A null code yields "". Codes not listed here are titled with a period, so "queue_full"
        // becomes "Queue Full.". The level function is only called for profession_locked.
        return code switch
        {
            null => "",
            "profession_locked" => $"Needs {Titled(profession)} level {g.RequiredLevel} (you are {level(profession)}).",
            "no_station" => g.Station == "ancient_forge"
                ? "Stand at the Ancient Forge in the hub."
                : g.Station == "workbench" ? "Stand at a workbench." : "Stand at a forge you can use.",
            "attachment_missing" => $"The forge needs a {Titled(g.Attachment)} installed.",
            "ingredients_missing" => "You are missing materials.",
            "insufficient_gold" => $"You need {g.GoldFee} gold.",
            _ => Titled(code) + ".",
        };
    }

    /// <summary>
    /// Only potions map to alchemist; gear, attachments and any other kind map to blacksmith.
    /// </summary>
    public string ProfessionOf(RecipeMessage r) => r.Kind == "potion" ? "alchemist" : "blacksmith";

    /// <summary>
    /// The level falls back to 1 when there is no book or the profession is absent.
    /// </summary>
    public int LevelOf(string profession) =>
        Book?.Professions.FirstOrDefault(p => p.Profession == profession)?.Level ?? 1;

    // everything to say about the selected grade
    public IReadOnlyList<string> Detail()
    {
        // Both a recipe and a grade must resolve; otherwise the detail is empty.
        if (Selected is not { } r || Grade is not { } g) return [];
        var lines = new List<string>();
        // Gear names go through DisplayName with the grade's rarity; other kinds use the plain
        // recipe name.
        var name = r.Kind == "gear" && _items.Find(r.Id) is { } item ? _items.DisplayName(item, g.Rarity) : RecipeName(r);
        lines.Add(name);
        if (r.Kind == "gear" && g.GradeName.Length > 0)
            lines.Add($"Grade: {g.GradeName} ({_items.RarityOf(g.Rarity).Name})");
        lines.Add(g.CanCraft ? "You can craft this now."
            : Blocker(g.Blocker, g, LevelOf, ProfessionOf(r)));
        // The empty string becomes a blank separator line before the materials list.
        lines.Add("");
        lines.Add("Materials:");
        foreach (var i in g.Ingredients)
            lines.Add($"  {MaterialName(i.MaterialId)}: {i.Have}/{i.Need}" +
                      (i.Have < i.Need ? $" (missing {i.Need - i.Have})" : ""));
        // When a fee applies, the fee line takes the place of the "Made at" line, so the
        // attachment is not mentioned.
        if (g.GoldFee > 0) lines.Add($"Fee: {g.GoldFee} gold at the {Titled(g.Station)}");
        else lines.Add("Made at: " + Titled(g.Station) + (g.Attachment.Length > 0 ? " with " + Titled(g.Attachment) : ""));
        if (g.TimerSeconds > 0) lines.Add("Time: " + Duration(g.TimerSeconds) + " (waits for you at the station)");
        lines.Add($"Needs {Titled(ProfessionOf(r))} level {g.RequiredLevel}");
        return lines;
    }

    /// <summary>
    /// 45 gives "45 s", 125 gives "2 min 5 s", and 120 gives "2 min" because Trim drops the
    /// trailing space.
    /// </summary>
    public static string Duration(long seconds) => seconds < 60 ? $"{seconds} s"
        : $"{seconds / 60} min {(seconds % 60 > 0 ? $"{seconds % 60} s" : "")}".Trim();

    public IReadOnlyList<CraftJobRow> Jobs() => Book is null ? [] : Book.Jobs.Select(j =>
    {
        var name = _items.Find(j.ItemId) is { } item ? _items.DisplayName(item, j.Rarity) : Titled(j.ItemId);
        // A job counts as ready only at exactly zero seconds left.
        var ready = j.ReadyInSeconds == 0;
        return new CraftJobRow(j.CraftId, name, j.ReadyInSeconds,
            ready ? $"{name}: ready to collect" : $"{name}: ready in {Duration(j.ReadyInSeconds)}", ready);
    }).ToArray();

    public string Standing => Book is null ? "" :
        string.Join("   ", Book.Professions.Select(p => $"{Titled(p.Profession)} {p.Level}")) + $"   Gold {Book.Gold}";

    // the first station that can make this grade, if any
    public StationMessage? StationFor(RecipeGradeMessage g) => Book?.Stations.FirstOrDefault(s => s.CanUse && s.Kind == g.Station
        && (g.Attachment.Length == 0 || s.Attachments.Contains(g.Attachment)))
        ?? Book?.Stations.FirstOrDefault(s => s.CanUse && s.Kind == g.Station);

    /// <summary>Whether the selected grade could be made now (a request can still be refused).</summary>
    public bool CanSendCraft(long now) => Grade is { CanCraft: true } && !Pending.IsPending("craft", now);

    // what to send to craft the selected grade, or none
    public CraftAction? Craft()
    {
        if (Selected is not { } r || Grade is not { } g || StationFor(g) is not { } s) return null;
        // Potions are brewed and attachments use their own craft action; every other kind sends
        // "craft". Rarity is sent only for gear.
        var action = r.Kind == "potion" ? "brew" : r.Kind == "attachment" ? "attachment_craft" : "craft";
        return new CraftAction(action, r.Id, r.Kind == "gear" ? g.Rarity : "", s.StationId);
    }

    public CraftAction? Install()
    {
        if (Selected is not { Kind: "attachment" } recipe) return null;
        // This picks the first usable forge that does not already list this attachment.
        if (Book?.Stations.FirstOrDefault(s => s.CanUse && s.Kind == "forge"
            && !s.Attachments.Contains(recipe.Id)) is not { } s) return null;
        return new CraftAction("attachment_install", recipe.Id, "", s.StationId);
    }

    public StationMessage? RepairStation() => Book?.Stations.FirstOrDefault(x => x.CanUse && x.Kind is "forge" or "ancient_forge");

    /// <summary>Repair a damaged item at any forge in reach (gold and a bar, not the item's reset).</summary>
    public CraftAction? Repair(ItemDetailMessage d)
    {
        if (d.Durability >= d.MaximumDurability || d.Kind == "consumable") return null;
        return RepairStation() is not { } s ? null
            : new CraftAction("repair", d.InstanceId.ToString("N"), "", s.StationId);
    }

    public string RepairText(ItemDetailMessage d)
    {
        if (d.Durability >= d.MaximumDurability || d.Kind == "consumable") return "";
        // The repair quote depends on rarity and on current versus maximum durability.
        var q = _economy.Quote(_items, _crafting, d.DefinitionId, d.Rarity, d.Durability, d.MaximumDurability);
        return $"Repair: {q.Gold} gold and {q.Bars} {MaterialName(q.Material)}";
    }

    /// <summary>Take it apart for most of what it cost, keeping the item's rarity.</summary>
    public CraftAction? Dismantle(ItemDetailMessage d)
    {
        // Relics, consumables and any rarity outside these four are never offered for dismantling.
        // Dismantling is sent with Guid.Empty as its station.
        var safe = !d.IsRelic && d.Kind != "consumable" && d.Rarity is "common" or "uncommon" or "rare" or "epic";
        if (!safe) return null;
        return new CraftAction("dismantle", d.InstanceId.ToString("N"), "", Guid.Empty);
    }

    /// <summary>What taking something apart would return, or why not.</summary>
    public string DismantleText(ItemDetailMessage d)
    {
        // Reusing Dismantle keeps the text and the action in agreement about what can be
        // dismantled.
        if (Dismantle(d) is null) return "";
        var plan = _crafting.Plan(_items, _items.Resolve(d.DefinitionId), d.Rarity);
        var back = _crafting.DismantleReturns(plan);
        return back.Count == 0 ? "Dismantling returns nothing"
            : "Dismantle returns " + string.Join(", ", back.OrderBy(r => r.Key, StringComparer.Ordinal)
                .Select(r => $"{r.Value} {MaterialName(r.Key)}"));
    }

    public StationMessage? ShopStation() =>
        Book?.Stations.FirstOrDefault(x => x.CanUse && x.Kind == "hub_shop");

    /// <summary>What the Ancient Forge sells, marked with how much gold is in the book.</summary>
    public IReadOnlyList<ShopRow> Shop() => _economy.Shop.Select(e => new ShopRow(e.Id,
        e.Kind == "cosmetic" ? Titled(e.Definition) : MaterialName(e.Definition),
        e.Kind, e.Price, e.Quantity, (Book?.Gold ?? 0) >= e.Price, ShopStation() is not null)).ToArray();

    public CraftAction? Buy(string entryId)
    {
        // Buying needs both a known shop entry and a usable hub_shop station.
        if (_economy.ShopEntryOf(entryId) is null) return null;
        return ShopStation() is not { } s ? null : new CraftAction("buy", entryId, "", s.StationId);
    }

    /// <summary>
    /// Collect is offered only for a job in the current book whose row is ready.
    /// </summary>
    public CraftAction? Collect(Guid craftId) => Jobs().Any(j => j.CraftId == craftId && j.Ready)
        ? new CraftAction("collect", craftId.ToString("N"), "", Guid.Empty) : null;

    /// <summary>The server's answer, in plain words.</summary>
    public void Resolve(CraftResultMessage result)
    {
        // The pending operation is cleared whether the request was accepted or refused.
        Pending.Resolve(result.OperationId);
        BannerIsError = !result.Accepted;
        Banner = result.Accepted ? Success(result) : Explain(result.RejectionCode);
    }

    /// <summary>
    /// Crafts and attachment crafts fall to the default. ReadyInSeconds 90 with Experience 15 gives
    /// "Started. Ready in 1 min 30 s. +15 experience."
    /// </summary>
    private string Success(CraftResultMessage r) => r.Action switch
    {
        "collect" => "Collected.",
        "attachment_install" => "Installed.",
        "brew" => "Brewed.",
        "buy" => "Bought.",
        "repair" => "Repaired.",
        "dismantle" => "Dismantled.",
        _ => r.ReadyInSeconds > 0 ? "Started. Ready in " + Duration(r.ReadyInSeconds) + "." : "Done.",
    } + (r.Experience > 0 ? $" +{r.Experience} experience." : "");

    /// <summary>
    /// Any code not listed gets the generic refusal.
    /// </summary>
    public static string Explain(string code) => code switch
    {
        "profession_locked" => "Your profession level is too low.",
        "station_missing_or_out_of_range" => "You are too far from that station.",
        "wrong_station" => "That is the wrong kind of station.",
        "station_permission_denied" => "You cannot use that station.",
        "attachment_missing" => "The forge is missing the attachment this grade needs.",
        "ingredients_missing" => "You are missing materials.",
        "insufficient_gold" => "Not enough gold.",
        "craft_in_progress" => "You already have a craft in progress. Collect it first.",
        "queue_full" => "The Ancient Forge queue is full. Try again soon.",
        "inventory_full" => "Your inventory is full.",
        "stack_limit" => "You cannot carry more of that.",
        "not_ready" => "It is not ready yet.",
        "in_encounter" => "You cannot do that during an encounter.",
        "station_not_owned" => "Attachments go on a forge you own.",
        "already_installed" => "That attachment is already installed.",
        "attachment_not_owned" => "You do not have that attachment.",
        "recipe_unknown" => "That recipe is not available.",
        "already_owned" => "You already own that.",
        "entry_unknown" => "That is not for sale.",
        "durability_full" => "It does not need repairing.",
        "relics_cannot_be_dismantled" => "Relics cannot be dismantled.",
        "item_equipped" => "Take it off first.",
        "instance_not_found" => "You do not have that item.",
        "not_dismantlable" => "That cannot be dismantled.",
        "not_repairable" => "That cannot be repaired.",
        "operation_id_reused" => "That request was already used. Try again.",
        _ => "That was not allowed.",
    };

    /// <summary>
    /// Builds a single job row by the same rules the lambda in Jobs uses.
    /// </summary>
    private CraftJobRow Row(CraftJobMessage j)
    {
        var name = _items.Find(j.ItemId) is { } item ? _items.DisplayName(item, j.Rarity) : Titled(j.ItemId);
        var ready = j.ReadyInSeconds == 0;
        return new CraftJobRow(j.CraftId, name, j.ReadyInSeconds,
            ready ? $"{name}: ready to collect" : $"{name}: ready in {Duration(j.ReadyInSeconds)}", ready);
    }
}
