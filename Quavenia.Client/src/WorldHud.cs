using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quavenia.Inventory;
using Quavenia.Simulation;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>The slim always-on world HUD. Only the data-bearing
/// readouts remain as text — world/inventory summary and status — over the
/// probe-side strip. The keyboard-help panel stays behind F3; the claim chip
/// now owns the standing hint.</summary>
public partial class WorldHud : CanvasLayer
{
    /// <summary>Where the connection status sits (viewport pixels). Kept clear
    /// of the hotbar's 216-326 px span so the longest label cannot collide.</summary>
    public const int StatusX = 360, StatusY = 2, StatusWidth = 276, StatusHeight = 24;

    /// <summary>The first-run guide panel sits under the status bar and is
    /// hidden while the help panel is open.</summary>
    public const int GuideX = 436, GuideY = 30, GuideWidth = 200, GuideHeight = 118;

    /// <summary>The claim chip sits at the bottom-left corner, out of the hotbar's
    /// 216-326 px span and the help panel.</summary>
    public const int ClaimX = 2, ClaimY = 340, ClaimWidth = 220, ClaimHeight = 18;

    CanvasItem[] _debug = [];
    Label _worldSummary = null!;
    Label _inventorySummary = null!;
    Label _status = null!;
    WorldView _worldView = null!;

    // Always-on HUD elements — graphical rows and climate banners.
    Panel _statusBar = null!;
    TextureRect _heartIcon = null!, _connectionIcon = null!;
    TextureProgressBar _health = null!, _stamina = null!;
    Label _healthText = null!, _connectionText = null!;
    Label _floorNotice = null!, _hazardNotice = null!;
    Panel _guide = null!, _help = null!;
    Label _guideTitle = null!, _guideBody = null!, _guideCount = null!;
    Label _helpKeys = null!, _helpText = null!, _helpNotes = null!;
    readonly TextureRect[] _guideTicks = new TextureRect[6];
    Button _guideSkip = null!, _guideHide = null!, _guideTab = null!;
    /// <summary>
    /// Starts as a value outside the enum so the first SetConnection call never matches the cached
    /// cue and always paints the icon and text.
    /// </summary>
    ConnectionCue _connection = (ConnectionCue)(-1);
    (int Value, int Max, bool Dead, int Stamina, int MaxStamina) _vitals =
        (-1, 0, false, 0, 0);
    double _blink;

    public TutorialProgress? Tutorial { get; private set; }
    public bool HelpOpen => _help.Visible;
    public bool InventoryOpen { get; set; }
    public Rect2 StatusRect => new(StatusX, StatusY, StatusWidth, StatusHeight);
    public Rect2 GuideRect => new(GuideX, GuideY, GuideWidth, GuideHeight);
    public string GuideText => _guideBody.Text;
    public string HelpText => _helpKeys.Text + "\n" + _helpText.Text + "\n" + _helpNotes.Text;
    public string ConnectionText => _connectionText.Text;
    public string HealthText => _healthText.Text;
    public bool GuideVisible => _guide.Visible;

    /// <summary>The ready-state chip below the status bar (probe-verified clear
    /// of the help panel, the hotbar, and the status bar at 640x360).</summary>
    public Rect2 ClaimRect => new(ClaimX, ClaimY, ClaimWidth, ClaimHeight);
    /// <summary>
    /// Hidden elements report an empty string, so callers see nothing when a surface is not on
    /// screen.
    /// </summary>
    public string ClaimText => _claimChip.Visible ? _claimText.Text : "";
    public string HazardNoticeText => _hazardNotice.Visible ? _hazardNotice.Text : "";
    public string FloorNoticeText => _floorNotice.Visible ? _floorNotice.Text : "";
    public ClaimContext Claim => _claim;
    ClaimContext _claim;
    Panel _claimChip = null!;
    TextureRect _claimIcon = null!;
    Label _claimText = null!;

    public override void _Ready()
    {
        // Layer 21 sets this canvas's draw order against the game's other canvas layers.
        Layer = 21;
        _worldSummary = GetNode<Label>("WorldSummary");
        _inventorySummary = GetNode<Label>("InventorySummary");
        _status = GetNode<Label>("StatusText");
        _worldView = GetNode<WorldView>("../WorldView");

        // Development text (world/inventory/status) starts hidden; the help
        // panel stays behind its own F3.
        _debug = new[] { "TopBackdrop", "WorldSummary", "InventorySummary",
            "StatusBackdrop", "StatusText" }
            .Select(n => GetNode<CanvasItem>(n)).ToArray();
        // The first entry, TopBackdrop, is the one F3's debug toggle reads to decide the group's
        // state.
        foreach (var c in _debug) c.Visible = false;
        GetNode<CanvasItem>("HelpBackdrop").Visible = false;
        GetNode<CanvasItem>("HelpText").Visible = false;

        BuildStatusBar();
        BuildGuide();
        BuildHelp();
        BuildClaimChip();
        _floorNotice = UiKit.Label(this, new Vector2(120, 22), 10, UiKit.Gold);
        _floorNotice.Visible = false;
        _hazardNotice = UiKit.Label(this, new Vector2(120, 38), 10, UiKit.Bad);
        _hazardNotice.Visible = false;
    }

    /// <summary>A warning line the HUD always renders, even when the debug
    /// plate is hidden. Empty text clears it.</summary>
    public void SetHazardNotice(string text)
    {
        // Visibility follows the text: null or empty hides the line, and a null is stored as an
        // empty string.
        _hazardNotice.Visible = !string.IsNullOrEmpty(text);
        _hazardNotice.Text = text ?? "";
    }

    public void SetFloorNotice(string text)
    {
        _floorNotice.Visible = !string.IsNullOrEmpty(text);
        _floorNotice.Text = text ?? "";
    }

    void BuildClaimChip()
    {
        _claimChip = UiKit.Panel(this, new Vector2(ClaimX, ClaimY),
            new Vector2(ClaimWidth, ClaimHeight), hairline: true);
        _claimChip.MouseFilter = Control.MouseFilterEnum.Ignore;
        _claimChip.Visible = false;
        _claimIcon = UiKit.IconRect(_claimChip, UiKit.Icon.Check, new Vector2(4, 3));
        _claimText = UiKit.Label(_claimChip, new Vector2(19, 2), 9);
        _claimText.Size = new Vector2(ClaimWidth - 22, ClaimHeight - 4);
        _claimText.ClipText = true;
    }

    public void SetClaimContext(ClaimContext context)
    {
        _claim = context;
        // The chip also hides while the inventory is open, but only on the next SetClaimContext
        // call; changing InventoryOpen alone does not hide it.
        _claimChip.Visible = context.Standing != ClaimStanding.Unknown && !InventoryOpen;
        _claimIcon.Texture = UiKit.IconTexture(context.CanBuild
            ? UiKit.Icon.Check : UiKit.Icon.Skull);
        // The text is set even while the chip is hidden, so it is current the moment the chip is
        // shown.
        _claimText.Text = context.Title + " · " + context.Detail;
        _claimText.AddThemeColorOverride("font_color",
            context.Standing == ClaimStanding.Owner ? UiKit.Gold
            : context.CanBuild ? UiKit.Text : UiKit.TextDim);
    }

    /// <summary>The redesigned status strip: icon-first, no always-on text.
    /// Health and stamina are banked bars with an exact figure behind them;
    /// connection is a symbol whose resting state is silence.</summary>
    void BuildStatusBar()
    {
        _statusBar = UiKit.Panel(this, new(StatusX, StatusY),
            new(StatusWidth, StatusHeight), hairline: false);
        _statusBar.MouseFilter = Control.MouseFilterEnum.Ignore;

        // The orientation cue: one glance, heart full on top.
        _heartIcon = UiKit.IconRect(_statusBar, UiKit.Icon.Heart, new Vector2(6, 6));

        _health = Bar(_statusBar, new Vector2(20, 7), 76, "ui_kit_bar_fill_health");
        _healthText = UiKit.Label(_statusBar, new Vector2(99, 4), 9);

        UiKit.IconRect(_statusBar, UiKit.Icon.Bolt, new Vector2(150, 6));
        _stamina = Bar(_statusBar, new Vector2(163, 7), 40, "ui_kit_bar_fill_stamina");

        _connectionIcon = UiKit.IconRect(_statusBar, UiKit.Icon.Connecting, new Vector2(208, 6));
        _connectionText = UiKit.Label(_statusBar, new Vector2(221, 4), 9);
    }

    static TextureProgressBar Bar(Control parent, Vector2 position, int width, string fill)
    {
        var bar = new TextureProgressBar
        {
            Position = position, Size = new Vector2(width, 10),
            NinePatchStretch = true,        // stretch, never crop; the wells
            MouseFilter = Control.MouseFilterEnum.Ignore, // flex into any width
            TextureUnder = UiKit.Texture("ui_kit_bar_frame"),
            TextureProgress = UiKit.Texture(fill),
            TextureProgressOffset = new Vector2(1, 2),
            StretchMarginLeft = 4, StretchMarginRight = 4,
            StretchMarginTop = 4, StretchMarginBottom = 4,
            MinValue = 0, MaxValue = 100,
        };
        // Nearest filtering keeps the pixel-art frame sharp when it is stretched.
        bar.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
        parent.AddChild(bar);
        return bar;
    }

    /// <summary>The first-run guide surface: one current instruction, a count,
    /// Skip and Hide.</summary>
    void BuildGuide()
    {
        _guide = UiKit.Panel(this, new(GuideX, GuideY), new(GuideWidth, GuideHeight), false);
        UiKit.IconRect(_guide, UiKit.Icon.Book, new Vector2(7, 6));
        _guideTitle = UiKit.Label(_guide, new Vector2(22, 4), 10, UiKit.Gold);
        _guideCount = UiKit.Label(_guide, new Vector2(150, 5), 9, UiKit.TextDim);
        _guideCount.Size = new Vector2(42, 12);
        _guideCount.HorizontalAlignment = HorizontalAlignment.Right;

        _guideBody = UiKit.Label(_guide, new Vector2(8, 20), 9);
        _guideBody.Size = new Vector2(GuideWidth - 16, 58);
        _guideBody.AutowrapMode = TextServer.AutowrapMode.WordSmart;

        for (var i = 0; i < 6; i++)
            _guideTicks[i] = UiKit.IconRect(_guide,
                UiKit.Icon.Target, new Vector2(8 + i * 14, 80));

        // The action row stays at the panel bottom — under the re-fitted
        // 118 px height.
        var row = new HBoxContainer { Position = new Vector2(96, GuideHeight - 24) };
        row.AddThemeConstantOverride("separation", 4);
        _guide.AddChild(row);
        _guideSkip = UiKit.Button("Skip step",
            () => Tutorial?.SkipCurrent(), hairline: true);
        _guideHide = UiKit.Button("Hide",
            () => Tutorial?.Hide(), hairline: true);
        row.AddChild(_guideSkip);
        row.AddChild(_guideHide);
        // Explicit neighbours let keyboard or gamepad focus move between the two buttons in the
        // row.
        _guideSkip.FocusNeighborRight = _guideSkip.GetPathTo(_guideHide);
        _guideHide.FocusNeighborLeft = _guideHide.GetPathTo(_guideSkip);

        // The reopen tab always exists on the same surface.
        _guideTab = UiKit.Button("Guide", () => Tutorial?.Reopen());
        // The tab lines up with the guide's right edge: 572 + 64 = 636 = GuideX + GuideWidth, at
        // GuideY.
        _guideTab.Position = new Vector2(572, GuideY);
        _guideTab.Size = new Vector2(64, 16);
        AddChild(_guideTab);
    }

    /// <summary>The help panel keeps the F3 readme (controls card, world notes).</summary>
    void BuildHelp()
    {
        _help = UiKit.Panel(this, new(140, 34), new(360, 300), false);
        _help.Visible = false;
        UiKit.Label(_help, new Vector2(10, 6), 10, UiKit.Gold).Text = "CONTROLS";
        _helpKeys = UiKit.Label(_help, new Vector2(10, 22), 9, UiKit.Gold);
        _helpText = UiKit.Label(_help, new Vector2(92, 22), 9);
        _helpText.Size = new Vector2(260, 210);
        _helpNotes = UiKit.Label(_help, new Vector2(10, 238), 9, UiKit.TextDim);
        _helpNotes.Size = new Vector2(340, 56);
        _helpNotes.AutowrapMode = TextServer.AutowrapMode.WordSmart;
    }

    /// <summary>Wires the state machine in; the HUD keeps exactly one
    /// surface and just listens.</summary>
    public void AttachTutorial(TutorialProgress tutorial)
    {
        Tutorial = tutorial;
        // The handler is subscribed and never removed, so attaching a second tutorial leaves the
        // first one still driving this HUD.
        tutorial.Changed += RefreshGuide;
        RefreshGuide();
    }

    /// <summary>Text and visibility for the guide panel. Bindings are re-read
    /// so a rebound key re-words every step that names it.</summary>
    public void RefreshGuide()
    {
        if (Tutorial is null) return;
        var current = Tutorial.Current;
        // The panel and its reopen tab are mutually exclusive while nothing covers them; both hide
        // while the inventory or help is open.
        _guide.Visible = Tutorial.PanelVisible && !InventoryOpen && !HelpOpen;
        _guideTab.Visible = !Tutorial.PanelVisible && !InventoryOpen && !HelpOpen;
        _guideTab.Text = "Guide " + ControlBindings.Label("toggle_tutorial");

        _guideCount.Text = $"{Tutorial.DoneCount}/{TutorialProgress.Steps.Count}";
        if (current is { } step)
        {
            _guideTitle.Text = TutorialText.Title(step);
            _guideBody.Text = TutorialText.Instruction(step, ControlBindings.Label);
            _guideSkip.Visible = true;
        }
        else
        {
            _guideTitle.Text = "All set";
            _guideBody.Text = "You've covered the basics. Press "
                + ControlBindings.Label("toggle_tutorial")
                + " any time to bring this back, or " + ControlBindings.Label("toggle_help")
                + " for every control.";
            _guideSkip.Visible = false;
        }
        _guideHide.Text = "Hide " + ControlBindings.Label("toggle_tutorial");

        // Ready = done, Locked = skipped, Active = the pinned outline ring.
        for (var i = 0; i < 6; i++)
        {
            var tickStep = TutorialProgress.Steps[i];
            var icon = Tutorial.Completed.Contains(tickStep) ? UiKit.Icon.Check
                : Tutorial.Skipped.Contains(tickStep) ? UiKit.Icon.Skip : UiKit.Icon.Target;
            _guideTicks[i].Texture = UiKit.IconTexture(icon);
            _guideTicks[i].TooltipText = TutorialText.Title(tickStep);
            // The current step is drawn at full opacity, finished or skipped steps at full, and
            // pending ones dimmed to 55%.
            _guideTicks[i].Modulate = tickStep == current ? Colors.White
                : new Color(1, 1, 1, Tutorial.IsDone(tickStep) ? 1f : 0.55f);
        }
    }

    public void FocusGuide()
    {
        // Focus goes to Skip when it shows, otherwise to Hide, since Skip is hidden once every
        // step is finished.
        if (_guide.Visible)
            (_guideSkip.Visible ? _guideSkip : _guideHide).GrabFocus();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("toggle_help"))
        {
            _help.Visible = !_help.Visible;
            if (_help.Visible) ShowControls();
            // The guide is re-evaluated because it hides while the help panel is open and must
            // reappear when help closes.
            RefreshGuide();
            GetViewport().SetInputAsHandled();
        }
        else if (@event.IsActionPressed("toggle_tutorial") && Tutorial is not null)
        {
            Tutorial.Toggle();
            if (Tutorial.PanelVisible) FocusGuide();
            GetViewport().SetInputAsHandled();
        }
        else if (@event.IsActionPressed("toggle_debug"))
        {
            // The first debug item's visibility stands for the whole group, so all five always
            // flip together, even if one was changed elsewhere.
            var visible = !_debug[0].Visible;
            foreach (var c in _debug) c.Visible = visible;
            GetViewport().SetInputAsHandled();
        }
    }

    // Controls, docked: one card worn with the world below. Labels and help
    // text come from ControlBindings — the SAME authored data the runtime
    // polls — so the key the player sees is the key that works.
    public static IReadOnlyList<(string Label, string Text)> ControlRows() =>
    [
        .. ControlBindings.Actions.Select(a => (ControlBindings.Label(a.Action), a.Label)),
        ("[1]–[0]", "Hotbar slot (the wheel cycles)"),
    ];

    void ShowControls()
    {
        var rows = ControlRows();
        _helpKeys.Text = string.Join('\n', rows.Select(r => r.Label));
        _helpText.Text = string.Join('\n', rows.Select(r => r.Text));
        _helpNotes.Text =
            "Inventory: click to pick up and place, right click splits, Shift+click" +
            " quick-moves. Items you break drop on the ground; walk near them to collect." +
            (ControlBindings.OverridesError is { } e ? "\nInput overrides: " + e : "");
    }

    public override void _Process(double delta)
    {
        _blink += delta;
        // Low health is health at or below 30% of the maximum, checked in integers: with max 20,
        // health 6 gives 60 <= 60 and counts as low, 7 does not. The same test appears in
        // SetVitals and must stay in step with it.
        if (_vitals.Max > 0 && !_vitals.Dead && _vitals.Value * 10 <= _vitals.Max * 3)
            _heartIcon.Texture = UiKit.IconTexture(
                (int)(_blink * 2) % 2 == 0 ? UiKit.Icon.Heart : UiKit.Icon.HeartLow);
    }

    /// <summary>Full shows a full heart; low shows the cracked one flashing.</summary>
    public void SetVitals(int health, int maximum, bool dead, int stamina, int maximumStamina)
    {
        // Called every frame with the same numbers, this early return avoids re-applying theme
        // overrides and textures. Do not move it below the assignment, or the comparison would
        // always match.
        if (_vitals == (health, maximum, dead, stamina, maximumStamina)) return;
        _vitals = (health, maximum, dead, stamina, maximumStamina);
        var hasStats = maximum > 0;
        // Max is clamped to at least 1 so a zero maximum does not give the bar an empty range;
        // with no stats the bar shows 0 of 1.
        _health.MaxValue = Math.Max(1, maximum);
        _health.Value = hasStats ? health : 0;      // 0 = starved/downed
        _stamina.MaxValue = Math.Max(1, maximumStamina);
        _stamina.Value = stamina;

        var low = hasStats && !dead && health * 10 <= maximum * 3;
        _healthText.Text = !hasStats ? "--" : dead ? "DOWN"
            : low ? $"{health}/{maximum}!" : $"{health}/{maximum}";
        _healthText.AddThemeColorOverride("font_color",
            dead || low ? UiKit.Bad : UiKit.Text);
        // Setting the heart here also ends a blink left on the cracked frame; _Process takes over
        // again on its next tick if health is still low.
        _heartIcon.Texture = UiKit.IconTexture(
            dead ? UiKit.Icon.Skull : UiKit.Icon.Heart);
    }

    /// <summary>A Net.ConnectionCue: resting state is silence; the rest are
    /// symbols first, one mono word second. The connection state made visible:
    /// silence once linked is the whole-game success state.</summary>
    public void SetConnection(ConnectionCue cue)
    {
        if (_connection == cue) return;
        _connection = cue;
        (_connectionIcon.Texture, _connectionText.Text) = cue switch
        {
            ConnectionCue.Online => (UiKit.IconTexture(UiKit.Icon.Online), "Online"),
            ConnectionCue.Waiting => (UiKit.IconTexture(UiKit.Icon.Connecting), "Lagging"),
            ConnectionCue.Offline => (UiKit.IconTexture(UiKit.Icon.Offline), "Offline"),
            ConnectionCue.Reconnecting => (UiKit.IconTexture(UiKit.Icon.Offline), "Rejoining…"),
            _ => (UiKit.IconTexture(UiKit.Icon.Connecting), "Joining…"),
        };
        _connectionText.AddThemeColorOverride("font_color",
            cue == ConnectionCue.Online ? UiKit.Text
            : cue == ConnectionCue.Offline ? UiKit.Bad : UiKit.Gold);
    }

    internal void Present(in WorldHudSnapshot snapshot)
    {
        _worldSummary.Text = snapshot.Scope is null
            ? "QUAVENIA  ·  Connecting to region…"
            : $"QUAVENIA  ·  {snapshot.Scope.RegionId}  ·  chunks {snapshot.Terrain?.Cache.Count ?? 0}/{snapshot.Terrain?.InterestChunkCount ?? 0}  ·  F3 debug";
        _inventorySummary.Text =
            $"Dirt {snapshot.DirtCount}  ·  Stone {snapshot.StoneCount}  ·  Iron {snapshot.IronOreCount}     {TerrainTargetHint(snapshot)}";
        _status.Text = snapshot.TerrainStatus + "\n" + snapshot.HomesteadStatus;
    }

    string TerrainTargetHint(in WorldHudSnapshot snapshot)
    {
        if (snapshot.Terrain is null || snapshot.PredictedPosition is null || !snapshot.HasMouseTarget)
            return "Point at a tile to see its reach.";
        var mouse = _worldView.GetLocalMousePosition();
        // Ignore the cursor when it is off the world node (other screens),
        // so the hint never claims a crosshair the player is not aiming.
        if (mouse.X < 0 || mouse.X >= WorldView.VirtualWidth
            || mouse.Y < 0 || mouse.Y >= WorldView.VirtualHeight)
            return "Point at a tile to see its reach.";
        FixedVector2 player;
        WorldTileCoordinate coordinate;
        try
        {
            player = snapshot.PredictedPosition.Value;
            coordinate = WorldProjection.ScreenToTile(mouse, player);
            if (!snapshot.Terrain.TryGetTile(coordinate, out var kind, out var material))
                return $"Tile {coordinate.X},{coordinate.Y}: loading terrain…";
            var reach = TerrainWorldService.IsWithinInteractionRange(
                coordinate, player.XMicroPixels, player.YMicroPixels)
                ? "in reach" : "too far";
            return $"Tile {coordinate.X},{coordinate.Y}: {kind} · {reach}";
        }
        catch (ArgumentOutOfRangeException) { return "Target is outside the world bounds."; }
    }
}
