/*
 * Draws the player's inventory screen: a ten-slot hotbar that is always shown, plus a forty-slot
 * bag, a chest panel, four equipment slots and crafting, repair and claim pages that appear only
 * while the screen is open. _Ready lays everything out once. After that, the Present methods store
 * whatever state the server sends and call Refresh and the page rebuilds to redraw it. Player
 * actions never edit that state; they become commands sent through the delegate fields the owner
 * wires up. Crafting goes preview first, then execute. Repairs, claims, role changes, chest
 * transfers and shares are held under pending keys, so a repeat click while one is outstanding is
 * counted rather than sent.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Quavenia.Inventory;
using Quavenia.Protocol;
using Quavenia.Simulation.Combat;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>The RimWorld-shaped panel: an always-visible hotbar, toggled bag and
/// equipment, one authoritative inventory. Every change goes to the server and
/// comes back as the whole revisioned state — so nothing drags, duplicates or
/// lies, and the interface stays useful when the connection is unkind.</summary>
public partial class InventoryScreen : CanvasLayer {
    /// <summary>A recipe as the screen can afford it, wherever it's crafted.</summary>
    public sealed record CraftEntry(string Key, string Item, int Quantity, string Station,
        IReadOnlyDictionary<string, int> Ingredients, bool Hut, string Recipe = "",
        string Profile = "", string Component = "", int MinimumXp = 0);

    internal static readonly Color Gold = new("efcf83");

    public StoragePanel Storage { get; } = new();
    /// <summary>
    /// Outgoing channels wired by the owner. Each is invoked with ?. or null-checked first, so
    /// leaving one unset makes its actions do nothing, or return false where a bool is expected.
    /// </summary>
    public System.Action<HutCommand>? SendHut;
    public System.Action<int>? SelectHotbar;
    public System.Action<string, WorkshopCommand>? SendWorkshop;
    /// <summary>
    /// Arguments are the operation id, container id, action kind as a byte, item id, quantity and
    /// the chest revision the request was based on.
    /// </summary>
    public System.Action<Guid, Guid, byte, string, int, long>? Transfer;
    /// <summary>
    /// Returning false, or being unset, tells RequestClaim the command was not sent, so it releases
    /// the pending "claim" key at once.
    /// </summary>
    public System.Func<Guid, bool>? Claim;
    public System.Func<Guid, Guid, ClaimRole?, bool>? SetRole;
    public System.Func<Guid, Guid, Guid, byte, bool>? ShareChest;
    /// <summary>
    /// A null tile makes NearStation return null, which blocks every station recipe and repair, and
    /// skips the chest distance check in _Process.
    /// </summary>
    public System.Func<WorldTileCoordinate?>? PlayerTile;
    public bool IsOpen { get; private set; }
    /// <summary>
    /// Hotbar index 0 to 9, changed only through Select.
    /// </summary>
    public int Selected { get; private set; }
    /// <summary>
    /// Hut inventory from the server: slots 0-9 are the hotbar, 10-49 the bag and 50 the bundle on
    /// the cursor.
    /// </summary>
    public HutState? State { get; private set; }
    public WorkshopState? Workshop { get; private set; }
    public ContainerSummaryMessage? Chest => Storage.Chest;
    public string ChestBanner => _chestBanner?.Text ?? "";
    public string RepairOutcome => _repairOutcome?.Text ?? "";
    public string ClaimBanner => _claimBanner?.Text ?? "";
    public string ClaimStatusText => _claimStatus?.Text ?? "";
    /// <summary>
    /// Counts clicks turned away because the same pending key was already in flight.
    /// </summary>
    public int DuplicateSubmitsBlocked { get; private set; }
    public IReadOnlyList<RepairQuote> RepairQuotes => _repairQuotes;
    public InventoryCell? Held => State == null ? null : HutContent.Held(State.Slots, Selected);
    public string HeldItem => Held?.Item ?? "";
    /// <summary>
    /// Only valid after _Ready has created the toast label.
    /// </summary>
    public string StatusText => _toast!.Text;
    public IReadOnlyList<CraftEntry> CraftEntries => _entries;

    /// <summary>
    /// One cell per hotbar and bag slot; the cursor slot 50 has no cell and is drawn by the _cursor
    /// label instead.
    /// </summary>
    private readonly SlotCell[] _slots = new SlotCell[50];
    /// <summary>
    /// Sized for the largest chest; cells past the open chest's CapacitySlots are hidden in
    /// Refresh.
    /// </summary>
    private readonly SlotCell[] _chestSlots = new SlotCell[40];
    /// <summary>
    /// Only index 0, the off hand, is filled or unequipped; the other three are dimmed
    /// placeholders.
    /// </summary>
    private readonly SlotCell[] _equipment = new SlotCell[4];
    private readonly CraftingContent _content = CraftingContent.LoadDefault();
    private readonly CombatSettings _combat = CombatSettings.LoadDefault();
    /// <summary>
    /// Spacing between cell origins: a 32-pixel cell plus a 2-pixel gap.
    /// </summary>
    private const int Pitch = 34;

    private Control? _hotbarFrame;
    private Control? _bag, _right, _chestPanel, _claimPage;
    private Control? _craftPage, _repairPage;
    private ScrollContainer? _craftScroll;
    private VBoxContainer? _craftList, _claimList, _repairList;
    private Label? _held, _toast, _details, _progress, _cursor, _chestTitle;
    private Label? _chestBanner, _claimStatus, _claimBanner, _repairOutcome;
    private HBoxContainer? _chestShare;
    /// <summary>
    /// Replaced wholesale by RebuildCrafting, in the same order as the rows on screen.
    /// </summary>
    private List<CraftEntry> _entries = new();
    private readonly PendingCommands _repairPending = new();
    private readonly PendingCommands _claimPending = new();
    /// <summary>
    /// Maps a repair's operation id to the item and its durability before the repair, so
    /// PresentWorkshop can describe the change when the result arrives.
    /// </summary>
    private readonly Dictionary<Guid, (Guid Id, int Durability)> _repairSent = new();
    private IReadOnlyList<RepairQuote> _repairQuotes = Array.Empty<RepairQuote>();
    private HomesteadRegionSnapshotMessage? _homestead;
    /// <summary>
    /// Empty when no batch is running, otherwise "loot" or "deposit"; ContinueChestBatch reads it
    /// after each container update.
    /// </summary>
    private string _chestBatch = "";
    /// <summary>
    /// The craft command held between sending its preview and receiving the preview reply; any
    /// preview reply clears it.
    /// </summary>
    private WorkshopCommand? _pendingCraft;
    /// <summary>
    /// Seconds left before the toast clears; _Process counts it down.
    /// </summary>
    private double _toastSeconds;

    /// <summary>Every recipe the screen can offer: hut recipes first, then the
    /// workshop's, one entry per profile and component.</summary>
    private IEnumerable<CraftEntry> AllRecipes() {
        // Hut recipes get the key "hut:" plus the item and the Hut flag set, so Craft sends them
        // as hut "make" commands.
        foreach (var recipe in HutContent.Recipes)
            yield return new CraftEntry(
                "hut:" + recipe.Item,
                recipe.Item,
                recipe.Quantity,
                recipe.Station,
                recipe.Ingredients,
                true);
        // Every workshop recipe except "workbench". A recipe with no profiles gives one entry. A
        // recipe with profiles gives one entry per profile, plus one per component that lists that
        // profile. For example, profiles p and q with a component c that allows only p give
        // wb:id:p, wb:id:p:c and wb:id:q.
        foreach (var recipe in _content.Recipes.Where(r => r.Id != "workbench"))
            if (recipe.Profiles.Length == 0)
                yield return new CraftEntry(
                    "wb:" + recipe.Id,
                    recipe.Output,
                    recipe.Quantity,
                    recipe.Station,
                    recipe.Ingredients,
                    false,
                    recipe.Id,
                    MinimumXp: recipe.MinimumXp);
            else foreach (string p in recipe.Profiles) {
                yield return new CraftEntry(
                    "wb:" + recipe.Id + ":" + p,
                    recipe.Output,
                    recipe.Quantity,
                    recipe.Station,
                    recipe.Ingredients,
                    false,
                    recipe.Id,
                    p,
                    MinimumXp: recipe.MinimumXp);
                // Single throws if a listed component id is missing from the content or appears
                // more than once, which would stop the enumeration partway.
                foreach (string c in recipe.Components.Where(c => _content.Components.Single(x => x.Id == c).Profiles.Contains(p))) {
                    // Copies the base ingredients and sets the component's item to 1. For example,
                    // {iron_ingot: 2} becomes {iron_ingot: 2, that item: 1}. If the item was
                    // already an ingredient, its quantity is replaced with 1 rather than added to.
                    Dictionary<string, int> recipeIngredients = new(recipe.Ingredients) {
                        [_content.Components.Single(x => x.Id == c).Item] = 1
                    };
                    // The tenth positional argument is MinimumXp; the earlier entries pass it by
                    // name because they leave Profile or Component at its default.
                    yield return new CraftEntry(
                        $"wb:{recipe.Id}:{p}:{c}",
                        recipe.Output,
                        recipe.Quantity,
                        recipe.Station,
                        recipeIngredients,
                        false,
                        recipe.Id,
                        p,
                        c,
                        recipe.MinimumXp);
                }
            }
    }

    /// <summary>
    /// Sums matching stacks across slots 0-50, so the hotbar, the bag and the cursor bundle all
    /// count. Stacks of 5 and 3 give 8. With no state the result is 0.
    /// </summary>
    private int Have(string item)
        => State?.Slots.Take(51).Where(c => c?.Item == item).Sum(c => c!.Quantity) ?? 0;
    /// <summary>
    /// Returns the closest station of the given kind within a square of 6 tiles on each axis,
    /// ranked by Manhattan distance. From (10,10), a station at (16,12) qualifies at distance 8,
    /// but one at (12,13) at distance 5 wins. Ties keep the order of Workshop.Stations because
    /// OrderBy is stable.
    /// </summary>
    private WorkshopStation? NearStation(string kind) {
        WorldTileCoordinate? tile = PlayerTile?.Invoke();
        if (tile == null || Workshop == null) return null;
        const int Reach = 6;
        return Workshop.Stations.Where(s => s.Kind == kind
                && Math.Abs(s.X - tile.Value.X) <= Reach
                && Math.Abs(s.Y - tile.Value.Y) <= Reach)
            .OrderBy(s => Math.Abs(s.X - tile.Value.X) + Math.Abs(s.Y - tile.Value.Y)).FirstOrDefault();
    }
    /// <summary>
    /// Returns the first reason the entry can't be crafted, checked in this order: station nearby,
    /// claim permission at that station, blacksmith XP, ingredients. Null means craftable. "hand"
    /// recipes skip the station and claim checks.
    /// </summary>
    public string? Blocker(CraftEntry e) {
        WorkshopStation? bench = e.Station == "hand" ? null : NearStation(e.Station);
        if (e.Station != "hand" && bench == null) return $"Needs a {ItemIcons.Name(e.Station)} nearby";
        if (bench != null) {
            ClaimContext context = ClaimContexts.At(_homestead, new WorldTileCoordinate(bench.X, bench.Y));
            // Only blocks inside a claim (non-empty ClaimId) whose context denies facilities;
            // unclaimed ground never blocks here.
            if (!context.CanUseFacilities && context.ClaimId != Guid.Empty)
                return "The claim owner hasn't allowed you to use this station";
        }
        // The XP gate applies only to workshop recipes, and a missing "blacksmith" entry counts as
        // 0. With MinimumXp 50 and 30 XP the result is "Needs Blacksmith 50 XP".
        if (!e.Hut && (Workshop?.Xp.GetValueOrDefault("blacksmith") ?? 0) < e.MinimumXp)
            return $"Needs Blacksmith {e.MinimumXp} XP";
        // Names every ingredient that falls short, not just the first, compared against Have.
        string[] missing = e.Ingredients.Where(p => Have(p.Key) < p.Value).Select(p => ItemIcons.Name(p.Key)).ToArray();
        return missing.Length == 0 ? null : "Missing " + string.Join(", ", missing);
    }
    /// <summary>
    /// Does nothing before _Ready has built the list.
    /// </summary>
    private void RebuildCrafting() {
        if (_craftList == null) return;
        // A stable sort: craftable entries come first, and within each group entries whose station
        // is nearby, or "hand", come before those without one. Apart from that, AllRecipes order
        // is kept.
        _entries = AllRecipes().OrderBy(e => Blocker(e) != null ? 1 : 0)
            .ThenBy(e => e.Station != "hand" && NearStation(e.Station) == null ? 1 : 0).ToList();
        // QueueFree frees the old rows at the end of the frame, so they sit beside the new ones
        // until then.
        foreach (Node c in _craftList.GetChildren(false)) c.QueueFree();
        foreach (CraftEntry e in _entries) {
            string? blocker = Blocker(e);
            string name = ItemIcons.Name(e.Item);
            string component = e.Profile == "" ? "" : " (" + ItemIcons.Name(e.Profile)
                + (e.Component != "" ? " + " + ItemIcons.Name(e.Component) : "") + ")";
            string text = name + component + (e.Quantity > 1 ? $" ×{e.Quantity}" : "");
            // The node name comes from the key with ':' swapped for '_', because Godot node names
            // cannot contain ':'. For example, wb:ironblade:p becomes Craft_wb_ironblade_p.
            Button row = new() {
                Name = "Craft_" + e.Key.Replace(':', '_'),
                Text = text,
                Icon = ItemIcons.For(e.Item),
                FocusMode = Control.FocusModeEnum.None,
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(262, 20)
            };
            row.AddThemeFontSizeOverride("font_size", 10);
            row.AddThemeConstantOverride("icon_max_width", 14);
            row.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
            row.AddThemeStyleboxOverride("hover", UiKit.Nine("ui_kit_inset", 4, -1, false));
            row.AddThemeStyleboxOverride("pressed", UiKit.Nine("ui_kit_slot_hover", 6, 4, false));
            row.AddThemeColorOverride("font_color", UiKit.Text);
            row.AddThemeColorOverride("font_hover_color", Gold);
            // Blocked rows stay clickable. They are only dimmed and prefixed with "· ", and
            // clicking one shows the blocker through Craft.
            if (blocker != null) { row.Modulate = new Color(1, 1, 1, 0.5f); row.Text = "· " + text; }
            // Each lambda captures its own loop variable, so every row reports and crafts its own
            // entry.
            row.MouseEntered += () => ShowDetails(e);
            row.Pressed += () => Craft(e);
            _craftList.AddChild(row);
        }
    }
    /// <summary>
    /// Builds the details text: the station, then have/need for each ingredient, for example "Iron
    /// Ingot 1/2", then combat stats and the blocker where they apply.
    /// </summary>
    private void ShowDetails(CraftEntry e) {
        string text = (e.Station == "hand" ? "By hand" : "At a " + ItemIcons.Name(e.Station))
            + " · " + string.Join(", ", e.Ingredients.Select(p => $"{ItemIcons.Name(p.Key)} {Have(p.Key)}/{p.Value}"));
        // Combat stats are shown only for the ironblade recipe with a profile. Damage, speed and
        // stagger are the profile's values plus the optional component's.
        if (e.Recipe == "ironblade" && e.Profile != "") {
            ProfileDefinition profile = _content.Profiles.Single(p => p.Id == e.Profile);
            ComponentDefinition? component = e.Component == "" ? null
                : _content.Components.Single(c => c.Id == e.Component);
            // The summed speed picks the light-attack timeline, whose tick count is converted to
            // milliseconds at the simulation rate. A profile SpeedMilli of 1000 with a component's
            // -100 looks up the timeline for 900.
            int speed = profile.SpeedMilli + (component?.SpeedMilli ?? 0);
            ActionTimeline action = _combat.LightAttackFor(speed);
            text += $"\n{profile.Damage + (component?.Damage ?? 0)} damage · "
                + $"{CombatTicks.ToMilliseconds(action.TotalTicks, _combat.SimulationHz):0} ms swing · "
                + $"stagger {profile.Stagger + (component?.Stagger ?? 0)}";
        }
        string? blocker = Blocker(e);
        if (blocker != null) text += "\n" + blocker;
        _details!.Text = text;
    }
    /// <summary>
    /// Rechecks Blocker, because rows for blocked entries can still be pressed.
    /// </summary>
    private void Craft(CraftEntry e) {
        ShowDetails(e);
        string? blocker = Blocker(e);
        if (blocker != null) { ShowStatus(blocker); return; }
        // Hut recipes go straight to the server with the current inventory revision, or -1 when no
        // state has arrived yet.
        if (e.Hut) {
            SendHut?.Invoke(new HutCommand(Guid.NewGuid(), "make", 0, 0, e.Item,
                State?.InventoryRevision ?? -1, -1));
            return;
        }
        // Workshop recipes need a workshop state for its revision; without one the click does
        // nothing.
        if (Workshop == null) return;
        // The ! holds here because Blocker has just returned null, which for a non-hand station
        // means NearStation found a bench.
        Guid bench = e.Station == "hand" ? Guid.Empty : NearStation(e.Station)!.StationId;
        // Only one craft is held. A second click before the preview returns replaces it, and the
        // first preview reply then acts on the later command.
        _pendingCraft = new WorkshopCommand(Guid.NewGuid(), "craft", Workshop.Revision,
            e.Recipe, e.Profile, e.Component, "", Guid.Empty, bench);
        SendWorkshop?.Invoke("preview", _pendingCraft);
    }
    /// <summary>
    /// Names longer than 14 characters are cut to 13 plus '…', so the result is at most 14
    /// characters.
    /// </summary>
    private static string ShortName(string name)
        => name.Length > 14 ? name[..13] + "…" : name;
    public static string Explain(string code) => ServiceText.Explain(code);

    /// <summary>
    /// Coordinates are in unscaled layout units; _Process assumes a 640-unit-wide layout when it
    /// maps the mouse.
    /// </summary>
    public override void _Ready() {
        Layer = 22;
        _hotbarFrame = Panel(1, 1, 348, 40);
        _hotbarFrame.MouseFilter = Control.MouseFilterEnum.Ignore;
        for (int i = 0; i < 10; i++) {
            var cell = Cell(this, 5 + i * Pitch, 5, i);
            // Labels read 1 to 9, then 0 for the tenth cell, matching the number keys _Input
            // handles.
            cell.Number.Text = $"{(i + 1) % 10}";
            _slots[i] = cell;
        }
        _held = Text(this, 6, 43, 10);
        _toast = Text(this, 150, 43, 10);
        _toast.AddThemeColorOverride("font_color", Gold);
        _toast.Size = new Vector2(198, 14);
        _toast.ClipText = true;
        _toast.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;

        _bag = Panel(4, 58, 346, 142);
        // Bag slot i sits in column (i-10)%10 and row (i-10)/10. Slot 23 lands in column 3, row 1,
        // at (104, 36).
        for (int i = 10; i < 50; i++)
            _slots[i] = Cell(_bag, 2 + (i - 10) % 10 * Pitch, 2 + (i - 10) / 10 * Pitch, i);

        _chestPanel = Panel(4, 200, 346, 158);
        _chestTitle = Text(_chestPanel, 4, 2, 9);
        _chestBanner = Text(_chestPanel, 4, 15, 9);
        _chestBanner.Size = new Vector2(338, 12);
        _chestBanner.ClipText = true;
        HBoxContainer buttons = new() { Position = new Vector2(226, 0) };
        _chestPanel.AddChild(buttons);
        buttons.AddChild(SmallButton("Loot all", () => StartChestBatch("loot")));
        buttons.AddChild(SmallButton("Deposit all", () => StartChestBatch("deposit")));
        _chestShare = new HBoxContainer { Position = new Vector2(4, 141) };
        _chestPanel.AddChild(_chestShare);
        for (int i = 0; i < 40; i++) {
            int index = i;
            // Chest cells are 27 units and get index -1, so they skip SlotClicked and withdraw
            // through their own handler. The copied index keeps each closure on its own slot.
            var cell = Cell(_chestPanel, 2 + i % 10 * Pitch, 28 + i / 10 * 28, -1, 27);
            cell.Clicked += (_, _) => WithdrawChest(index);
            _chestSlots[i] = cell;
        }

        _right = Panel(354, 30, 282, 326);
        Text(_right, 6, 4, 10).Text = "EQUIPMENT";
        string[] slots = { "Off hand", "Head", "Chest", "Legs" };
        for (int i = 0; i < 4; i++) {
            int index = i;
            // Equipment cells have no left-click handler; only right-click is wired, to Unequip.
            SlotCell slot = Cell(_right, 6 + i * Pitch, 18, -1);
            slot.TooltipText = i == 0 ? "Off hand · right-click a shield in your bag to equip"
                : slots[i] + " · armour arrives in a later milestone";
            if (i > 0) slot.Modulate = new Color(1, 1, 1, 0.35f);
            slot.RightClicked += () => Unequip(index);
            _equipment[i] = slot;
        }
        HBoxContainer tabs = new() { Position = new Vector2(144, 20) };
        _right.AddChild(tabs);
        tabs.AddChild(SmallButton("Crafting", () => ShowPage("craft")));
        tabs.AddChild(SmallButton("Repair", () => ShowPage("repair")));
        tabs.AddChild(SmallButton("Claim", () => ShowPage("claim")));
        // Each page is its own control so the panel keeps one constant face.
        _craftPage = new Control {
            Position = new Vector2(0, 56), Size = new Vector2(282, 270), MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _right.AddChild(_craftPage);
        // The "6 tiles" in the header matches the Reach constant in NearStation.
        Text(_craftPage, 6, 0, 10).Text = "CRAFTING  ·  stations within 6 tiles";
        _craftScroll = new ScrollContainer { Position = new Vector2(4, 14), Size = new Vector2(274, 152),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _craftPage.AddChild(_craftScroll);
        _craftList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _craftList.AddThemeConstantOverride("separation", 1);
        _craftScroll.AddChild(_craftList);
        _details = Text(_craftPage, 6, 170, 10);
        _details.Size = new Vector2(270, 60);
        _details.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _progress = Text(_craftPage, 6, 230, 9);
        _progress.AddThemeColorOverride("font_color", UiKit.TextDim);
        _progress.Size = new Vector2(270, 38);
        _progress.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _claimPage = new Control {
            Position = new Vector2(0, 56), Size = new Vector2(282, 270), Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _right.AddChild(_claimPage);
        Text(_claimPage, 6, 0, 10).Text = "CLAIM  ·  protects your building and chests";
        _claimStatus = Text(_claimPage, 6, 14, 9);
        _claimStatus.Size = new Vector2(270, 30);
        _claimStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _claimBanner = Text(_claimPage, 6, 44, 9);
        _claimBanner.Size = new Vector2(270, 12);
        _claimBanner.ClipText = true;
        var requestClaim = SmallButton("Claim land around me", RequestClaim);
        requestClaim.Position = new Vector2(6, 58);
        _claimPage.AddChild(requestClaim);
        _claimList = new VBoxContainer { Position = new Vector2(6, 86), Size = new Vector2(270, 176) };
        _claimPage.AddChild(_claimList);
        _repairPage = new Control {
            Position = new Vector2(0, 56), Size = new Vector2(282, 270), Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _right.AddChild(_repairPage);
        Text(_repairPage, 6, 0, 10).Text = "REPAIR  ·  at a Forge, 1 Iron Ingot each";
        _repairList = new VBoxContainer {
            Position = new Vector2(6, 16), Size = new Vector2(270, 196)
        };
        _repairList.AddThemeConstantOverride("separation", 2);
        _repairPage.AddChild(_repairList);
        _repairOutcome = Text(_repairPage, 6, 216, 10);
        _repairOutcome.Size = new Vector2(270, 40);
        _repairOutcome.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Follows the mouse and shows the cursor bundle (slot 50). ZIndex 100 draws it above the
        // panels.
        _cursor = new Label { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 100 };
        _cursor.AddThemeFontSizeOverride("font_size", 10);
        AddChild(_cursor);
        // Starts closed, which also clears any chest and hides the bag, right panel and chest
        // panel.
        Toggle(false);
    }
    public override void _Process(double delta) {
        // Maps the mouse from window pixels back to layout units. At 1920 wide the scale is 3, so
        // a mouse at (960, 540) puts the label at (330, 190). Below 640 wide the scale stays 1.
        float scale = Math.Max(1f, GetViewport().GetVisibleRect().Size.X / 640f);
        _cursor!.Position = GetViewport().GetMousePosition() / scale + new Vector2(10, 10);
        // The toast clears only when the countdown crosses zero; ShowStatus restarts it with each
        // new message.
        if (_toastSeconds > 0 && (_toastSeconds -= delta) <= 0) _toast!.Text = "";
        // Closes the chest once the player is more than 6 tiles from it on either axis.
        if (Chest != null) {
            WorldTileCoordinate? tile = PlayerTile?.Invoke();
            if (tile != null && (Math.Abs(Chest.Position.X - tile.Value.X) > 6
                || Math.Abs(Chest.Position.Y - tile.Value.Y) > 6)) CloseChest();
        }
    }
    public override void _Input(InputEvent ev) {
        // Only fresh presses count, so holding a key does not keep reselecting or toggling.
        if (ev is InputEventKey key && key.Pressed && !key.Echo) {
            var code = key.PhysicalKeycode;
            // Uses physical keys, so the slot keys sit in the same place on any keyboard layout.
            // Key3 gives index 2.
            if (ev.IsActionPressed("toggle_inventory")) { Toggle(!IsOpen); GetViewport().SetInputAsHandled(); }
            else if (code >= Key.Key1 && code <= Key.Key9) { Select((int)code - (int)Key.Key1); GetViewport().SetInputAsHandled(); }
            else if (code == Key.Key0) { Select(9); GetViewport().SetInputAsHandled(); }
        }
        if (ev is InputEventMouseButton wheel && wheel.Pressed
            && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown) {
            // Over the craft list the wheel scrolls recipes; elsewhere it cycles the hotbar.
            if (IsOpen && _craftScroll!.GetGlobalRect().HasPoint(_craftScroll.GetGlobalMousePosition())) return;
            // Wheel down steps +1; wheel up adds 9, which is -1 modulo 10. From slot 0, wheel up
            // goes to 9.
            Select((Selected + (wheel.ButtonIndex == MouseButton.WheelDown ? 1 : 9)) % 10);
            GetViewport().SetInputAsHandled();
        }
    }
    /// <summary>
    /// True when the mouse is over any visible control, so the caller can keep world clicks from
    /// firing under the UI.
    /// </summary>
    public bool PointerOverUi() {
        Control? hovered = GetViewport().GuiGetHoveredControl();
        return hovered != null && hovered.IsVisibleInTree();
    }
    /// <summary>
    /// Out-of-range indices are ignored. A valid one tells the owner first, then redraws the
    /// highlight.
    /// </summary>
    public void Select(int slot) {
        if (slot is < 0 or > 9) return;
        Selected = slot;
        SelectHotbar?.Invoke(slot);
        Refresh();
    }
    /// <summary>
    /// Closing always closes the chest. Opening rebuilds the recipe list and asks the workshop for
    /// a fresh read, with its current revision or 0 when none has arrived.
    /// </summary>
    public void Toggle(bool open) {
        IsOpen = open;
        _bag!.Visible = _right!.Visible = open;
        if (!open) CloseChest();
        // Runs after the close, so a closed screen always hides the chest panel.
        _chestPanel!.Visible = open && Chest != null;
        if (open) {
            RebuildCrafting();
            SendWorkshop?.Invoke("read", new WorkshopCommand(Guid.NewGuid(), "read", Workshop?.Revision ?? 0));
        }
        Refresh();
    }
    public void ShowStatus(string text, double seconds = 3)
        => (_toastSeconds, _toast!.Text) = (seconds, text);
    /// <summary>
    /// A new chest cancels any batch left over from the previous one, and opens the whole screen if
    /// it was closed.
    /// </summary>
    public void OpenChest(ContainerSummaryMessage chest) {
        Storage.Open(chest);
        _chestBatch = "";
        if (!IsOpen) Toggle(true);
        _chestPanel!.Visible = true;
        Refresh();
    }
    public void CloseChest() {
        Storage.Close();
        _chestBatch = "";
        if (_chestPanel != null) _chestPanel.Visible = false;
    }
    /// <summary>
    /// State is replaced only when the response carries one. A rejection and an error can both
    /// arrive; the error is shown last, so its text stays in the toast.
    /// </summary>
    public void Present(HutResponse response) {
        if (response.State != null) State = response.State;
        if (response.Result is { Accepted: false } rejected) ShowStatus(Explain(rejected.Rejection));
        if (response.Error != null) ShowStatus(response.Error);
        Refresh();
        if (IsOpen) RebuildCrafting();
    }
    public void PresentWorkshop(WorkshopState? state, WorkshopPreview? preview,
        WorkshopResult? result, string? error) {
        if (state != null) Workshop = state;
        // Any preview reply consumes the held craft. An accepted plan is executed with the
        // revision and fingerprint the preview returned, so the server can check that nothing
        // changed in between.
        if (preview != null && _pendingCraft != null) {
            if (preview.Accepted && preview.Plan != null)
                SendWorkshop?.Invoke("execute", _pendingCraft with {
                    ExpectedRevision = preview.Revision, PreviewHash = preview.Plan.Fingerprint
                });
            else ShowStatus(Explain(preview.Rejection));
            _pendingCraft = null;
        }
        if (result is { Accepted: false }) ShowStatus(Explain(result.Rejection));
        // Only results for repairs sent from this screen update the repair outcome. Remove makes
        // each one count once.
        if (result != null && _repairSent.Remove(result.OperationId, out var repair)) {
            _repairPending.Resolve(result.OperationId);
            _repairOutcome!.Text = RepairRules.Outcome(result, repair.Durability, Workshop, ItemIcons.Name);
            _repairOutcome.AddThemeColorOverride("font_color", result.Accepted ? UiKit.Gold : UiKit.Bad);
        }
        if (error != null) ShowStatus(error);
        // One progress entry per skill, each showing its level from the content's XP table and its
        // raw XP.
        if (Workshop != null) _progress!.Text = string.Join("   ",
            Workshop.Xp.Select(p => $"{ItemIcons.Name(p.Key)} Lv {_content.Level(p.Value)} ({p.Value} XP)"));
        Refresh();
        // RebuildRepair also returns early unless the repair page is visible.
        if (IsOpen) { RebuildCrafting(); RebuildRepair(); }
    }
    public void PresentHomestead(HomesteadRegionSnapshotMessage snapshot) {
        _homestead = snapshot;
        RebuildClaim();
        Refresh();
    }
    public void PresentContainers(IReadOnlyList<ContainerSummaryMessage> containers) {
        PanelNotice notice = Storage.Apply(containers);
        // Losing access hides the chest and stops any batch. Reduced access only stops the batch
        // and leaves the panel open.
        if (notice == PanelNotice.AccessRemoved) { _chestBatch = ""; _chestPanel!.Visible = false; ShowStatus("× " + Storage.Banner, 6); }
        else if (notice == PanelNotice.AccessReduced) { _chestBatch = ""; ShowStatus("× " + Storage.Banner, 5); }
        Refresh();
        // This is how a batch advances: each container update sends at most one further transfer.
        ContinueChestBatch();
    }
    public void PresentContainerResult(ContainerCommandResultMessage result) {
        Storage.OnResult(result);
        Refresh();
    }
    /// <summary>A server result judged on its own command identity only. Another
    /// player's claim creating the facts this panel shows must never end its spinner.</summary>
    public void PresentClaimResult(HomesteadCommandResultMessage result) {
        // Resolve hands back the key the operation was begun under: "claim" from RequestClaim or
        // "role:<id>" from ChangeRole.
        string? kind = _claimPending.Resolve(result.OperationId);
        if (kind == null) return;
        _claimBanner!.Text = result.Accepted
            ? (kind == "claim" ? "Claim created." : "Role updated.") + $" Permissions revision {result.PermissionRevision}."
            : "× " + Explain(result.RejectionCode);
        _claimBanner.AddThemeColorOverride("font_color", result.Accepted ? UiKit.Gold : UiKit.Bad);
        ShowStatus(_claimBanner.Text, 3);
    }
    /// <summary>
    /// Does nothing before _Ready; called after every state change to redraw everything from
    /// current state.
    /// </summary>
    private void Refresh() {
        if (_held == null) return;
        for (int i = 0; i < 50; i++) {
            // ElementAtOrDefault leaves missing slots empty when the state holds fewer than 50.
            InventoryCell? cell = State?.Slots.ElementAtOrDefault(i);
            SlotCell slot = _slots[i];
            slot.Show(cell?.Item, cell?.Quantity ?? 0);
            slot.Highlight(i == Selected);
            slot.TooltipText = cell == null ? "" : Tooltip(cell);
        }
        InventoryCell? held = Held;
        _held.Text = held == null ? "Empty hand"
            : ItemIcons.Name(held.Item) + (held.Quantity > 1 ? $" ({held.Quantity})" : "")
            + (State?.Slots.ElementAtOrDefault(50) != null ? "  · on cursor" : "");
        InventoryCell? cursor = State?.Slots.ElementAtOrDefault(50);
        _cursor!.Text = IsOpen && cursor != null ? $"{ItemIcons.Name(cursor.Item)} ×{cursor.Quantity}" : "";
        // The off-hand cell is drawn from workshop items, not hut slots, because equipment lives
        // in the workshop state.
        WorkshopItem? off = Workshop?.Items.FirstOrDefault(i => i.EquippedSlot == "off_hand");
        _equipment[0].Show(off?.Output.DefinitionId, off != null ? 1 : 0);
        if (Chest != null) {
            // The owner reads "yours" for the local character, otherwise the shortened display
            // name of an online actor, or "shared" when no online actor matches.
            string owner = Chest.OwnerCharacterId == _homestead?.LocalCharacterId ? "yours"
                : ShortName(_homestead?.OnlineActors.FirstOrDefault(a => a.CharacterId == Chest.OwnerCharacterId)?.DisplayName ?? "shared");
            _chestTitle!.Text = $"CHEST · {owner} · {StoragePanel.AccessText(Chest)} · rev {Chest.Revision}";
            for (int i = 0; i < 40; i++) {
                // Stacks past Contents are drawn empty, and cells past CapacitySlots are hidden.
                ContainerStackSummaryMessage? stack = i < Chest.Contents.Count ? Chest.Contents[i] : null;
                _chestSlots[i].Visible = i < Chest.CapacitySlots;
                _chestSlots[i].Show(stack?.DefinitionId, stack?.Quantity ?? 0);
                _chestSlots[i].Modulate = Chest.CanWithdraw ? Colors.White : new Color(1, 1, 1, 0.5f);
                _chestSlots[i].TooltipText = stack == null ? ""
                    : $"{ItemIcons.Name(stack.DefinitionId)} ×{stack.Quantity}\n{(Chest.CanWithdraw ? "Click to take the stack" : "You can't take from this chest")}";
            }
            RebuildChestShare();
        }
        if (_chestBanner != null) {
            // The banner shows the storage message first (with "× " when it is an error), then a
            // waiting note while any transfer is pending, then a usage hint that depends on
            // withdraw permission.
            string guide = Chest == null ? "" : Storage.Pending.Count > 0 ? "Waiting for the server…"
                : Chest.CanWithdraw ? "Click a stack to take it · Shift+click in your bag to store"
                : "Deposit only · Shift+click in your bag to store";
            _chestBanner.Text = Storage.Banner != ""
                ? (Storage.BannerIsError ? "× " : "") + Storage.Banner
                : guide;
            _chestBanner.AddThemeColorOverride("font_color", Storage.BannerIsError ? UiKit.Bad
                : Storage.Banner != "" ? UiKit.Gold : UiKit.TextDim);
        }
    }

    /// <summary>Hover text for a slot, built by the one item classifier, so what a
    /// player is told matches what the server will let them do.</summary>
    private string Tooltip(InventoryCell cell) {
        // The first matching tool class wins, so an item that is both a pickaxe and placeable is
        // described only as a pickaxe.
        string text = ItemIcons.Name(cell.Item) + (cell.Quantity > 1 ? $" ×{cell.Quantity}" : "");
        if (HutContent.PickaxePower(cell.Item) > 0) text += "\nPickaxe · breaks blocks and furniture";
        else if (HutContent.AxeDamage(cell.Item) > 0) text += "\nAxe · chops trees";
        else if (HutContent.IsHammer(cell.Item)) text += "\nHammer · takes down walls";
        else if (HutContent.IsPlaceable(cell.Item) || HutContent.IsTerrainBlock(cell.Item)) text += "\nCan be placed";
        // Only instanced items (non-empty InstanceId) are looked up in the workshop for
        // durability, combat and equip hints.
        WorkshopItem? item = cell.InstanceId == Guid.Empty ? null : Workshop?.Items.FirstOrDefault(i => i.InstanceId == cell.InstanceId);
        if (item != null) {
            text += $"\nDurability {item.Durability}/{item.Output.MaximumDurability}";
            if (item.Output.Damage > 0) {
                ActionTimeline action = _combat.LightAttackFor(item.Output.SpeedMilli);
                text += $"\n{ItemIcons.Name(item.Output.Profile)} · {item.Output.Damage} damage · "
                    + $"{CombatTicks.ToMilliseconds(action.TotalTicks, _combat.SimulationHz):0} ms swing";
            }
            if (item.Output.Slot == "off_hand") text += "\nRight-click to equip";
        }
        return text;
    }
    /// <summary>
    /// Called only for hotbar and bag cells, with their slot index.
    /// </summary>
    private void SlotClicked(int index, MouseButton button, bool shift) {
        // Device-local UI chrome is never a command: closed, a click selects the
        // hotbar and never changes the inventory.
        if (State == null) return;
        InventoryCell? cell = State.Slots.ElementAtOrDefault(index);
        // While closed, only hotbar clicks do anything, and all they do is select.
        if (!IsOpen) { if (index < 10) Select(index); return; }
        // Right-clicking an instanced item whose output slot is "off_hand" equips it instead of
        // sending a slot command.
        if (button == MouseButton.Right && cell?.InstanceId is { } id && id != Guid.Empty
            && Workshop?.Items.FirstOrDefault(i => i.InstanceId == id) is { Output.Slot: "off_hand" } wearable) {
            EquipOffHand(wearable);
            return;
        }
        if (shift && cell != null) {
            // Shift+click moves a stack across the open chest; everywhere else it's quick-move.
            if (Chest != null && cell.InstanceId == Guid.Empty) DepositToChest(cell.Item, cell.Quantity);
            else SendHut?.Invoke(new HutCommand(Guid.NewGuid(), "quick", 0, 0, "",
                State.InventoryRevision, index));
            return;
        }
        // Any other click sends a "slot" command with the button noted; the server decides what
        // picking up or placing means and returns the new state.
        SendHut?.Invoke(new HutCommand(Guid.NewGuid(), "slot", 0, 0, "",
            State.InventoryRevision, index, button == MouseButton.Right));
    }
    /// <summary>Drops the bundle carried on the cursor, if there is one.</summary>
    public void ThrowCursor(int direction) {
        if (State?.Slots.ElementAtOrDefault(50) == null) return;
        SendHut?.Invoke(new HutCommand(Guid.NewGuid(), "throw", direction, 0, "",
            State.InventoryRevision, 50));
    }
    /// <summary>Drops the cursor bundle, falling back to the selected slot so the key
    /// still works with the bag closed.</summary>
    public void ThrowHeld(int direction) {
        if (State == null) return;
        // With nothing on the cursor, the selected hotbar slot is thrown instead. With Selected 3,
        // slot 3 is thrown if it holds something.
        int slot = State.Slots.ElementAtOrDefault(50) != null
            ? 50 : Selected;
        if (State.Slots.ElementAtOrDefault(slot) != null)
            SendHut?.Invoke(new HutCommand(Guid.NewGuid(), "throw", direction, 0, "",
                State.InventoryRevision, slot));
    }
    /// <summary>
    /// The ! holds because SlotClicked only reaches here after finding the item in Workshop.
    /// </summary>
    private void EquipOffHand(WorkshopItem item) {
        WorkshopItem? worn = Workshop!.Items.FirstOrDefault(i => i.EquippedSlot == "off_hand");
        // When something is already worn, this click only unequips it; equipping the new item
        // takes a second right-click.
        if (worn != null) {
            SendWorkshop?.Invoke("execute", new WorkshopCommand(Guid.NewGuid(), "unequip",
                Workshop.Revision, "", "", "", "", worn.InstanceId));
            ShowStatus("Swapped off hand; right-click again to equip.");
        } else SendWorkshop?.Invoke("execute", new WorkshopCommand(Guid.NewGuid(), "equip",
            Workshop.Revision, "", "", "", "", item.InstanceId));
    }
    /// <summary>
    /// Only the off-hand cell, index 0, can unequip.
    /// </summary>
    private void Unequip(int index) {
        WorkshopItem? worn = index == 0
            ? Workshop?.Items.FirstOrDefault(i => i.EquippedSlot == "off_hand") : null;
        if (worn != null)
            SendWorkshop?.Invoke("execute", new WorkshopCommand(Guid.NewGuid(), "unequip",
                Workshop!.Revision, "", "", "", "", worn.InstanceId));
    }
    /// <summary>
    /// Withdraws the entire stack at that index; an index past the contents returns false without
    /// sending.
    /// </summary>
    public bool WithdrawChest(int index) {
        if (Chest == null || index >= Chest.Contents.Count) return false;
        ContainerStackSummaryMessage stack = Chest.Contents[index];
        return SendTransfer(ContainerActionKind.Withdraw, stack.DefinitionId, stack.Quantity);
    }
    public bool DepositToChest(string item, int quantity)
        => SendTransfer(ContainerActionKind.Deposit, item, quantity);
    /// <summary>
    /// Checks run in order: chest and transport present, local permission, then the pending key.
    /// Only after all three is the transfer sent, with the chest revision it was based on.
    /// </summary>
    private bool SendTransfer(ContainerActionKind action, string item, int quantity) {
        if (Chest == null || Transfer == null) return false;
        if (Storage.DenyLocally(action) is { } why) { ShowStatus("× " + why); return false; }
        Guid operation = Guid.NewGuid();
        // The key combines the action and item, so a second deposit of the same item waits for the
        // first, while a different item or direction goes ahead.
        if (!Storage.Pending.TryBegin(StoragePanel.ActionKey(action, item), operation,
                (long)Godot.Time.GetTicksMsec())) { DuplicateSubmitsBlocked++; return false; }
        Transfer(operation, Chest.ContainerId, (byte)action, item, quantity, Chest.Revision);
        Refresh();
        return true;
    }

    private void StartChestBatch(string mode) { _chestBatch = mode; ContinueChestBatch(); }
    /// <summary>Batch buttons reduce to ordinary guarded actions, so every call is
    /// independently rechecked by the server (permission, space, inventory revision).</summary>
    private void ContinueChestBatch() {
        if (Chest == null || State == null || _chestBatch == "") return;
        if (_chestBatch == "loot") {
            // Each loot step takes the first stack and ends the batch once the chest is empty or
            // withdrawing is no longer allowed.
            if (!Chest.CanWithdraw || Chest.Contents.Count == 0) { _chestBatch = ""; return; }
            ContainerStackSummaryMessage stack = Chest.Contents[0];
            SendTransfer(ContainerActionKind.Withdraw, stack.DefinitionId, stack.Quantity);
        } else {
            // Deposit picks the first stackable item in the bag (slots 10-49, not the hotbar) and
            // sends that item's total across the bag. Stacks of 20 and 15 wood go as one transfer
            // of 35.
            InventoryCell? cell = State.Slots.Skip(10)
                .Take(40).FirstOrDefault(c => c != null && c.InstanceId == Guid.Empty);
            if (cell == null || !Chest.CanDeposit) { _chestBatch = ""; return; }
            SendTransfer(ContainerActionKind.Deposit, cell.Item,
                State.Slots.Skip(10).Take(40).Where(c => c?.Item == cell.Item && c.InstanceId == Guid.Empty).Sum(c => c!.Quantity));
        }
    }

    /// <summary>
    /// Share buttons appear only for the chest's owner, for up to three other online actors. Access
    /// values 3, 1 and 0 go with Share, Deposit only and Unshare.
    /// </summary>
    private void RebuildChestShare() {
        foreach (Node child in _chestShare!.GetChildren(false)) child.QueueFree();
        if (Chest == null || _homestead == null || Chest.OwnerCharacterId != _homestead.LocalCharacterId) return;
        foreach (HomesteadActorSummaryMessage actor in _homestead.OnlineActors.Where(
                a => a.CharacterId != _homestead.LocalCharacterId).Take(3)) {
            Guid target = actor.CharacterId;
            _chestShare.AddChild(SmallButton("Share: " + ShortName(actor.DisplayName), () => ShareWith(target, 3)));
            _chestShare.AddChild(SmallButton("Deposit only", () => ShareWith(target, 1)));
            _chestShare.AddChild(SmallButton("Unshare", () => ShareWith(target, 0)));
        }
    }
    public void ShareWith(Guid target, byte access) {
        if (Chest == null || ShareChest == null) return;
        Guid operation = Guid.NewGuid();
        // Keyed per target, so shares to different players can be in flight at once.
        if (!Storage.Pending.TryBegin("share:" + target, operation, (long)Godot.Time.GetTicksMsec())) { DuplicateSubmitsBlocked++; return; }
        // A transport failure must free the key, or one dropped message would lock
        // sharing on this chest until the player left.
        if (!ShareChest(operation, Chest.ContainerId, target, access))
            Storage.Pending.Resolve(operation);
        Refresh();
    }

    /// <summary>
    /// Rebuilds the claim status and, for a claim owner standing inside their claim, one role row
    /// per other online actor.
    /// </summary>
    private void RebuildClaim() {
        if (_claimList == null) return;
        foreach (Node child in _claimList.GetChildren(false)) child.QueueFree();
        WorldTileCoordinate? tile = PlayerTile?.Invoke();
        ClaimContext context = ClaimContexts.At(_homestead, tile);
        HomesteadClaimSummaryMessage? owned = _homestead?.Claims.FirstOrDefault(c => c.LocalRole == ClaimRole.Owner);
        // The status text picks, in order: no homestead snapshot; standing in a claim; owning a
        // claim elsewhere, with its corner; or owning none.
        _claimStatus!.Text = _homestead == null ? "Claims need the durable server."
            : context.ClaimId != Guid.Empty ? $"{context.Title}: {context.Detail}.\nClaim revision {context.Revision} · permissions revision {context.PermissionRevision}"
            : owned != null ? $"{context.Title}. You own a claim at {owned.Bounds.X},{owned.Bounds.Y}; stand inside it to manage roles."
            : context.Title + ". Build a hut, stand inside it and claim the land.";
        // Role buttons are offered only when the local standing at the current tile is Owner.
        if (context.Standing != ClaimStanding.Owner || _homestead == null) return;
        foreach (HomesteadActorSummaryMessage actor in _homestead.OnlineActors.Where(a => a.CharacterId != _homestead.LocalCharacterId)) {
            HBoxContainer row = new();
            _claimList.AddChild(row);
            Guid target = actor.CharacterId;
            Label label = new() { Text = ShortName(actor.DisplayName), TooltipText = actor.DisplayName,
                CustomMinimumSize = new Vector2(96, 0) };
            UiKit.Style(label, 9);
            row.AddChild(label);
            row.AddChild(SmallButton("Builder", () => ChangeRole(target, ClaimRole.Builder)));
            row.AddChild(SmallButton("Visitor", () => ChangeRole(target, ClaimRole.Visitor)));
            row.AddChild(SmallButton("Remove", () => ChangeRole(target, null)));
        }
    }
    /// <summary>
    /// The single "claim" key allows only one claim request in flight at a time.
    /// </summary>
    public void RequestClaim() {
        Guid operation = Guid.NewGuid();
        if (!_claimPending.TryBegin("claim", operation, (long)Godot.Time.GetTicksMsec())) { DuplicateSubmitsBlocked++; return; }
        // A send that fails or is unset frees the key at once; otherwise the key stays until
        // PresentClaimResult resolves it.
        if (Claim?.Invoke(operation) != true) { _claimPending.Resolve(operation); return; }
        _claimBanner!.Text = "Claim requested…";
        _claimBanner.AddThemeColorOverride("font_color", UiKit.TextDim);
    }
    /// <summary>
    /// A null role removes the player from the claim. The key is per target, so changes to
    /// different players don't block each other.
    /// </summary>
    public void ChangeRole(Guid target, ClaimRole? role) {
        Guid operation = Guid.NewGuid();
        if (!_claimPending.TryBegin("role:" + target, operation, (long)Godot.Time.GetTicksMsec())) { DuplicateSubmitsBlocked++; return; }
        if (SetRole?.Invoke(operation, target, role) != true) { _claimPending.Resolve(operation); return; }
        _claimBanner!.Text = "Asking the server to set " + (role?.ToString() ?? "no role") + "…";
        _claimBanner.AddThemeColorOverride("font_color", UiKit.TextDim);
    }
    /// <summary>
    /// Exactly one page is visible afterwards, or none for an unknown name. The claim and repair
    /// pages are rebuilt as they are shown.
    /// </summary>
    public void ShowPage(string page) {
        _claimPage!.Visible = page == "claim";
        _repairPage!.Visible = page == "repair";
        _craftPage!.Visible = page == "craft";
        if (page == "claim") RebuildClaim();
        if (page == "repair") RebuildRepair();
    }

    /// <summary>
    /// Skipped while the repair page is hidden, so workshop updates don't rebuild rows nobody can
    /// see.
    /// </summary>
    private void RebuildRepair() {
        if (_repairList == null || !_repairPage!.Visible) return;
        foreach (Node c in _repairList.GetChildren(false)) c.QueueFree();
        // Quotes are built from the workshop items, the iron ingots on hand and whether a forge is
        // within reach.
        _repairQuotes = RepairRules.Quotes(Workshop, Have("iron_ingot"), NearStation("forge") != null);
        if (_repairQuotes.Count == 0) {
            Label none = Text(_repairList, 0, 0, 9);
            none.Text = "Nothing needs repair. Gear wears when you are defeated.";
            none.AddThemeColorOverride("font_color", UiKit.TextDim);
            return;
        }
        long now = (long)Godot.Time.GetTicksMsec();
        // At most six rows are listed; any further quotes still sit in RepairQuotes.
        foreach (RepairQuote quote in _repairQuotes.Take(6)) {
            HBoxContainer row = new();
            row.AddThemeConstantOverride("separation", 4);
            _repairList.AddChild(row);
            row.AddChild(new TextureRect {
                Texture = ItemIcons.For(quote.Item), CustomMinimumSize = new Vector2(16, 16),
                StretchMode = TextureRect.StretchModeEnum.KeepCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore
            });
            Label name = new() { Text = $"{ItemIcons.Name(quote.Item)}  {quote.Durability}/{quote.Maximum}",
                CustomMinimumSize = new Vector2(124, 0) };
            UiKit.Style(name, 9);
            row.AddChild(name);
            // A repair for this item still in flight turns its button into a disabled
            // "Repairing…".
            bool pending = _repairPending.IsPending("repair:" + quote.ItemId, now);
            Button button = SmallButton(pending ? "Repairing…" : quote.Ready
                ? $"Repair · ingot {quote.IngotsHave}/1" : "Repair", () => Repair(quote));
            button.Name = "Repair_" + quote.ItemId.ToString("N");
            button.Disabled = pending || !quote.Ready;
            button.TooltipText = quote.Blocker ?? "";
            row.AddChild(button);
            if (quote.Blocker != null) {
                Label why = Text(_repairList, 0, 0, 9);
                why.Text = "  × " + quote.Blocker;
                why.AddThemeColorOverride("font_color", UiKit.Bad);
            }
        }
    }
    /// <summary>
    /// Returns false without sending when there is no workshop, the quote is blocked, no forge is
    /// nearby or the item already has a repair pending.
    /// </summary>
    public bool Repair(RepairQuote quote) {
        if (Workshop == null) return false;
        if (quote.Blocker != null) { ShowStatus(quote.Blocker); return false; }
        WorkshopStation? forge = NearStation("forge");
        if (forge == null) { ShowStatus($"Needs a {ItemIcons.Name("forge")} nearby"); return false; }
        Guid operation = Guid.NewGuid();
        if (!_repairPending.TryBegin("repair:" + quote.ItemId, operation, (long)Godot.Time.GetTicksMsec()))
        { DuplicateSubmitsBlocked++; return false; }
        // Recorded before sending, so a result that comes back quickly can still be matched to its
        // starting durability.
        _repairSent[operation] = (quote.ItemId, quote.Durability);
        SendWorkshop?.Invoke("execute", new WorkshopCommand(operation, "repair",
            Workshop.Revision, "", "", "", "", quote.ItemId, forge.StationId));
        _repairOutcome!.Text = "Repairing…";
        _repairOutcome.AddThemeColorOverride("font_color", UiKit.TextDim);
        // Rebuilds the rows at once so this item's button shows as pending.
        RebuildRepair();
        return true;
    }
    private Control Panel(float x, float y, float w, float h)
        => UiKit.Panel(this, new Vector2(x, y), new Vector2(w, h));
    private static Label Text(Node parent, float x, float y, int size)
        => UiKit.Label(parent, new Vector2(x, y), size);
    private static Button SmallButton(string text, Action action) => UiKit.Button(text, action);
    /// <summary>
    /// An index of 0 or more wires left-clicks to SlotClicked; -1 leaves the cell for its caller to
    /// wire.
    /// </summary>
    private SlotCell Cell(Node parent, float x, float y, int index, int size = 32) {
        var cell = new SlotCell(size) { Position = new Vector2(x, y) };
        parent.AddChild(cell);
        if (index >= 0) cell.Clicked += (button, shift) => SlotClicked(index, button, shift);
        return cell;
    }
}
