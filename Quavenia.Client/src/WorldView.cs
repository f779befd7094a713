/*
 * Draws a 640 by 360 world backdrop, homestead claims, containers and a hovered-tile marker, and
 * owns the child views that draw actors, tiles, drops and other layers. _Ready must run first: it
 * fetches the ActorView child and builds the other children with fixed ZIndex values that set
 * their stacking. Each frame the owner calls Present, which caches the terrain, the homestead
 * snapshot and the local position, forwards them to the children and queues a redraw, so _Draw
 * then paints from those cached values. World tiles map to the screen as x = 320 + tile*16 -
 * cameraX and y = 300 - cameraY + tile*16, which keeps the local player at the horizontal centre.
 */
using System;
using System.Collections.Generic;
using Godot;
using Quavenia.Simulation;
using Quavenia.Protocol;
using Quavenia.Inventory;
using Quavenia.World;
using Quavenia.World.Generation;

namespace Quavenia.Client;

/// <summary>The scene-owned child graph for world and presence visuals.</summary>
public partial class WorldView : Node2D
{
    /// <summary>The view's size in pixels; the player stands at x 320.</summary>
    public const int VirtualWidth = (int)WorldProjection.LogicalWidth, VirtualHeight = (int)WorldProjection.LogicalHeight;
    private ActorView _actors;
    private HutTileView _tiles;
    private TerrainClientWorld _terrainWorld;
    private HomesteadRegionSnapshotMessage _homesteadSnapshot;
    /// <summary>
    /// Must be assigned before Present, which hands the current arrays to the tile view; both
    /// default to empty.
    /// </summary>
    public HutEntity[] HutEntities { get; set; } = [];
    public WorkshopStation[] WorkshopStations { get; set; } = [];
    /// <summary>
    /// Read by DrawHomesteadOverlay on each redraw, where each entry is drawn as a one-tile chest
    /// icon.
    /// </summary>
    public IReadOnlyList<ContainerSummaryMessage> Containers { get; set; } = [];
    private ContainerSummaryMessage _activeContainer;
    public DropView Drops { get; private set; }
    public GhostView Ghost { get; private set; }
    public TargetView Target { get; private set; }
    public CombatView Combat { get; private set; }
    public LiquidView Liquids { get; private set; }
    public PassageView Passages { get; private set; }
    public HazardView Hazards { get; private set; }
    public BossStageView Bosses { get; private set; }
    /// <summary>
    /// Passed to the hazard view only inside Present, so a new value takes effect on the next
    /// Present call.
    /// </summary>
    public HazardStateMessage HazardState { get; set; }
    private FixedVector2 _localPosition;
    private bool _hasLocalPlayer;
    private bool _hasMouseTarget;

    public override void _Ready()
    {
        // The actor view comes from the scene by node name; every other child below is created in
        // code.
        _actors = GetNode<ActorView>("ActorView");
        _actors.ZIndex = 5;
        // ZIndex values set the stacking: tiles 3; drops, ghost, combat and passages 4; actors and
        // bosses 5; liquids 6; hover target 7; hazards 8.
        _tiles = new HutTileView { Name = "TileWorld", ZIndex = 3 };
        AddChild(_tiles);
        // Moving the tiles to child index 0 puts them first in tree order among the siblings.
        MoveChild(_tiles, 0);
        Drops = new DropView { Name = "GroundItems", ZIndex = 4 };
        AddChild(Drops);
        Ghost = new GhostView { Name = "PlacementGhost", ZIndex = 4 };
        AddChild(Ghost);
        Target = new TargetView { Name = "HoverTarget", ZIndex = 7 };
        AddChild(Target);
        Combat = new CombatView { Name = "Combat", ZIndex = 4 };
        AddChild(Combat);
        Liquids = new LiquidView { Name = "Liquids", ZIndex = 6 };
        AddChild(Liquids);
        Passages = new PassageView { Name = "Passages", ZIndex = 4 };
        AddChild(Passages);
        Hazards = new HazardView { Name = "Hazards", ZIndex = 8 };
        AddChild(Hazards);
        Bosses = new BossStageView { Name = "Bosses", ZIndex = 5 };
        AddChild(Bosses);
    }

    public void Present(
        TerrainClientWorld terrainWorld,
        HomesteadRegionSnapshotMessage homesteadSnapshot,
        ContainerSummaryMessage activeContainer,
        FixedVector2 localPosition,
        bool hasLocalPlayer,
        RemoteActorInterpolationBuffer remoteActors,
        double? remoteRenderTick,
        string localSessionId,
        bool hasMouseTarget,
        CharacterMotion motion,
        float colliderHalfHeight)
    {
        // Cached so that _Draw, which runs on the redraw queued below, paints from this call's
        // data.
        _terrainWorld = terrainWorld;
        _homesteadSnapshot = homesteadSnapshot;
        _activeContainer = activeContainer;
        _localPosition = localPosition;
        _hasLocalPlayer = hasLocalPlayer;
        _hasMouseTarget = hasMouseTarget;
        _actors.Present(localPosition, hasLocalPlayer, remoteActors, remoteRenderTick, localSessionId, motion, colliderHalfHeight);
        // Uses the HutEntities and WorkshopStations that are current at this call.
        _tiles.Present(terrainWorld, HutEntities, WorkshopStations, localPosition);
        Drops.Follow(localPosition);
        Ghost.Follow(localPosition);
        Target.Follow(localPosition);
        Combat.Follow(localPosition);
        // With no terrain world, the passage view receives a null scope.
        Passages.Present(terrainWorld?.Scope, localPosition);
        Hazards.Present(localPosition, HazardState);
        // Without this, the backdrop, overlays and hover marker would keep showing the previous
        // call's state.
        QueueRedraw();
    }

    public void ShowToolUse(bool mining) => _actors.ShowToolUse(mining);

    private Godot.Color Backdrop()
    {
        // Default sky colour, used when there is no scope, when the generator version is below 2,
        // or when the biome is not listed.
        var backdrop = new Godot.Color("779ba3");
        var scope = _terrainWorld?.Scope;
        // Version 4 is checked first and gets a fixed colour, which skips biome and depth shading.
        if (scope is { GeneratorVersion: 4 })
        {
            return new Godot.Color("3d4a6b");
        }
        if (scope is not { GeneratorVersion: >= 2 })
        {
            return backdrop;
        }
        // A generator is built on every call, and each redraw calls this once.
        var generator = new WorldGenerator(scope);
        // Positions are in micro-pixels and a tile is 16 pixels, so dividing by 16,000,000 gives
        // the tile index. Floor keeps negative positions in the tile to their left, so -1
        // micro-pixel gives tile -1, not 0.
        var tileX = (long)Math.Floor(_localPosition.XMicroPixels / 16_000_000d);
        var tileY = (long)Math.Floor(_localPosition.YMicroPixels / 16_000_000d);
        backdrop = generator.V2.Layout.BiomeAt(tileX) switch
        {
            Biome.Tundra => new Godot.Color("a4b9c9"),
            Biome.Dunes => new Godot.Color("b9b28e"),
            Biome.Hearthwell => new Godot.Color("6f8a78"),
            Biome.Ironreach => new Godot.Color("8a98aa"),
            Biome.Verdant => new Godot.Color("7fa9c1"),
            _ => backdrop,
        };
        // Positive depth means rows below the surface at this column, because higher row numbers
        // draw lower on screen.
        var depth = tileY - generator.SurfaceY(tileX);
        var dusk = depth > 380 ? new Godot.Color("15121a") : new Godot.Color("211d1b");
        // The blend starts six rows down and is full thirty rows later. Depth 21 gives (21-6)/30 =
        // 0.5. Depth 6 or less keeps the biome colour, and 36 or more gives the dusk colour, which
        // is darker past depth 380.
        return backdrop.Lerp(dusk, Math.Clamp((depth - 6) / 30f, 0f, 1f));
    }

    public void PlayRemoteAction(string actorId, string clip, int facing) =>
        _actors.PlayRemoteAction(actorId, clip, facing);

    public override void _Draw()
    {
        // Fills the whole view with the backdrop; later draws layer over it in call order.
        DrawRect(new Rect2(0, 0, 640, 360), Backdrop(), true);
        var cameraX = _localPosition.XMicroPixels / 1_000_000.0;
        var cameraY = WorldProjection.CameraVerticalOffset(_localPosition);
        if (_terrainWorld is null)
        {
            // Without terrain, only a flat line at y 300 is drawn, and the overlays and hover
            // marker are skipped.
            DrawLine(new Vector2(0, 300), new Vector2(640, 300), new Godot.Color(0.34f, 0.46f, 0.36f), 2f);
            return;
        }
        // The overlay is drawn before the hover marker, so the marker stays on top.
        DrawHomesteadOverlay(cameraX, cameraY);
        DrawTerrainTarget(cameraX, cameraY);
    }

    private void DrawTerrain(double cameraX, float cameraY)
    {
        if (_terrainWorld is null)
        {
            return;
        }
        var tilePixels = 16;
        // Columns span half the 640-pixel width on each side of the camera plus one tile of
        // margin. For example, cameraX 1000 gives columns 41 to 84.
        var firstDouble = Math.Floor((cameraX - 320d) / tilePixels) - 1d;
        var lastDouble = Math.Ceiling((cameraX + 320d) / tilePixels) + 1d;
        // Guards the casts to long against camera values too large to convert.
        if (firstDouble < long.MinValue || lastDouble > long.MaxValue)
        {
            return;
        }
        var firstColumn = (long)firstDouble;
        var lastColumn = (long)lastDouble;
        // Screen y of the top edge of row 0.
        var verticalOffset = 300f - cameraY;
        // Rows cover the 360-pixel height plus a one-row margin. With cameraY 0 the offset is 300,
        // which gives rows -20 to 5.
        var firstRow = (int)Math.Floor((double)(-verticalOffset / tilePixels)) - 1;
        var lastRow = (int)Math.Ceiling((double)((360f - verticalOffset) / tilePixels)) + 1;
        for (var row = firstRow; row <= lastRow; row++)
        for (var column = firstColumn; column <= lastColumn; column++)
        {
            WorldTileCoordinate tile;
            // Coordinates the type rejects are skipped instead of ending the draw.
            try { tile = new WorldTileCoordinate(column, row); }
            catch (ArgumentOutOfRangeException) { continue; }
            // Tiles the terrain world cannot resolve are left showing the backdrop.
            if (!_terrainWorld.TryGetTile(tile, out var foreground, out var background))
            {
                continue;
            }
            var rect = new Rect2(320f + (float)(column * (double)tilePixels - cameraX), verticalOffset + row * tilePixels, tilePixels, tilePixels);
            // The background is drawn first, so a non-air foreground paints over it.
            if (background != TerrainTileKind.Air)
            {
                DrawRect(rect, TerrainColor(background, background: true), true);
            }
            if (foreground != TerrainTileKind.Air)
            {
                DrawRect(rect, TerrainColor(foreground), true);
                if (foreground == TerrainTileKind.Grass)
                {
                    // Grass gets a lighter 2-pixel line along its top edge.
                    DrawLine(new Vector2(rect.Position.X, rect.Position.Y), new Vector2(rect.End.X, rect.Position.Y), new Godot.Color(0.64f, 0.82f, 0.45f), 2f);
                }
            }
        }
    }

    private void DrawHomesteadOverlay(double cameraX, float cameraY)
    {
        if (_homesteadSnapshot is null)
        {
            return;
        }
        var tilePixels = 16;
        // Draws protected areas, then claims, then containers, so claims paint over protected
        // areas.
        foreach (var protectedArea in _homesteadSnapshot.ProtectedAreas)
        {
            var b = protectedArea.Bounds;
            // Uses the same tile-to-screen mapping as the terrain, with width and height given in
            // tiles and scaled by 16.
            var rect = new Rect2(320f + (float)(b.X * (double)tilePixels - cameraX), 300f - cameraY + (float)(b.Y * (double)tilePixels), (float)(b.Width * tilePixels), (float)(b.Height * tilePixels));
            // Region-law areas are blue and any other kind is red-orange; fills are nearly
            // transparent, with an opaque edge.
            var fill = protectedArea.Kind == ProtectedAreaKind.RegionLaw ? new Godot.Color(0.25f, 0.52f, 0.84f, 0.09f) : new Godot.Color(0.92f, 0.34f, 0.24f, 0.09f);
            var edge = protectedArea.Kind == ProtectedAreaKind.RegionLaw ? new Godot.Color(0.38f, 0.66f, 0.96f, 0.85f) : new Godot.Color(1f, 0.48f, 0.34f, 0.9f);
            DrawRect(rect, fill, true);
            DrawRect(rect, edge, false, 1f);
        }
        foreach (var claim in _homesteadSnapshot.Claims)
        {
            var b = claim.Bounds;
            var rect = new Rect2(320f + (float)(b.X * (double)tilePixels - cameraX), 300f - cameraY + (float)(b.Y * (double)tilePixels), (float)(b.Width * tilePixels), (float)(b.Height * tilePixels));
            // Claims the local player owns are green and other roles blue, each drawn with a
            // 2-pixel edge.
            var role = claim.LocalRole == ClaimRole.Owner ? new Godot.Color(0.45f, 0.88f, 0.55f, 0.95f) : new Godot.Color(0.46f, 0.78f, 0.96f, 0.9f);
            DrawRect(rect, new Godot.Color(role.R, role.G, role.B, 0.08f), true);
            DrawRect(rect, role, false, 2f);
        }
        foreach (var container in Containers)
        {
            var p = container.Position;
            // Each container fills one tile at its position.
            var rect = new Rect2(320f + (float)(p.X * (double)tilePixels - cameraX), 300f - cameraY + (float)(p.Y * (double)tilePixels), tilePixels, tilePixels);
            DrawTextureRect(ItemIcons.For("chest"), rect, false);
        }
    }

    private void DrawTerrainTarget(double cameraX, float cameraY)
    {
        // The marker needs terrain, a local player and the mouse-target flag from the last
        // Present.
        if (_terrainWorld is null || !_hasLocalPlayer || !_hasMouseTarget)
        {
            return;
        }
        var mouse = GetLocalMousePosition();
        // A mouse outside the 640 by 360 view draws nothing.
        if (mouse.X < 0f || mouse.X >= 640f || mouse.Y < 0f || mouse.Y >= 360f)
        {
            return;
        }
        WorldTileCoordinate tile;
        // If the mouse is over a tile the coordinate type rejects, no marker is drawn.
        try { tile = WorldProjection.ScreenToTile(mouse, _localPosition); }
        catch (ArgumentOutOfRangeException) { return; }
        var resolved = _terrainWorld.TryGetTile(tile, out _, out _);
        var inReach = TerrainWorldService.IsWithinInteractionRange(tile, _localPosition.XMicroPixels, _localPosition.YMicroPixels);
        // Grey when the tile is unresolved, gold when it is resolved and within interaction range,
        // red when it is resolved but out of reach.
        var color = !resolved ? new Godot.Color(0.64f, 0.67f, 0.69f) : inReach ? new Godot.Color(1f, 0.84f, 0.3f) : new Godot.Color(1f, 0.42f, 0.37f);
        var pos = new Rect2(320f + (float)(tile.X * 16.0 - cameraX), 300f - cameraY + (float)(tile.Y * 16.0), 16f, 16f);
        DrawRect(pos, color, false, 1f);
        // Two 8-pixel lines form a plus centred in the tile.
        DrawLine(pos.Position + new Vector2(4, 8), pos.Position + new Vector2(12, 8), color, 1f);
        DrawLine(pos.Position + new Vector2(8, 4), pos.Position + new Vector2(8, 12), color, 1f);
    }

    /// <summary>
    /// The background flag matters only for kinds not listed: those are transparent as foreground
    /// and near-black as background. Callers skip Air before calling this.
    /// </summary>
    private static Godot.Color TerrainColor(TerrainTileKind tile, bool background = false) => tile switch
    {
        TerrainTileKind.Grass => new Godot.Color(0.31f, 0.56f, 0.34f),
        TerrainTileKind.Dirt => new Godot.Color(0.49f, 0.31f, 0.2f),
        TerrainTileKind.Stone => new Godot.Color(0.43f, 0.47f, 0.48f),
        TerrainTileKind.Clay => new Godot.Color(0.66f, 0.39f, 0.31f),
        TerrainTileKind.Cave => new Godot.Color(0.17f, 0.19f, 0.22f),
        TerrainTileKind.Wood => new Godot.Color(0.55f, 0.36f, 0.21f),
        TerrainTileKind.TrunkBase => new Godot.Color(0.31f, 0.23f, 0.18f),
        TerrainTileKind.TreeTrunk => new Godot.Color(0.25f, 0.19f, 0.16f),
        TerrainTileKind.Leaves => new Godot.Color(0.22f, 0.25f, 0.27f),
        _ => background ? new Godot.Color(0.055f, 0.075f, 0.09f) : Colors.Transparent,
    };
}
