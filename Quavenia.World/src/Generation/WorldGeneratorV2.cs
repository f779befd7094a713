/*
 * Deterministically turns a world seed into terrain and liquid for any tile, with one cached
 * generator per seed and generator version. Generate settles a tile in a fixed priority:
 * out-of-bounds bedrock, sky air, landmarks, ruins, open air above the surface, then layer fill,
 * caves and ore veins. Layer boundaries come from dimension values plus per-column wobble, so
 * LayerAt, Fill, IsCave and Ore all read the same bands. Liquid is derived after terrain:
 * GenerateLiquid fills only tiles that Generate leaves as air, while the chunk overload that takes
 * saved foreground bytes trusts those bytes instead of regenerating terrain.
 */
using System.Collections.Concurrent;

namespace Quavenia.World.Generation;

public sealed class WorldGeneratorV2
{
    public const int SurfaceLayerDepth = 80;
    public const int DeepCavernsY = 380;
    public const int UnderdeepY = 780;
    public const int BedrockY = 880;
    public const int UnderdeepCrust = 6;
    public const int SeaLevelY = 1;
    public const int MirePoolY = 6;
    private const int HearthwellSafeDepth = 40;
    /// <summary>
    /// Shared across threads; GetOrAdd stores one instance per key even if the factory races, so
    /// every caller with the same seed and version gets the same generator.
    /// </summary>
    private static readonly ConcurrentDictionary<(ulong Seed, int Version), WorldGeneratorV2> Cache = new();

    private readonly ulong _seed;

    public static WorldGeneratorV2 For(WorldScope scope) => Cache.GetOrAdd((scope.Seed, scope.GeneratorVersion), static key =>
        new WorldGeneratorV2(key.Seed, WorldDimensions.ForVersion(key.Version)));

    private WorldGeneratorV2(ulong seed, WorldDimensions dimensions)
    {
        _seed = seed;
        Dimensions = dimensions;
        Layout = WorldLayoutV2.For(seed, dimensions);
    }

    public WorldDimensions Dimensions { get; }
    public WorldLayoutV2 Layout { get; }

    /// <summary>
    /// Takes the deeper of the wobbled fixed depth and the local surface plus 40, so upper caverns
    /// never begin less than 40 rows below the surface.
    /// </summary>
    public long UpperCavernsY(long x) => Math.Max(SurfaceLayerDepth + Wobble(61, x, 10), Layout.SurfaceY(x) + 40);
    public long DeepY(long x) => Dimensions.DeepCavernsY + Wobble(62, x, 20);
    public long UnderY(long x) => Dimensions.UnderdeepY + Wobble(63, x, 12);
    public long BedrockTopY(long x) => Dimensions.BedrockY + Wobble(64, x, 4);

    /// <summary>
    /// Deeper bands are tested first, so where wobble makes two boundaries cross, the deeper layer
    /// wins; y grows downward.
    /// </summary>
    public WorldLayer LayerAt(long x, long y)
    {
        if (y < Layout.SurfaceY(x)) return WorldLayer.Sky;
        if (y >= BedrockTopY(x)) return WorldLayer.Bedrock;
        if (y >= UnderY(x)) return WorldLayer.Underdeep;
        if (y >= DeepY(x)) return WorldLayer.DeepCaverns;
        return y >= UpperCavernsY(x) ? WorldLayer.UpperCaverns : WorldLayer.Surface;
    }

    /// <summary>
    /// Scales centred fractal noise by 2×amplitude/65536; for example, a centred value of 16384
    /// with amplitude 10 gives 16384×20/65536 = 5 rows of offset.
    /// </summary>
    private int Wobble(ulong salt, long x, int amplitude) => (int)((long)FixedNoise.Centered(FixedNoise.Fractal1(_seed, salt, x, 96, 2)) * amplitude * 2 / 65536);

    public GeneratedTile Generate(WorldTileCoordinate coordinate)
    {
        long x = coordinate.X, y = coordinate.Y;
        // Tiles beyond the horizontal bounds or below BottomY are solid bedrock, and tiles above
        // SkyY are plain air; only tiles between these checks can become landmarks.
        if (!Layout.InBounds(x) || y > Dimensions.BottomY) return new GeneratedTile(TerrainTileKind.Bedrock, TerrainTileKind.StoneWall, false);
        if (y < Dimensions.SkyY) return new GeneratedTile(TerrainTileKind.Air, TerrainTileKind.Air, false);
        if (WorldGenerator.TryGenerateLandmark(coordinate, out var landmark)) return landmark;

        long surface = Layout.SurfaceY(x);
        // Ruins are checked before the open-air test so they can stand above the surface; their
        // background is air above it and stone wall below.
        if (LootSites.RuinTile(Layout, x, y) is { } ruin)
            return new GeneratedTile(ruin, y < surface ? TerrainTileKind.Air : TerrainTileKind.StoneWall, false);
        if (y < surface) return new GeneratedTile(TerrainTileKind.Air, TerrainTileKind.Air, false);

        WorldLayer layer = LayerAt(x, y);
        if (layer == WorldLayer.Bedrock) return new GeneratedTile(TerrainTileKind.Bedrock, TerrainTileKind.BasaltWall, false);

        long depth = y - surface;
        Biome biome = Layout.MaterialBiome(x, y);
        // Domain warp shared by Fill, IsCave and Ore so material patches, tunnels and veins bend
        // together; a centred value of 16384 shifts the coordinate by 16384×28/65536 = 7.
        long wx = x + FixedNoise.Centered(FixedNoise.Value2(_seed, 95, x, y, 40, 40)) * 28 / 65536;
        long wy = y + FixedNoise.Centered(FixedNoise.Value2(_seed, 96, x, y, 40, 40)) * 28 / 65536;
        var (foreground, background) = Fill(x, y, wx, wy, depth, layer, biome);
        // Carved tiles keep the wall chosen by Fill, so caves show a background; ore is applied
        // only to tiles that stay solid.
        if (IsHollow(x, y) || IsCave(x, y, wx, wy, depth, layer))
            return new GeneratedTile(TerrainTileKind.Air, background, false);
        if (Ore(wx, wy, y, depth, layer, foreground, biome) is { } vein)
            foreground = vein;
        return new GeneratedTile(foreground, background, false);
    }

    /// <summary>
    /// Deep Caverns and Underdeep ignore biome; shallower tiles get a biome soil band, then biome
    /// stone down to 160 below the surface, then clay pockets or stone.
    /// </summary>
    private (TerrainTileKind Foreground, TerrainTileKind Background) Fill(long x, long y, long wx, long wy, long depth, WorldLayer layer, Biome biome)
    {
        if (layer == WorldLayer.Underdeep) return (TerrainTileKind.Basalt, TerrainTileKind.BasaltWall);
        if (layer == WorldLayer.DeepCaverns) return (TerrainTileKind.DeepStone, TerrainTileKind.DeepWall);
        int soil = Layout.SoilDepth(x);
        int crag = FixedNoise.Fractal2(_seed, 81, wx, wy, 18, 12, 2);
        // Tundra at depth 5 with crag 47000 gives Ice, while depth 2 is Snow whatever the noise;
        // Ironreach snow needs a surface above y = -150.
        if (depth < soil)
        {
            return biome switch
            {
                Biome.Tundra => (depth > 3 && crag > 46000 ? TerrainTileKind.Ice : TerrainTileKind.Snow, TerrainTileKind.SnowWall),
                Biome.Ocean or Biome.Dunes => (TerrainTileKind.Sand, TerrainTileKind.SandstoneWall),
                Biome.Mire => (depth == 0 ? TerrainTileKind.MireGrass : TerrainTileKind.Mud, TerrainTileKind.MudWall),
                Biome.Ironreach => (Layout.SurfaceY(x) < -150 ? TerrainTileKind.Snow : depth == 0 && Layout.SurfaceY(x) > -60 ? TerrainTileKind.Grass : TerrainTileKind.Gravel, TerrainTileKind.StoneWall),
                _ => (depth == 0 ? TerrainTileKind.Grass : depth > 2 && crag > 50000 ? TerrainTileKind.Clay : TerrainTileKind.Dirt, TerrainTileKind.DirtWall),
            };
        }
        // Only Ocean, Dunes, Tundra and Mire have their own material in this band; other biomes
        // fall through to the clay and stone rules.
        if (depth < 160)
        {
            switch (biome)
            {
                case Biome.Ocean or Biome.Dunes:
                    return (TerrainTileKind.Sandstone, TerrainTileKind.SandstoneWall);
                case Biome.Tundra:
                    return (crag > 36000 ? TerrainTileKind.Ice : TerrainTileKind.Stone, TerrainTileKind.SnowWall);
                case Biome.Mire:
                    return (crag > 30000 ? TerrainTileKind.Mud : TerrainTileKind.Stone, TerrainTileKind.MudWall);
            }
        }
        if (layer == WorldLayer.Surface && crag > 52000 && biome != Biome.Ironreach) return (TerrainTileKind.Clay, TerrainTileKind.DirtWall);
        return (TerrainTileKind.Stone, TerrainTileKind.StoneWall);
    }

    public byte GenerateLiquid(WorldTileCoordinate coordinate)
    {
        long x = coordinate.X, y = coordinate.Y;
        // Space beyond the flat bedrock wall is not water.
        if (!Layout.InBounds(x) || y < Dimensions.SkyY || y > Dimensions.BottomY || Generate(coordinate).Foreground != TerrainTileKind.Air) return 0;
        return LiquidForOpenTile(x, y);
    }

    /// <summary>
    /// Uses the column biome rather than the material biome, so the pool kind follows the surface
    /// column.
    /// </summary>
    private byte LiquidForOpenTile(long x, long y)
    {
        long surface = Layout.SurfaceY(x);
        Biome biome = Layout.BiomeAt(x);
        if (y < surface)
        {
            // Above ground, oceans hold water from SeaLevelY down and Mire columns from MirePoolY
            // down; other biomes stay dry.
            return biome == Biome.Ocean && y >= SeaLevelY || biome == Biome.Mire && y >= MirePoolY
                ? LiquidCell.Encode(LiquidKind.Water, LiquidCell.Full)
                : (byte)0;
        }
        WorldLayer layer = LayerAt(x, y);
        // Lava fills Underdeep only 55 or more rows below its wobbled top; caverns get water
        // pockets where the noise passes 62000.
        if (layer == WorldLayer.Underdeep && y >= UnderY(x) + 55) return LiquidCell.Encode(LiquidKind.Lava, LiquidCell.Full);
        return layer is WorldLayer.UpperCaverns or WorldLayer.DeepCaverns
               && FixedNoise.Value2(_seed, 120, x, y, 20, 14) > 62000
            ? LiquidCell.Encode(LiquidKind.Water, LiquidCell.Full)
            : (byte)0;
    }

    /// <summary>Full-resolution per-tile liquid for one 64×64 save chunk.</summary>
    public byte[] GenerateLiquidChunk(long chunkX, long chunkY)
    {
        // Cells are row-major, index localY×64 + localX, with chunk origin at chunkX×64,
        // chunkY×64.
        var cells = new byte[64 * 64];
        for (int localY = 0; localY < 64; localY++)
            for (int localX = 0; localX < 64; localX++)
                cells[localY * 64 + localX] = GenerateLiquid(new WorldTileCoordinate(
                    chunkX * 64 + localX,
                    chunkY * 64 + localY));
        return cells;
    }

    /// <summary>
    /// Regenerates liquid for tiles that remain open. Saved player edits stay
    /// authoritative: unlike <see cref="GenerateLiquidChunk(long,long)"/>, a
    /// removed stone tile here has genuine air behind it and may receive the
    /// local ocean, Mire pool, cavern or lava state.
    /// </summary>
    public byte[] GenerateLiquidChunk(long chunkX, long chunkY, ReadOnlySpan<byte> foreground)
    {
        if (foreground.Length != 64 * 64)
            throw new ArgumentException("A chunk foreground must contain exactly one layer of cells.", nameof(foreground));

        var cells = new byte[64 * 64];
        for (int localY = 0; localY < 64; localY++)
        {
            for (int localX = 0; localX < 64; localX++)
            {
                int index = localY * 64 + localX;
                // Solid saved tiles keep liquid 0; the saved bytes use the same row-major order as
                // the output.
                if (foreground[index] != (byte)TerrainTileKind.Air) continue;
                long x = chunkX * 64 + localX;
                long y = chunkY * 64 + localY;
                // Air outside the world's bounds also stays dry.
                if (!Layout.InBounds(x) || y < Dimensions.SkyY || y > Dimensions.BottomY) continue;
                cells[index] = LiquidForOpenTile(x, y);
            }
        }
        return cells;
    }

    /// <summary>
    /// Seed-independent rectangle x -138..-113, y -4..-1 with three top-row cells left solid:
    /// (-138,-4), (-137,-4) and (-113,-4).
    /// </summary>
    public static bool IsHollow(long x, long y) =>
        x is >= -138 and <= -113 && y is >= -4 and <= -1
        && (x > -137 || y != -4) && (x != -113 || y != -4);

    private bool IsCave(long x, long y, long wx, long wy, long depth, WorldLayer layer)
    {
        if (layer == WorldLayer.Underdeep && depth > 0)
        {
            // Keeps an UnderdeepCrust-row solid shell under the Underdeep boundary before noise
            // caves start.
            if (y < UnderY(x) + UnderdeepCrust) return false;
            return FixedNoise.Fractal2(_seed, 99, x, y, 64, 40, 2) > 47000;
        }
        // Columns -113..112 stay solid down to 40 rows below the surface, and the last columns
        // before the east edge never carve.
        if (x is >= -113 and <= 112 && depth < HearthwellSafeDepth) return false;

        if (x > Dimensions.MaxX - WorldLayoutV2.IronreachWallWidth - 4) return false;
        // Mouths are tested before the depth-12 cut-off so they can break through the surface.
        if (InCaveMouth(x, y)) return true;
        if (depth < 12) return false;
        if (FixedNoise.Value2(_seed, 94, x, y, 288, 176) > 30000)
        {
            // Width grows 2 per depth row up to depth 600: depth 100 gives 1100, depth 700 gives
            // 2100; the second tunnel family uses three quarters of that.
            int halfWidth = 900 + (int)Math.Min(depth, 600) * 2;
            if (Math.Abs(FixedNoise.Centered(FixedNoise.Fractal2(_seed, 91, wx, wy, 96, 60, 2))) < halfWidth
                || Math.Abs(FixedNoise.Centered(FixedNoise.Fractal2(_seed, 92, wx, wy, 60, 96, 2))) < halfWidth * 3 / 4)
                return true;
        }
        if (depth < 30) return false;
        // Blob caves get easier with depth: depth 100 needs noise above 46100, depth 700 or more
        // above 40700.
        int threshold = 47000 - (int)Math.Min(depth, 700) * 9;
        return FixedNoise.Fractal2(_seed, 93, wx, wy, 128, 72, 2) > threshold;
    }

    private bool InCaveMouth(long x, long y)
    {
        foreach (CaveMouth mouth in Layout.CaveMouths)
        {
            if (Math.Abs(mouth.X - x) > 24) continue;
            // Each mouth spans from 2 rows above the surface at its column down Depth rows; the
            // noise drift is scaled by progress into the mouth, so it starts centred on mouth.X,
            // with half-width 2 widening to 3 in the last 8 rows.
            long top = Layout.SurfaceY(mouth.X) - 2;
            if (y < top || y > top + mouth.Depth) continue;
            long center = mouth.X + FixedNoise.Centered(FixedNoise.Value1(_seed, mouth.Salt, y, 18)) * 24 / 65536 * (y - top) / mouth.Depth;
            int halfWidth = y > top + mouth.Depth - 8 ? 3 : 2;
            if (Math.Abs(x - center) <= halfWidth) return true;
        }
        return false;
    }

    private TerrainTileKind? Ore(long x, long y, long row, long depth, WorldLayer layer, TerrainTileKind host, Biome biome)
    {
        // Veins replace only stone-like hosts; x and y are warped, row is the raw y. Rules run in
        // order, so earlier ores win where ranges overlap, and Ironreach lowers each threshold by
        // 2000 except Saltstone's.
        if (host is not (TerrainTileKind.Stone or TerrainTileKind.Sandstone or TerrainTileKind.DeepStone or TerrainTileKind.Basalt)) return null;
        int ironBonus = biome == Biome.Ironreach ? 2000 : 0;
        if (layer == WorldLayer.Underdeep)
            return FixedNoise.Value2(_seed, 25, x, y, 5, 5) > 60_500 - ironBonus ? TerrainTileKind.Magmaite : null;
        if (row >= 320 && row < 800 && FixedNoise.Value2(_seed, 24, x, y, 6, 5) > 61_000 - ironBonus) return TerrainTileKind.CinderOre;
        if (row >= 30 && row < 760 && FixedNoise.Value2(_seed, 23, x, y, 6, 5) > 60_500 - ironBonus) return TerrainTileKind.Ironstone;
        if (depth >= 6 && row < 340 && FixedNoise.Value2(_seed, 22, x, y, 7, 6) > 60_000 - ironBonus) return TerrainTileKind.CopperOre;
        if (depth >= 8 && row < 420 && FixedNoise.Value2(_seed, 21, x, y, 9, 7) > 59_500) return TerrainTileKind.Saltstone;
        return null;
    }
}
