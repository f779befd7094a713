/*
 * Draws a tabbed character window on its own canvas layer, with tabs for disciplines, worn gear,
 * the ability loadout, crafting, the shop and player inspection. While the window is visible,
 * _Process reads the bag through the Hooks record each frame and asks for item details. On the
 * Equipment, Crafting and Shop tabs it also requests the recipe book at most once every two
 * seconds. It then folds the state of every panel model into a signature string, and only when
 * that string changes does it free the body's children and rebuild the current tab. Button
 * callbacks send requests through Hooks and clear _signature, so the next frame redraws. _Ready
 * must run first, because Toggle, Show and _Process all use the nodes it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quavenia.Domain;

namespace Quavenia.Client;

[ScriptPath("res://Scripts/CharacterScreen.cs")]
public partial class CharacterScreen : CanvasLayer
{
    /// <summary>
    /// The declared order is the order of the tab buttons built in _Ready, 72 px apart; Inspect is
    /// reached through the switch's default branch.
    /// </summary>
    public enum Tab
    {
        Character,
        Equipment,
        Loadout,
        Crafting,
        Shop,
        Inspect,
    }

    /// <summary>
    /// The panel models come from the caller; the screen only reads their state and calls their
    /// selection and action methods.
    /// </summary>
    private readonly DisciplinePanelModel _disciplines;
    private readonly LoadoutPanelModel _loadout;
    private readonly EquipmentPanelModel _equipment;
    private readonly InspectPanelModel _inspect;
    private readonly ItemDetailCache _details;
    private readonly AbilityCatalog _abilities;
    private readonly CraftingPanelModel _crafting;
    private readonly Hooks _hooks;
    /// <summary>
    /// A Time.GetTicksMsec value in milliseconds before which no periodic recipe book request is
    /// sent; Show resets it to 0 for Crafting so the request goes out on the next frame.
    /// </summary>
    private double _nextBookRequestAt;

    /// <summary>
    /// These are created in _Ready; until then they hold null! placeholders.
    /// </summary>
    private Panel _panel = null!;
    private Control _body = null!;
    /// <summary>
    /// The tip column sits outside _body, so a rebuild keeps its text; only Show and Tip change it.
    /// </summary>
    private Control _tip = null!;
    private Label _tipText = null!;

    public bool IsOpen => _panel.Visible;
    public Tab Current { get; private set; }
    /// <summary>
    /// Each Build method rewrites this with a compact text of what it drew, such as "Shop|3|away".
    /// </summary>
    public string Summary { get; private set; } = "";
    /// <summary>
    /// Every built signature contains '|', so setting this to "" guarantees a mismatch and a full
    /// rebuild on the next visible frame.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// Chooses whose abilities the Loadout tab lists; it lives only here and is part of the
    /// signature so that switching pages redraws.
    /// </summary>
    private Discipline _abilityPage = Discipline.Striker;

    public CharacterScreen(
        DisciplinePanelModel disciplines,
        LoadoutPanelModel loadout,
        EquipmentPanelModel equipment,
        InspectPanelModel inspect,
        ItemDetailCache details,
        AbilityCatalog abilities,
        CraftingPanelModel crafting,
        Hooks hooks)
    {
        _disciplines = disciplines;
        _loadout = loadout;
        _equipment = equipment;
        _inspect = inspect;
        _details = details;
        _abilities = abilities;
        _crafting = crafting;
        _hooks = hooks;
        // Canvas layers with a higher Layer draw over lower ones.
        Layer = 22;
    }

    public override void _Ready()
    {
        // A 560 by 328 panel that stays hidden until Toggle or Show makes it visible.
        _panel = UiKit.Panel(this, new Vector2(40f, 16f), new Vector2(560f, 328f));
        _panel.Visible = false;
        var x = 8f;
        // The buttons start at x 8 and step 72 px, so the sixth starts at 368 and ends at 436,
        // clear of the Close button at 464.
        foreach (var tab in Enum.GetValues<Tab>())
        {
            // Each foreach iteration gets a fresh tab variable, so every button opens its own tab.
            var button = UiKit.Button(tab.ToString().ToUpperInvariant(), () => Show(tab));
            Flatten(button);
            button.CustomMinimumSize = new Vector2(68f, 16f);
            button.Position = new Vector2(x, 6f);
            _panel.AddChild(button);
            button.Size = new Vector2(68f, 16f);
            x += 72f;
        }
        // Brackets are trimmed from the binding label and added back, so the caption reads "Close
        // [key]" either way.
        var close = UiKit.Button(
            "Close [" + ControlBindings.Label("toggle_character").Trim('[', ']') + "]",
            () => Toggle(false));
        Flatten(close);
        close.CustomMinimumSize = new Vector2(88f, 16f);
        close.Position = new Vector2(464f, 6f);
        _panel.AddChild(close);
        close.Size = new Vector2(88f, 16f);
        // The body starts 26 px down, under the tab row, and ignores the mouse so that only its
        // child controls catch input.
        _body = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Position = new Vector2(0f, 26f) };
        _panel.AddChild(_body);
        // The tip overlays the panel's right 208 px; body rows use widths of about 320 px from x
        // 8, keeping them left of it.
        _tip = new Control { Position = new Vector2(346f, 26f), Size = new Vector2(208f, 296f), MouseFilter = Control.MouseFilterEnum.Ignore };
        _panel.AddChild(_tip);
        _tipText = UiKit.Label(_tip, Vector2.Zero, 9, UiKit.Text);
        _tipText.Size = new Vector2(206f, 290f);
        // Arbitrary wrapping may break inside a word, so long item names stay within the 206 px
        // width.
        _tipText.AutowrapMode = TextServer.AutowrapMode.Arbitrary;
    }

    /// <summary>
    /// Null flips the visibility, while true or false forces it; the cleared signature makes a
    /// reopened window redraw.
    /// </summary>
    public void Toggle(bool? open = null)
    {
        _panel.Visible = open ?? !_panel.Visible;
        _signature = "";
    }

    /// <summary>
    /// Opens the panel if needed, blanks the old tooltip and forces a rebuild of the chosen tab.
    /// </summary>
    public void Show(Tab tab)
    {
        Current = tab;
        _signature = "";
        _tipText.Text = "";
        if (!_panel.Visible)
        {
            _panel.Visible = true;
        }
        if (tab == Tab.Crafting)
        {
            _nextBookRequestAt = 0;
        }
    }

    public override void _Process(double delta)
    {
        // The key is checked before the visibility test, so it can open a hidden window.
        if (Input.IsActionJustPressed("toggle_character"))
        {
            Toggle();
        }
        if (!_panel.Visible)
        {
            return;
        }
        // Details are requested for every bag item on each visible frame, not only when the bag
        // changes.
        var bag = _hooks.Bag();
        _hooks.RequestDetails(bag.Select(b => b.Id));
        // This tick is passed to the Build methods for their Pending.IsPending checks.
        var now = (long)Time.GetTicksMsec();
        // Throttled to one request per 2000 ms: a request at tick 10000 blocks the next until
        // 12000.
        if ((Current is Tab.Equipment or Tab.Crafting or Tab.Shop) && Time.GetTicksMsec() >= _nextBookRequestAt)
        {
            _nextBookRequestAt = Time.GetTicksMsec() + 2000;
            _hooks.RequestRecipeBook(_crafting.WantedPage, _crafting.Kind);
        }
        // The signature covers everything the tabs show: the craftable grade count per recipe,
        // gold, the station count and job timers (so countdowns redraw), levels, loadout slots,
        // the first four hex digits of each worn instance id, cache and bag sizes, inspect results
        // and pending counts. Null models add empty text. Online players count only on the Inspect
        // tab, so their changes do not rebuild the other tabs.
        var signature =
            $"{Current}|{_crafting.SelectedRecipe}.{_crafting.SelectedGrade}.{_crafting.Page}.{_crafting.Kind}.{_crafting.Banner}."
            + $"{string.Join(",", _crafting.Book?.Recipes.Select(r => r.Grades.Count(g => g.CanCraft)) ?? Array.Empty<int>())}.{_crafting.Book?.Gold}.{_crafting.Book?.Stations.Count}."
            + $"{string.Join(",", _crafting.Book?.Jobs.Select(j => j.ReadyInSeconds) ?? Array.Empty<long>())}|"
            + $"{_abilityPage}|{_disciplines.State?.CurveVersion}{string.Join(",", _disciplines.Rows().Select(r => r.Level))}|"
            + $"{_loadout.State?.Revision}{string.Join(",", _loadout.State?.Slots ?? Array.Empty<string>())}{_loadout.SelectedSlot}{_loadout.Banner}|"
            + $"{_equipment.State?.Worn.Count}{string.Join(",", _equipment.State?.Worn.Select(w => w.Item.InstanceId.ToString("N")[..4]) ?? Array.Empty<string>())}{_equipment.Banner}|"
            + $"{_details.Count}|{bag.Count}|{_inspect.Latest?.CharacterId}{_inspect.Latest?.Found}|{_loadout.Pending.Count}{_equipment.Pending.Count}|"
            + $"{(Current == Tab.Inspect ? string.Join(",", _hooks.OnlinePlayers().Take(6).Select(p => p.Id + ":" + p.Name)) : "")}";
        // When nothing changed, the controls are kept as they are, so the frame does no rebuild
        // work.
        if (signature == _signature)
        {
            return;
        }
        _signature = signature;
        // QueueFree deletes at the end of the frame, so old and new children share _body briefly.
        foreach (var child in _body.GetChildren())
        {
            child.QueueFree();
        }
        switch (Current)
        {
            case Tab.Character:
                BuildCharacter();
                break;
            case Tab.Equipment:
                BuildEquipment(bag, now);
                break;
            case Tab.Loadout:
                BuildLoadout(now);
                break;
            case Tab.Crafting:
                BuildCrafting(now);
                break;
            case Tab.Shop:
                BuildShop(now);
                break;
            default:
                BuildInspect();
                break;
        }
    }

    /// <summary>
    /// Adds a label to _body. A positive width fixes the label's width at zero height and turns on
    /// wrapping, so long text grows downward.
    /// </summary>
    private Label Text(Vector2 at, string text, Color? colour = null, int size = 9, float width = 0f)
    {
        var label = UiKit.Label(_body, at, size, colour ?? UiKit.Text);
        label.Text = text;
        if (width > 0f)
        {
            label.Size = new Vector2(width, 0f);
            label.AutowrapMode = TextServer.AutowrapMode.Arbitrary;
        }
        return label;
    }

    /// <summary>
    /// Each state's stylebox is duplicated before its vertical content margins are zeroed. The
    /// override therefore leaves the shared theme resource untouched while letting text fit the 15
    /// to 16 px buttons.
    /// </summary>
    private static void Flatten(Button button)
    {
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
        {
            if (button.GetThemeStylebox(state).Duplicate() is StyleBox sb)
            {
                sb.ContentMarginTop = 0f;
                sb.ContentMarginBottom = 0f;
                button.AddThemeStyleboxOverride(state, sb);
            }
        }
    }

    /// <summary>
    /// A fixed 15 px tall button that is disabled when enabled is false; parenting it to _body
    /// means the next rebuild removes it.
    /// </summary>
    private Button Button(string text, Vector2 at, float width, bool enabled, Action action)
    {
        var button = UiKit.Button(text, action);
        Flatten(button);
        button.CustomMinimumSize = new Vector2(width, 15f);
        button.Position = at;
        button.Size = new Vector2(width, 15f);
        button.Disabled = !enabled;
        _body.AddChild(button);
        button.Size = new Vector2(width, 15f);
        return button;
    }

    /// <summary>
    /// Joins the lines with newlines into the shared tip label, replacing whatever it showed.
    /// </summary>
    private void Tip(IEnumerable<string> lines) => _tipText.Text = string.Join("\n", lines);

    /// <summary>
    /// Lets outside code fill the same tooltip column.
    /// </summary>
    public void ShowTip(IEnumerable<string> lines) => Tip(lines);

    /// <summary>
    /// Each discipline row takes 42 px: the name at y, a 5 px bar at y+13 and wrapped progress text
    /// at y+19.
    /// </summary>
    private void BuildCharacter()
    {
        float y = 2f;
        Text(new Vector2(8f, y), "DISCIPLINES", UiKit.Gold, 10);
        y += 14f;
        foreach (var row in _disciplines.Rows())
        {
            Text(new Vector2(8f, y), $"{row.Discipline}  Level {row.Level}", null, 10);
            _body.AddChild(new ColorRect { Position = new Vector2(8f, y + 13f), Size = new Vector2(300f, 5f), Color = new Color("2a2f33"), MouseFilter = Control.MouseFilterEnum.Ignore });
            // The fill width is 300 times Fraction, so a Fraction of 0.25 draws 75 px over the 300
            // px dark track.
            _body.AddChild(new ColorRect { Position = new Vector2(8f, y + 13f), Size = new Vector2((float)(300f * row.Fraction), 5f), Color = new Color("c9a24a"), MouseFilter = Control.MouseFilterEnum.Ignore });
            Text(new Vector2(8f, y + 19f), row.Progress, UiKit.TextDim, 9, 320f);
            y += 42f;
        }
        if (_disciplines.Rows().Count == 0)
        {
            Text(new Vector2(8f, y), "Waiting for the server...", UiKit.TextDim);
        }
        Text(new Vector2(8f, y + 2f), "GEAR", UiKit.Gold, 10);
        y += 16f;
        foreach (var line in _equipment.Summary())
        {
            Text(new Vector2(8f, y), line, null, 9, 320f);
            y += 12f;
        }
        // Each discipline is joined directly with its level, with commas between rows.
        Summary = "Character|" + string.Join(",", _disciplines.Rows().Select(r => r.Discipline + r.Level));
    }

    /// <summary>
    /// Lists the worn slots with Repair and Take off buttons, then up to five wearable bag items
    /// with Dismantle and Wear buttons.
    /// </summary>
    private void BuildEquipment(IReadOnlyList<(Guid Id, string? Name)> bag, long tick)
    {
        float y = 2f;
        Text(new Vector2(8f, y), "WORN (12 slots)", UiKit.Gold, 10);
        y += 13f;
        foreach (var row in _equipment.Slots())
        {
            var at = new Vector2(8f, y);
            var label = Text(
                at,
                $"{row.Label,-9} {(row.Filled ? $"{row.ItemName} [{row.Rarity?.Split(' ')[0]}]" : "-")}",
                row.Filled ? null : UiKit.TextDim);
            // Labels pass the mouse through by default; Stop is needed for MouseEntered to fire.
            label.MouseFilter = Control.MouseFilterEnum.Stop;
            Guid? id = row.InstanceId;
            label.MouseEntered += () =>
            {
                // The detail is looked up at hover time, so the tip reflects the cache then. Empty
                // lines are filtered out, so a missing repair text adds no blank line.
                if (id.HasValue && _details.Find(id.Value) is { } detail)
                {
                    Tip(ItemTooltip.Build(detail).Concat(new[] { _crafting.RepairText(detail) }).Where(l => l.Length > 0).ToArray());
                }
            };
            if (row.Filled)
            {
                // Repair shows only when the item's details are cached and Repair returns an
                // action, and it is disabled while a craft request is pending.
                if (id.HasValue && _details.Find(id.Value) is { } item)
                {
                    var repair = _crafting.Repair(item);
                    if (repair is not null)
                    {
                        Button("Repair", new Vector2(214f, y - 2f), 50f, !_crafting.Pending.IsPending("craft", tick), () => { _hooks.SendCraft(repair); _signature = ""; });
                    }
                }
                // The slot is copied into a local so the callback keeps this row's value.
                var name = row.Slot;
                Button("Take off", new Vector2(268f, y - 2f), 50f, !_equipment.Pending.IsPending("equip", tick), () => { _hooks.SendUnequip(name); _signature = ""; });
            }
            y += 14f;
        }
        if (_crafting.Banner.Length > 0 && Current == Tab.Equipment)
        {
            Text(new Vector2(8f, y + 12f), _crafting.Banner, _crafting.BannerIsError ? UiKit.Bad : UiKit.Good, 9, 320f);
        }
        if (_equipment.Banner.Length > 0)
        {
            Text(new Vector2(8f, y), _equipment.Banner, _equipment.BannerIsError ? UiKit.Bad : UiKit.Text, 9, 320f);
        }
        y += 12f;
        Text(new Vector2(8f, y), "BAG: items you can wear", UiKit.Gold, 10);
        y += 13f;
        // This counts rows shown, not bag entries scanned, and the loop stops once five are shown.
        var count = 0;
        foreach (var (id, _) in bag)
        {
            if (count >= 5)
            {
                break;
            }
            var detail = _details.Find(id);
            // Skips items with uncached details, no slot, or the consumable kind.
            if (detail is null || detail.Slot.Length == 0 || detail.Kind == "consumable")
            {
                continue;
            }
            // Items already worn are left out of the bag list.
            if (_equipment.State?.Worn.Any(w => w.Item.InstanceId == id) == true)
            {
                continue;
            }
            {
                // A Proficiency of 1 adds the "(untrained)" suffix.
                var row = Text(new Vector2(8f, y), $"{detail.Name} [{detail.RarityName}]{(detail.Proficiency == 1 ? "  (untrained)" : "")}", null, 9);
                row.MouseFilter = Control.MouseFilterEnum.Stop;
                row.MouseEntered += () => Tip(ItemTooltip.Build(detail).Concat(new[] { _crafting.DismantleText(detail) }).Where(l => l.Length > 0).ToArray());
                var target = _equipment.SlotFor(detail);
                var instance = id;
                var dismantle = _crafting.Dismantle(detail);
                if (dismantle is not null)
                {
                    Button("Dismantle", new Vector2(200f, y - 2f), 64f, !_crafting.Pending.IsPending("craft", tick), () => { _hooks.SendCraft(dismantle); _signature = ""; });
                }
                // Wear is disabled when SlotFor finds no slot; the callback checks target again
                // before sending.
                Button("Wear", new Vector2(268f, y - 2f), 50f, target is not null && !_equipment.Pending.IsPending("equip", tick), () =>
                {
                    if (target is not null)
                    {
                        _hooks.SendEquip(instance, target);
                    }
                    _signature = "";
                });
            }
            y += 14f;
            count++;
        }
        if (count == 0)
        {
            Text(new Vector2(8f, y), "Nothing else to wear.", UiKit.TextDim);
        }
        // The bag figure is the number of rows shown, at most five.
        Summary = $"Equipment|{_equipment.Slots().Count(s => s.Filled)} worn|{count} in bag";
    }

    /// <summary>
    /// Slot buttons choose the target slot, and Clear empties a slot. Discipline page buttons then
    /// filter the ability list, whose rows assign an ability to the selected slot.
    /// </summary>
    private void BuildLoadout(long tick)
    {
        float y = 2f;
        Text(new Vector2(8f, y), "LOADOUT (6 slots)", UiKit.Gold, 10);
        y += 13f;
        foreach (var (index, abilityIdInSlot, name) in _loadout.Slots())
        {
            var selected = index == _loadout.SelectedSlot;
            var button = Button($"{(selected ? ">" : " ")} {index} {name}", new Vector2(8f, y), 200f, true, () => { _loadout.SelectSlot(index); _signature = ""; });
            // A tooltip is attached only when the slot holds an id found in the catalog; the line
            // is built with the player's level in that ability's discipline.
            if (abilityIdInSlot != null && _abilities.Find(abilityIdInSlot) is { } ability)
            {
                var text = AbilityText.Line(ability, _disciplines.LevelOf(ability.Discipline));
                button.MouseEntered += () => Tip(new[] { ability.Name, text });
            }
            var slot = index;
            // Clear sends the result of With(slot, null), and is enabled only for a filled slot
            // with no loadout request pending.
            Button("Clear", new Vector2(212f, y), 40f, abilityIdInSlot is not null && !_loadout.Pending.IsPending("loadout", tick), () => { _hooks.SendLoadout(_loadout.With(slot, null)); _signature = ""; });
            y += 17f;
        }
        if (_loadout.Banner.Length > 0)
        {
            Text(new Vector2(8f, y), _loadout.Banner, _loadout.BannerIsError ? UiKit.Bad : UiKit.Text, 9, 320f);
        }
        y += 12f;
        var tabX = 8f;
        // Pages are ordered by the Discipline byte value, each 100 px wide and 104 px apart. The
        // label uses the title-cased name, and the level lookup uses the lower-case name.
        foreach (var page in Enum.GetValues<Discipline>().OrderBy(d => (byte)d))
        {
            Button((page == _abilityPage ? "> " : "") + ItemTooltip.Titled(page.ToString().ToLowerInvariant()) + " " + _disciplines.LevelOf(page.ToString().ToLowerInvariant()), new Vector2(tabX, y), 100f, true, () => { _abilityPage = page; _signature = ""; });
            tabX += 104f;
        }
        y += 18f;
        // Rows match when their Discipline string equals the page name in title case, so rows in
        // any other form never appear.
        foreach (var row in _loadout.Abilities().Where(r => r.Discipline == ItemTooltip.Titled(_abilityPage.ToString().ToLowerInvariant())))
        {
            var label = (Control)Text(
                new Vector2(8f, y),
                $"{row.Name}{(row.Unlocked ? "" : "  (locked, L" + row.UnlockLevel + ")")}{(row.EquippedSlot > 0 ? "  [slot " + row.EquippedSlot + "]" : "")}",
                row.Unlocked ? null : UiKit.TextDim);
            label.MouseFilter = Control.MouseFilterEnum.Stop;
            var detail = row.Detail;
            var rowName = row.Name;
            label.MouseEntered += () => Tip(new[] { rowName, detail });
            var abilityId = row.Id;
            // The caption uses SelectedSlot at build time, while the callback reads it at click
            // time; selecting a slot clears the signature, so the two agree after the redraw.
            Button($"Put in slot {_loadout.SelectedSlot}", new Vector2(220f, y - 2f), 88f, _loadout.CanAssign(abilityId, tick), () => { _hooks.SendLoadout(_loadout.With(_loadout.SelectedSlot, abilityId)); _signature = ""; });
            y += 12f;
        }
        Summary = "Loadout|" + string.Join(",", _loadout.Slots().Select(s => s.name));
    }

    /// <summary>
    /// Shows the recipe page with pager and kind filters, the grades of the selected recipe with
    /// Craft or Brew and Install, and up to two jobs with Collect buttons.
    /// </summary>
    private void BuildCrafting(long tick)
    {
        float y = 2f;
        Text(new Vector2(8f, y), "CRAFTING", UiKit.Gold, 10);
        Text(new Vector2(90f, y + 1f), _crafting.Standing, UiKit.TextDim, 9);
        y += 14f;
        var recipes = _crafting.PageRows();
        // A missing book shows the loading text; a loaded book with no rows shows the discovery
        // hint instead.
        if (_crafting.Book is null)
        {
            Text(new Vector2(8f, y), "Loading the recipe book...", UiKit.TextDim);
        }
        else if (recipes.Count == 0)
        {
            Text(new Vector2(8f, y), "Collect materials to discover recipes: a recipe appears once you own one of its materials.", UiKit.TextDim, 9, 320f);
        }
        for (var i = 0; i < recipes.Count; i++)
        {
            // A for loop shares one i across iterations, so capturing i directly would give every
            // callback its final value; the copy pins this row's index.
            var index = i;
            var row = recipes[i];
            var selected = index == _crafting.SelectedRecipe;
            Button($"{(selected ? "> " : "")}{row.Name}  [{row.Status}]", new Vector2(8f, y), 322f, true, () => { _crafting.SelectRecipe(index); _signature = ""; });
            y += 15f;
        }
        // The pager row sits at a fixed y of 198, however many recipes were listed.
        y = 198f;
        // Paging asks for WantedPage at once instead of waiting out the two-second timer.
        Button("Previous", new Vector2(8f, y), 56f, _crafting.HasPrevious, () => { _crafting.PreviousPage(); _hooks.RequestRecipeBook(_crafting.WantedPage, _crafting.Kind); _signature = ""; });
        Button("Next", new Vector2(68f, y), 56f, _crafting.HasNext, () => { _crafting.NextPage(); _hooks.RequestRecipeBook(_crafting.WantedPage, _crafting.Kind); _signature = ""; });
        var tabX = 130f;
        // An empty kind means All; choosing a kind requests page 0 of that kind.
        foreach (var (kind, label) in new[] { ("", "All"), ("gear", "Gear"), ("attachment", "Parts"), ("potion", "Potions") })
        {
            var chosen = kind;
            Button((_crafting.Kind == kind ? "> " : "") + label, new Vector2(tabX, y), 48f, true, () => { _crafting.SetKind(chosen); _hooks.RequestRecipeBook(0, chosen); _signature = ""; });
            tabX += 51f;
        }
        if (_crafting.Book is { } pager)
        {
            // The page is zero-based: with a PageSize of 10, page 1 holding 4 recipes reads "11-14
            // of" the discovered total.
            Text(new Vector2(340f, y + 1f), $"{_crafting.Page * CraftingPanelModel.PageSize + 1}-{_crafting.Page * CraftingPanelModel.PageSize + pager.Recipes.Count} of {pager.TotalDiscovered}", UiKit.TextDim, 9);
        }
        y += 18f;
        if (_crafting.Selected is { } selectedRecipe)
        {
            var tx = 8f;
            for (var i = 0; i < selectedRecipe.Grades.Count; i++)
            {
                var grade = i;
                var g = selectedRecipe.Grades[i];
                Button(
                    (i == _crafting.SelectedGrade ? "> " : "") + _crafting.GradeLabel(g),
                    new Vector2(tx, y),
                    76f,
                    true,
                    () => { _crafting.SelectGrade(grade); _signature = ""; });
                tx += 80f;
            }
            y += 18f;
            var craft = _crafting.Craft();
            // Potion recipes label the action Brew; every other kind reads Craft.
            var verb = selectedRecipe.Kind == "potion" ? "Brew" : "Craft";
            Button(verb, new Vector2(8f, y), 60f, craft is not null && _crafting.CanSendCraft(tick), () => { if (craft is not null) { _hooks.SendCraft(craft); } _signature = ""; });
            if (selectedRecipe.Kind == "attachment")
            {
                var fit = _crafting.Install();
                Button("Install", new Vector2(72f, y), 60f, fit is not null && !_crafting.Pending.IsPending("craft", tick), () => { if (fit is not null) { _hooks.SendCraft(fit); } _signature = ""; });
            }
            if (_crafting.Banner.Length > 0)
            {
                Text(new Vector2(140f, y + 1f), _crafting.Banner, _crafting.BannerIsError ? UiKit.Bad : UiKit.Good, 9, 190f);
            }
            y += 18f;
            // The recipe detail replaces the tip on each rebuild, overwriting any hover tip.
            Tip(_crafting.Detail());
        }
        // At most two jobs show. Collect is enabled when a job is ready and no craft is pending,
        // and it asks Collect for the action at click time.
        foreach (var job in _crafting.Jobs().Take(2))
        {
            Text(new Vector2(8f, y), job.Text, job.Ready ? UiKit.Good : UiKit.Text, 9, 240f);
            var jobId = job.CraftId;
            Button("Collect", new Vector2(250f, y - 2f), 60f, job.Ready && !_crafting.Pending.IsPending("craft", tick), () =>
            {
                var action = _crafting.Collect(jobId);
                if (action is not null)
                {
                    _hooks.SendCraft(action);
                }
                _signature = "";
            });
            y += 15f;
        }
        Summary = $"Crafting|{_crafting.Book?.Recipes.Count}|{_crafting.Selected?.Id}";
    }

    /// <summary>
    /// Lists offers with Buy buttons that work only at the shop counter, when affordable and with
    /// no craft pending.
    /// </summary>
    private void BuildShop(long tick)
    {
        float y = 2f;
        Text(new Vector2(8f, y), "HUB SHOP", UiKit.Gold, 10);
        Text(new Vector2(90f, y + 1f), _crafting.Standing, UiKit.TextDim, 9);
        y += 14f;
        // A null ShopStation means the player is away from the counter, so the longer hint
        // explains where to buy.
        Text(new Vector2(8f, y), _crafting.ShopStation() == null ? "Stand at the shop counter in the hub to buy. It sells basics and cosmetics only; power comes from play." : "The shop sells basics and cosmetics only; power comes from play.", UiKit.TextDim, 9, 320f);
        y += 26f;
        foreach (var offer in _crafting.Shop())
        {
            // Cosmetic offers show no quantity; other offers show their quantity as "xN".
            var text = offer.Kind == "cosmetic" ? $"{offer.Name} (cosmetic)  {offer.Price} gold" : $"{offer.Name} x{offer.Quantity}  {offer.Price} gold";
            Text(new Vector2(8f, y), text, offer.CanAfford ? UiKit.Text : UiKit.TextDim, 9);
            var id = offer.Id;
            Button("Buy", new Vector2(268f, y - 2f), 50f, offer.AtShop && offer.CanAfford && !_crafting.Pending.IsPending("craft", tick), () =>
            {
                var action = _crafting.Buy(id);
                if (action is not null)
                {
                    _hooks.SendCraft(action);
                }
                _signature = "";
            });
            y += 16f;
        }
        if (_crafting.Banner.Length > 0)
        {
            Text(new Vector2(8f, y + 4f), _crafting.Banner, _crafting.BannerIsError ? UiKit.Bad : UiKit.Good, 9, 320f);
        }
        Summary = $"Shop|{_crafting.Shop().Count}|{(_crafting.ShopStation() == null ? "away" : "at shop")}";
    }

    /// <summary>
    /// Lists up to six online players as buttons. Clicking one sends an inspect request without
    /// clearing the signature; the result appears once _inspect.Latest changes, since its id and
    /// Found are part of the signature.
    /// </summary>
    private void BuildInspect()
    {
        float y = 2f;
        Text(new Vector2(8f, y), "INSPECT A PLAYER NEARBY", UiKit.Gold, 10);
        y += 14f;
        foreach (var (id, name) in _hooks.OnlinePlayers().Take(6))
        {
            var target = id;
            Button(name, new Vector2(8f, y), 130f, true, () => _hooks.SendInspect(target));
            y += 17f;
        }
        y += 4f;
        foreach (var line in _inspect.Lines(_abilities))
        {
            Text(new Vector2(8f, y), line, null, 9, 320f);
            y += 12f;
        }
        Summary = "Inspect|" + _inspect.Latest?.DisplayName;
    }

    /// <summary>
    /// Callbacks supplied by the host: data sources for the bag and online players, detail and
    /// recipe book requests taking a page and kind, and senders for loadout, equip, unequip,
    /// inspect and craft actions. The bool results of the senders are not read here.
    /// </summary>
    public sealed record Hooks(
        Func<IReadOnlyList<(Guid Id, string? Name)>> Bag,
        Func<IReadOnlyList<(Guid Id, string Name)>> OnlinePlayers,
        Action<IEnumerable<Guid>> RequestDetails,
        Func<IReadOnlyList<string?>, bool> SendLoadout,
        Func<Guid, string, bool> SendEquip,
        Func<string, bool> SendUnequip,
        Action<Guid> SendInspect,
        Action<int, string?> RequestRecipeBook,
        Func<CraftAction, bool> SendCraft);
}
