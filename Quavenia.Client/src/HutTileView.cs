/*
 * Draws a hut area around a camera position in Godot: Present rebuilds two tile layers from
 * terrain and hut entities on each call, then queues a redraw, and _Draw paints trees, loot chests
 * and workshop stations as texture regions on top. Tiles come from two atlas sources set up in
 * _Ready. Ground tiles take their column from a four-neighbour mask plus a position hash, so a
 * given position always gets the same art. Present stores entities, stations, scope and camera
 * values in fields that _Draw reads, so each frame shows the last Present call.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Quavenia.Inventory;
using Quavenia.Simulation;
using Quavenia.World;
using Quavenia.World.Generation;

namespace Quavenia.Client;

/// <summary>
/// Renders hut content through tile atlases.
/// Runtime assigns mask cells rather than painting a terrain.
/// </summary>
public partial class HutTileView : Node2D
{
    public static readonly string AtlasPath = "res://assets/quavenia/terrain/world_v2/tile_world_verdant_02.png";
    public static readonly string TreePath = "res://assets/quavenia/props/prop_tree_verdant_02.png";
    public static readonly string ForgePath = "res://assets/quavenia/props/prop_forge_t1_02.png";
    public static readonly string BiomeAtlasPath = "res://assets/quavenia/terrain/world_v2/tile_world_biomes_03.png";
    private const int Columns = 48; // 16 connected variants × 3 deterministic alternatives
    private const int Rows = 9;
    private TileMapLayer _back, _front;
    private Texture2D _biomeAtlas;
    private readonly Dictionary<TreeSpecies, Texture2D> _speciesSheets = new();
    private HutEntity[] _entities = Array.Empty<HutEntity>();
    private WorkshopStation[] _stations = Array.Empty<WorkshopStation>();
    private Texture2D _trees, _forge;
    private Texture2D _atlas;

    /// <summary>
    /// Every atlas cell is created up front so SetCell can address any column the mask and variant
    /// produce. Oak uses the general tree sheet, and the other five species each load their own
    /// sheet by lowercased name.
    /// </summary>
    public override void _Ready()
    {
        TextureFilter = TextureFilterEnum.Nearest;
        _atlas = GD.Load<Texture2D>(AtlasPath);
        _trees = GD.Load<Texture2D>(TreePath);
        _forge = GD.Load<Texture2D>(ForgePath);
        _speciesSheets[TreeSpecies.Oak] = _trees;
        foreach (TreeSpecies species in new[] { TreeSpecies.Sapling, TreeSpecies.Pine, TreeSpecies.Birch, TreeSpecies.Dead, TreeSpecies.Fruit })
            _speciesSheets[species] = GD.Load<Texture2D>("res://assets/quavenia/props/prop_tree_" + species.ToString().ToLowerInvariant() + "_01.png");
        TileSet tiles = new() { TileSize = new Vector2I(16, 16) };
        TileSetAtlasSource source = new() { Texture = _atlas, TextureRegionSize = new Vector2I(16, 16) };
        tiles.AddSource(source, 0);
        for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++) source.CreateTile(new Vector2I(column, row));
        _biomeAtlas = GD.Load<Texture2D>(BiomeAtlasPath);
        TileSetAtlasSource biomeSource = new() { Texture = _biomeAtlas, TextureRegionSize = new Vector2I(16, 16) };
        tiles.AddSource(biomeSource, 1);
        // Seventeen rows: rows 0 to 14 hold biome ground, row 15 walls, and row 16 the chest art
        // that _Draw reads at pixel y 256.
        for (int row = 0; row < 17; row++)
            for (int column = 0; column < Columns; column++) biomeSource.CreateTile(new Vector2I(column, row));
        // Negative ZIndex puts both layers behind what _Draw paints on this node, with the
        // background behind the front layer.
        _back = new TileMapLayer { Name = "BackgroundTiles", TileSet = tiles, CollisionEnabled = false, ZIndex = -2 };
        _front = new TileMapLayer { Name = "TerrainAndBuildingTiles", TileSet = tiles, CollisionEnabled = false, ZIndex = -1 };
        AddChild(_back); AddChild(_front);
    }

    /// <summary>
    /// DrawTree sets _sheet before its Sprite calls, and Sprite always draws from the sheet set
    /// last.
    /// </summary>
    private Texture2D _sheet;
    private WorldScope _scope;
    /// <summary>
    /// Camera position in pixels; _anchor is the world tile column under the camera, which becomes
    /// column 0 of both layers.
    /// </summary>
    private double _cameraX; private float _cameraY; private long _anchor;

    // 16 connected variants from the four neighbours.
    internal static int NeighbourMask(long x, long y, Func<long,long,bool> has) => ((has(x - 1,y)?1:0) | (has(x + 1,y)?2:0) | (has(x,y - 1)?4:0) | (has(x,y + 1)?8:0));
    // Biome rows in tile_world_biomes_03
    public static int? BiomeRow(TerrainTileKind kind) => kind switch
    {
        TerrainTileKind.PrimeValley => 0,
        TerrainTileKind.SunlitMeadow => 1,
        TerrainTileKind.ForkedRiverbed => 2,
        TerrainTileKind.WorkshopGround => 3,
        TerrainTileKind.WaterReservoir => 4,
        TerrainTileKind.MainRoute => 5,
        TerrainTileKind.OutwardRoute => 6,
        TerrainTileKind.TemporalEcho => 7,
        TerrainTileKind.CauchyScar => 8,
        TerrainTileKind.IntegralMarker => 9,
        TerrainTileKind.ResonantSpring => 10,
        TerrainTileKind.GraphPilaster => 11,
        TerrainTileKind.ConvergentBridge => 12,
        TerrainTileKind.SpectralComb => 13,
        TerrainTileKind.SiteRoad => 14,
        _ => null,
    };
    /// <summary>
    /// Wall kinds map to groups of three columns in row 15 of the biome atlas; any other kind
    /// returns null and falls back to main-atlas wall art.
    /// </summary>
    public static int? BiomeWall(TerrainTileKind kind) => kind switch
    {
        TerrainTileKind.EastMountain => 0,
        TerrainTileKind.WestMountain => 1,
        TerrainTileKind.SouthMountain => 2,
        TerrainTileKind.ConvergenceGate => 3,
        TerrainTileKind.FocusChamber => 4,
        _ => null,
    };
    private static int ChestArt(LootTier? tier) => tier switch { LootTier.Upper => 1, LootTier.Deep => 2, LootTier.Underdeep => 3, _ => 0 };
    /// <summary>
    /// Hashes a tile position to 0, 1 or 2; reinterpreting the product as unsigned keeps the
    /// remainder non-negative for negative coordinates.
    /// </summary>
    private static int Variant(long x, long y) => (int)(unchecked((ulong)(x * 73856093L ^ y * 19349663L)) % 3UL);
    /// <summary>
    /// Column is variant times 16 plus mask, so it stays within 0 to 47; for example mask 9 (left
    /// and below solid) with variant 2 gives column 41.
    /// </summary>
    private static Vector2I Cell(int mask, int row, long x, long y) => new(Variant(x, y) * 16 + mask, row);

    public void Present(TerrainClientWorld terrain, HutEntity[] entities, WorkshopStation[] stations, FixedVector2 position)
    {
        TerrainTileKind GroundAt(long x, long y) => terrain != null && terrain.TryGetTile(new WorldTileCoordinate(x, y), out TerrainTileKind kind, out _) ? kind : TerrainTileKind.Air;
        // Solid entities count as filled, so terrain edges join up with built blocks.
        bool IsSolid(long x, long y) => GroundAt(x, y) != TerrainTileKind.Air || entities.Any(entity => entity.Solid && entity.Contains(x, y));
        // Until the node is ready the layers do not exist, so nothing is stored or drawn.
        if (!IsNodeReady()) return; _entities = entities; _stations = stations; _scope = terrain?.Scope; _cameraX = position.XMicroPixels / 1_000_000.0; _cameraY = WorldProjection.CameraVerticalOffset(position);
        _anchor = (long)Math.Floor(_cameraX / 16);
        // Shifting both layers by the sub-tile remainder keeps column 0 at the anchor, while 320
        // and 300 place the camera point on screen, rounded to whole pixels.
        _back.Position = _front.Position = new Vector2(Mathf.Round(320 + (float)(_anchor * 16 - _cameraX)), Mathf.Round(300 - _cameraY));
        // Both layers are rebuilt from scratch on each call, so cells from the previous position
        // disappear.
        _back.Clear(); _front.Clear();
        // Starts one row above the top screen edge; 26 rows by 45 columns cover the view around
        // the anchor.
        int topY = (int)Math.Floor(-(300 - _cameraY) / 16) - 1;
        for (int y = topY; y < topY + 26; y++) for (int column = -22; column <= 22; column++)
        {
            long x = _anchor + column; if (terrain == null || !terrain.TryGetTile(new WorldTileCoordinate(x, y), out TerrainTileKind ground, out TerrainTileKind canonicalKind)) continue;
            Vector2I at = new(column, y);
            int variant = Variant(x,y);
            if (canonicalKind != TerrainTileKind.Air) // wall cell on the background layer
            {
                // Each biome wall kind owns three variant columns, so WestMountain with variant 2
                // picks column 5.
                if (BiomeWall(canonicalKind) is int wallRow) _back.SetCell(at, 1, new Vector2I(wallRow * 3 + variant, 15));
                else _back.SetCell(at, 0, new Vector2I(canonicalKind == TerrainTileKind.RunningWater ? 6 + variant : canonicalKind == TerrainTileKind.AscentPath ? variant : 3 + variant, 5));
            }
            // Biome kinds draw from source 1 at their own row; other kinds use main-atlas rows 0
            // to 4, with any unlisted kind on row 2.
            if (ground != TerrainTileKind.Air) if (BiomeRow(ground) is int biomeRow) _front.SetCell(at, 1, Cell(NeighbourMask(x,y,IsSolid), biomeRow, x, y)); else _front.SetCell(at, 0, Cell(NeighbourMask(x,y,IsSolid), ground switch { TerrainTileKind.Slope=>1,TerrainTileKind.Chasm=>0,TerrainTileKind.MainBridge=>3,TerrainTileKind.HangingBridge=>4,_=>2 }, x, y));
        }
        // The decimal cast keeps the subtraction from overflowing long.
        foreach (HutEntity e in _entities) if (Math.Abs((decimal)e.X - _anchor) <= 24)
        {
            Vector2I at = new((int)(e.X - _anchor), (int)e.Y);
            // Wooden walls reuse columns 6 to 8 of row 5, the same art as running water.
            if (e.Kind == "wood_wall") _back.SetCell(at, 0, new Vector2I(6 + Variant(e.X, e.Y), 5));
            if (e.Kind == "wood_block") _front.SetCell(at, 0, Cell(NeighbourMask(e.X,e.Y,IsSolid), 3, e.X, e.Y));
            // Platforms use the bare mask as column, with no variant, and also connect to
            // neighbouring platforms that are not solid.
            if (e.Kind == "wood_platform") _front.SetCell(at, 0, new Vector2I(NeighbourMask(e.X,e.Y,(x, y) => IsSolid(x, y) || _entities.Any(a => a.Kind == "wood_platform" && a.Contains(x, y))), 6));
            // Doors fill three cells downward; Value 0 selects columns 0 to 2, and any other value
            // selects 3 to 5.
            if (e.Kind == "door") for (int part = 0; part < 3; part++) _front.SetCell(at + new Vector2I(0, part), 0, new Vector2I((e.Value == 0 ? 0 : 3) + part, 7));
        }
        QueueRedraw();
    }
    /// <summary>
    /// Converts a world tile to a screen pixel with the same camera offsets the layers use.
    /// </summary>
    private Vector2 At(long x, long y) => new(Mathf.Round(320 + (float)(x*16-_cameraX)), Mathf.Round(300 + (float)(y*16)-_cameraY));
    private void Sprite(Rect2 region, Vector2 at) => DrawTextureRectRegion(_sheet, new Rect2(at, region.Size), region);
    public override void _Draw()
    {
        // _trees is loaded in _Ready, so this skips drawing before the node is ready.
        if (_trees == null) return;
        // Tree height and species need the scope, so trees are not drawn when Present had no
        // terrain.
        if (_scope != null) foreach (HutEntity tree in _entities.Where(e => e.Kind == "tree" && Math.Abs((decimal)e.X - _anchor) < 26)) DrawTree(tree, _scope);
        foreach (HutEntity chest in _entities.Where(e => e.Kind == "loot_chest" && Math.Abs((decimal)e.X - _anchor) < 26))
        {
            // Tier art times two plus an opened bit; for example a Deep chest with nonzero Value
            // gives 2 * 2 + 1 = 5, the region at x 80.
            int state = ChestArt(_scope == null ? null : HutContent.LootSiteAt(_scope, chest.X, chest.Y)?.Tier) * 2 + (chest.Value != 0 ? 1 : 0);
            DrawTextureRectRegion(_biomeAtlas, new Rect2(At(chest.X, chest.Y), 16, 16), new Rect2(state * 16, 256, 16, 16));
        }
        // Workbenches take a 32 by 16 region from the main atlas; any other station draws the
        // forge texture one tile higher.
        foreach (WorkshopStation s in _stations) { Vector2 at = At(s.X,s.Y); if (s.Kind == "workbench") DrawTextureRectRegion(_atlas, new Rect2(at,32,16), new Rect2(0,128,32,16)); else DrawTexture(_forge, at - new Vector2(0,16)); }
    }

    /// <summary>
    /// Draws the base, trunk, branches and top from the species sheet, with segment rows from
    /// TreeRules.SegmentY.
    /// </summary>
    private void DrawTree(HutEntity tree, WorldScope scope)
    {
        TreeState state = TreeState.Unpack(tree.Value);
        int height = state.Height(scope, tree.X);
        if (height <= 0) return;
        // Species without a loaded sheet fall back to the general tree sheet.
        _sheet = _speciesSheets.GetValueOrDefault(HutContent.Species(scope, tree.X), _trees);
        static long Row(HutEntity t, int n) => TreeRules.SegmentY(t, n);
        long Y(int n) => Row(tree, n);
        int nativeHeight = HutContent.NaturalHeight(scope, tree.X);
        // The 48-pixel base starts one column left so it covers three tiles around segment 1.
        Sprite(new Rect2(0, 16, 48, 16), At(tree.X - 1, Y(1)));
        // Each trunk segment picks one of three pieces by hashing column and row, so the pattern
        // stays fixed per tree.
        for (int row = 2; row <= height; row++) Sprite(new Rect2((int)(unchecked((ulong)(tree.X * 31 + row * 17)) % 3UL) * 16, 0, 16, 16), At(tree.X, Y(row)));
        for (int row = 2; row <= height; row++)
        {
            int side = HutContent.BranchSide(scope, tree.X, row, nativeHeight);
            // Without a canopy the top segment gets no branch, since the bare top piece is drawn
            // there.
            if (side == 0 || (!state.HasCanopy && row >= height)) continue;
            // Left branches use region x 0 and right ones x 16, shifted 13 pixels to that side.
            Sprite(new Rect2(side < 0 ? 0 : 16, 32, 16, 16), At(tree.X, Y(row)) + new Vector2(side * 13, 0));
        }
        if (state.HasCanopy)
        {
            // The 80 by 64 canopy is shifted left 32 and up 54 to sit centred over the top
            // segment.
            Sprite(new Rect2(HutContent.CanopyVariant(scope, tree.X) * 80, 48, 80, 64), At(tree.X, Y(height)) + new Vector2(-32, -54));
        }
        else Sprite(new Rect2(32, 32, 16, 16), At(tree.X, Y(height)));
        if (state.DamagedSegment >= 1 && state.DamagedSegment <= height && state.Damage > 0) // procedural mark after the painted sheet
        {
            Vector2 mark = At(tree.X, Y(state.DamagedSegment)); Color dark = new("18232a");
            // Integer division: Damage 7 gives 1 + 21 / 10 = 3 notches.
            int steps = 1 + state.Damage * 3 / 10;
            for (int step = 0; step < steps; step++)
            {
                int dx = 5 + step * 3;
                // Each notch is two dark lines forming a V, 3 pixels right of the previous one.
                DrawLine(mark + new Vector2(dx, 3 + step * 2), mark + new Vector2(dx + 2, 8 + step * 2), dark);
                DrawLine(mark + new Vector2(dx + 2, 8 + step * 2), mark + new Vector2(dx, 12), dark);
            }
        }
    }
}
