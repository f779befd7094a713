using Godot;
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.Simulation.Combat;
using Quavenia.Simulation.Realms;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>
/// The world's side of the start: liquid and hazards reach their views and the HUD, the hut's entities and stations the
/// tile view, the cursor follows the mouse with the hint for the tile under it, a click there becomes a strike, a dig, a
/// placed block, chest or an opened chest, and the tutorial completes its steps as the client sees them done and is saved.
/// </summary>
public partial class ClientMain
{
    /// <summary>Walking this many tiles from where the player arrived completes the tutorial's first step.</summary>
    private const int TutorialWalkTiles = 4;

    private ActorView _actors = null!;
    private CursorView _cursor = null!;
    private readonly LiquidCells _liquids = new();
    private readonly Dictionary<Guid, TutorialStep> _tutorialSteps = new();
    private ClaimContext _claimContext;
    private string? _heldVisual = "";
    private long _arrivedAtX;

    private void RouteWorld()
    {
        _router.On<LiquidChunkMessage>(m => { if (m.Key.Scope == _terrain?.Scope) _liquids.Apply(m); });
        _router.On<LiquidDeltaMessage>(_liquids.Apply);
        _router.On<EquipmentAppearance>(m => _actors.EquipmentAppearances[m.SessionId] = m.MainHandVisual);
        _router.On<TerrainActionResultMessage>(m =>
        {
            Answered(m.OperationId);
            _cursor.Feedback(m.Accepted, ServiceText.Explain(m.RejectionCode));
            if (m.Accepted) _hud.Tutorial?.Complete(m.Action == TerrainActionKind.Mine ? TutorialStep.Mine : TutorialStep.Build);
        });
    }

    /// <summary>The saved guide progress in user://, saved again whenever it changes; progress is never critical data.</summary>
    private TutorialProgress LoadTutorial()
    {
        var path = ProjectSettings.GlobalizePath("user://tutorial_progress.json");
        var progress = TutorialProgress.Parse(File.Exists(path) ? File.ReadAllText(path) : null);
        progress.Changed += () =>
        {
            try { File.WriteAllText(path, progress.Serialize()); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                StructuredLog.Write("warn", "tutorial_not_saved", _correlationId, new { error = error.Message });
            }
        };
        return progress;
    }

    /// <summary>Remembers which tutorial step an operation's acceptance completes.</summary>
    private Guid Watch(Guid operation, TutorialStep? step)
    {
        if (step is { } waited) _tutorialSteps[operation] = waited;
        return operation;
    }

    private void Answered(Guid? operation, bool accepted)
    {
        Answered(operation);
        if (operation is { } id && _tutorialSteps.Remove(id, out var step) && accepted) _hud.Tutorial?.Complete(step);
    }

    /// <summary>A hut answer: whatever landed in the pack floats up over the player.</summary>
    private void Present(HutResponse response)
    {
        var before = _inventory.State is null ? null : Holdings(_inventory.State);
        _inventory.Present(response);
        if (before is null) return;
        foreach (var (item, quantity) in Holdings(_inventory.State))
            if (quantity > before.GetValueOrDefault(item)) _worldView.Drops.PickedUp(item, quantity - before.GetValueOrDefault(item));
    }

    /// <summary>The rig's clip for a strike of the kind, "light" or "heavy".</summary>
    private static string StrikeClip(string kind) => kind == "heavy" ? "sword_heavy_01" : "sword_light_01";

    private static Dictionary<string, int> Holdings(HutState? state) =>
        state?.Slots.Where(c => c is not null).GroupBy(c => c.Item).ToDictionary(g => g.Key, g => g.Sum(c => c.Quantity)) ?? new();

    private void SetClaimContext(ClaimContext context)
    {
        if (ClaimContexts.Transition(_claimContext, context) is { } line) _inventory.ShowStatus(line);
        _claimContext = context;
        _hud.SetClaimContext(context);
    }

    /// <summary>The HUD's warning line for a realm hazard: what comes and how soon, empty while calm.</summary>
    private static string HazardNotice(HazardStateMessage state)
    {
        if (state.Twist == RealmHazards.TwistTornadoes) return state.Twisters.Count > 0 ? "Tornadoes! Keep clear of the funnels" : "";
        var name = state.Twist == RealmHazards.TwistFlood ? "Flash flood" : "Molten surface";
        return (HazardPhase)state.Phase switch
        {
            HazardPhase.Telegraph => $"{name} in {state.SecondsLeft} s: get to high ground",
            HazardPhase.Rise or HazardPhase.Peak => $"{name}! Stay on high ground · {state.SecondsLeft} s",
            HazardPhase.Drain => $"{name} receding · {state.SecondsLeft} s",
            _ => "",
        };
    }

    /// <summary>
    /// One frame of the world around the player: liquid, hut entities and stations, the held item in hand, the throw key,
    /// the tutorial's walk, and the cursor's hint and target for the tile under the mouse. True while the mouse aims at
    /// the world rather than a screen.
    /// </summary>
    private bool UpdateWorld(FixedVector2 position)
    {
        _worldView.Liquids.Present(_liquids.CellAt, position);
        _worldView.HutEntities = _inventory.State?.Entities ?? [];
        _worldView.WorkshopStations = _inventory.Workshop?.Stations ?? [];
        if (ItemIcons.HeldVisual(_inventory.HeldItem) is var visual && visual != _heldVisual)
            _actors.LocalCharacter.EquipVisual("main_hand", _heldVisual = visual);
        if (Math.Abs(position.XMicroPixels - _arrivedAtX) >= TutorialWalkTiles * 16_000_000L) _hud.Tutorial?.Complete(TutorialStep.Move);
        if (Input.IsActionJustPressed("throw_item") && !_chat.Typing) _inventory.ThrowHeld(_facing);

        var mouse = _worldView.GetLocalMousePosition();
        var overUi = _inventory.PointerOverUi() || mouse.X is < 0 or >= WorldView.VirtualWidth || mouse.Y is < 0 or >= WorldView.VirtualHeight;
        WorldTileCoordinate tile;
        try { tile = WorldProjection.ScreenToTile(mouse, position); }
        catch (ArgumentOutOfRangeException) { _cursor.Show(HoverHint.None); _worldView.Target.Clear(); return false; }
        var facts = HoverFacts.Gather(overUi, _inventory.HeldItem, CombatRules.Weapon.RequiredItem, _terrain, _worldView.HutEntities, _worldView.Containers,
            _homesteadSnapshot, tile, position);
        var hint = InteractionHints.Resolve(facts);
        _cursor.Show(hint);
        var footprint = hint.Mode == CursorMode.Place && HutContent.PlacedKind(_inventory.HeldItem) is { } kind ? new HutEntity(0, 0, kind) : null;
        if (hint.Actionable && hint.Mode != CursorMode.Attack)
            _worldView.Target.Show(tile, new Vector2I(footprint?.Width ?? 1, footprint?.Height ?? 1), hint.Valid);
        else _worldView.Target.Clear();
        if (!overUi && !_chat.Typing) Use(facts, hint, tile, mouse, position);
        return !overUi;
    }

    /// <summary>
    /// A click on the world: the weapon strikes toward the pointer (a heavy blow with interact), a pickaxe digs the
    /// terrain tile, a held block is placed there, a held chest is set down in the claim, and interact opens the chest
    /// under the pointer. A refusal the hint
    /// already knows is answered at once; the rest wait for the server's answer.
    /// </summary>
    private void Use(HoverFacts facts, HoverHint hint, WorldTileCoordinate tile, Vector2 mouse, FixedVector2 position)
    {
        var use = Input.IsActionJustPressed("use_item");
        var interact = Input.IsActionJustPressed("interact");
        if (!(use || interact) || !hint.Actionable) return;
        if (!hint.Valid) { _cursor.Feedback(false, ServiceText.Explain(hint.Reason!)); return; }
        var operation = Guid.NewGuid();
        if (hint.Mode == CursorMode.Attack)
        {
            var aimX = (int)(mouse.X - WorldProjection.LogicalWidth / 2);
            var aimY = (int)(mouse.Y - WorldProjection.GroundScreenY - position.YMicroPixels / 1_000_000f + WorldProjection.CameraVerticalOffset(position));
            var (strike, aim) = (interact ? "heavy" : "light", aimX == 0 && aimY == 0 ? _facing : aimX);
            _actors.LocalCharacter.PlayAction(StrikeClip(strike), CharacterWeapon.Sword, Math.Sign(aim));
            Send(new AttackRequest(_selectedProtocol, operation, strike, aim, aimY), operation);
            return;
        }
        if (hint.Mode == CursorMode.Interact && interact && _worldView.Containers.FirstOrDefault(c => c.Position == tile) is { } chest)
        {
            _inventory.OpenChest(chest);
            return;
        }
        if (!use || _terrain is null || _homesteadSnapshot is not { } home) return;
        var claim = ClaimContexts.At(home, tile);
        if (hint.Mode == CursorMode.Place && _inventory.HeldItem == "chest" && claim.ClaimId != Guid.Empty)
        {
            Send(new CreateContainerRequest(_selectedProtocol, operation, claim.ClaimId, tile, claim.Revision, home.DefaultContainerCapacitySlots), operation);
            return;
        }
        // Buildings and the other hut pieces have no request of their own; terrain takes a dig or a placed block.
        var action = hint.Mode == CursorMode.Mine && !facts.BuildingHere ? TerrainActionKind.Mine
            : hint.Mode == CursorMode.Place && HutContent.IsTerrainBlock(_inventory.HeldItem) ? TerrainActionKind.PlaceDirt : (TerrainActionKind?)null;
        if (action is not { } kind || !_terrain.TryGetChunk(new ChunkKey(_terrain.Scope, tile.Chunk.X, tile.Chunk.Y), out var chunk)) return;
        _worldView.ShowToolUse(kind == TerrainActionKind.Mine);
        Send(new TerrainActionRequest(_selectedProtocol, operation, kind, tile, chunk!.Revision,
            claim.ClaimId == Guid.Empty ? null : claim.ClaimId, claim.ClaimId == Guid.Empty ? null : claim.PermissionRevision,
            home.ProtectionRevision), operation);
    }
}
