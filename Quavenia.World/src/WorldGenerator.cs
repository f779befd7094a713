/*
 * Chooses terrain per tile for a world scope by its generator version. The v2 family hands tiles,
 * liquid and surface height to WorldGeneratorV2, the hub version builds a fixed room, and version
 * 1 uses a starter landmark over flat hashed bands. Legacy and hub tiles depend only on the seed,
 * the version and the coordinate.
 */
using Quavenia.Domain;

namespace Quavenia.World;

public sealed class WorldGenerator
{
    public const int LegacyGeneratorVersion = 1;
    public const int CurrentGeneratorVersion = 2;
    public const int MediumGeneratorVersion = 3;
    public const int HubGeneratorVersion = 4;

    private readonly WorldScope _scope;
    private readonly Generation.WorldGeneratorV2? _v2;

    public WorldGenerator(WorldScope scope)
    {
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        // Version 1 is accepted here without asking WorldDimensions; any other must be supported
        // there, so an unknown version fails at construction rather than at first use.
        if (_scope.GeneratorVersion != LegacyGeneratorVersion
            && !Generation.WorldDimensions.IsSupportedVersion(
                _scope.GeneratorVersion))
        {
            throw new ArgumentOutOfRangeException(nameof(scope),
                $"Generator version {_scope.GeneratorVersion} is not supported by this build.");
        }
        // _v2 stays null outside the v2 family, which sends Generate and the liquid and surface
        // calls to their fallbacks.
        _v2 = Domain.WorldGenerationVersions.IsV2Family(
                _scope.GeneratorVersion)
            ? Generation.WorldGeneratorV2.For(_scope)
            : null;
    }

    public WorldScope Scope => _scope;

    public Generation.WorldGeneratorV2? V2 => _v2;

    /// <summary>Pre-baked liquid for a v2 chunk; zeros otherwise.</summary>
    public byte[] GenerateLiquidChunk(
        long chunkX,
        long chunkY,
        ReadOnlySpan<byte> foreground)
        => _v2?.GenerateLiquidChunk(chunkX, chunkY, foreground)
            ?? new byte[TerrainChunkCodec.TileCount];

    public byte[] GenerateLiquidChunk(long chunkX, long chunkY)
        => _v2?.GenerateLiquidChunk(chunkX, chunkY)
            ?? new byte[TerrainChunkCodec.TileCount];

    /// <summary>
    /// Without v2 the surface is row 0, where the legacy grass and the hub's slate floor sit.
    /// </summary>
    public long SurfaceY(long x)
        => _v2?.Layout.SurfaceY(x) ?? 0;

    public GeneratedTile Generate(WorldTileCoordinate coordinate)
    {
        // Order matters: the landmark is checked before the band rules, so its wood and air above
        // row 0 and its stone down to row 8 replace them.
        if (_v2 is not null)
            return _v2.Generate(coordinate);
        if (_scope.GeneratorVersion == HubGeneratorVersion)
            return GenerateHub(coordinate);

        if (TryGenerateLandmark(coordinate, out var landmark))
            return landmark;
        if (coordinate.Y < 0)
            return new GeneratedTile(TerrainTileKind.Air, TerrainTileKind.Air, false);
        if (coordinate.Y == 0)
            return new GeneratedTile(TerrainTileKind.Grass, TerrainTileKind.DirtWall, false);
        if (coordinate.Y < 5)
            return new GeneratedTile(TerrainTileKind.Dirt, TerrainTileKind.DirtWall, false);
        if (coordinate.Y >= 128)
            return new GeneratedTile(TerrainTileKind.Bedrock, TerrainTileKind.StoneWall, false);

        var noise = HashCell(coordinate.X, coordinate.Y);
        // About 22% of cells from row 8 down become cave air, backed by dirt wall above row 32 and
        // stone wall below.
        if (coordinate.Y >= 8 && noise % 100 < 22)
        {
            return new GeneratedTile(
                TerrainTileKind.Air,
                coordinate.Y < 32 ? TerrainTileKind.DirtWall : TerrainTileKind.StoneWall,
                false);
        }
        // Ore is tested only after the cave check, so a cave cell never becomes ore, and about 1
        // in 257 of the remaining cells from row 16 become iron.
        if (coordinate.Y >= 16 && noise % 257 == 0)
            return new GeneratedTile(TerrainTileKind.IronOre, TerrainTileKind.StoneWall, false);
        return new GeneratedTile(TerrainTileKind.Stone, TerrainTileKind.StoneWall, false);
    }

    /// <summary>
    /// The hub is an authored room, not noise: a bedrock shell and a
    /// slate floor over stone. It is generated rather than replayed so
    /// every node serves the same room.
    /// </summary>
    private static GeneratedTile GenerateHub(WorldTileCoordinate coordinate)
    {
        var hub = Generation.WorldDimensions.Hub;
        // Columns outside MinX..MaxX form the room's side walls: bedrock from SkyY down, air
        // above.
        if (coordinate.X < hub.MinX || coordinate.X > hub.MaxX)
        {
            // Outside the hub's width: bedrock from the sky line down,
            // air above it.
            return coordinate.Y >= hub.SkyY
                ? new GeneratedTile(TerrainTileKind.Bedrock,
                    TerrainTileKind.StoneWall, true)
                : new GeneratedTile(TerrainTileKind.Air,
                    TerrainTileKind.Air, true);
        }
        if (coordinate.Y < 0)
            return new GeneratedTile(TerrainTileKind.Air,
                TerrainTileKind.Air, true);
        // Inside the hub, rows 0 to just above BedrockY are floor, with slate on row 0 and stone
        // below; bedrock fills from BedrockY down.
        if (coordinate.Y < hub.BedrockY)
        {
            // Slate on the floor row, stone beneath it.
            return new GeneratedTile(
                coordinate.Y == 0 ? TerrainTileKind.Slate
                    : TerrainTileKind.Stone,
                TerrainTileKind.StoneWall, true);
        }
        return new GeneratedTile(TerrainTileKind.Bedrock,
            TerrainTileKind.StoneWall, true);
    }

    /// <summary>
    /// Chains Mix over seed, x, y and generator version, so a cell hashes differently under another
    /// seed or version; Generate takes this value modulo 100 and 257.
    /// </summary>
    public ulong HashCell(long x, long y)
    {
        var value = Mix(_scope.Seed ^ 0x9E3779B97F4A7C15UL);
        value = Mix(value ^ unchecked((ulong)x));
        value = Mix(value ^ unchecked((ulong)y));
        return Mix(value ^ (uint)_scope.GeneratorVersion);
    }

    /// <summary>
    /// Small starter landmark. It is relative to the generated surface, not a
    /// stored block grid, and every returned tile is deterministic.
    /// </summary>
    internal static bool TryGenerateLandmark(
        WorldTileCoordinate coordinate,
        out GeneratedTile tile)
    {
        // The landmark covers columns 4 to 10: a wood roof on row -4, wood walls at columns 4 and
        // 10 with air between on rows -3 to -1, and stone from row 0 to 8; other rows fall back to
        // the bands.
        if (coordinate.X is < 4 or > 10)
        {
            tile = default;
            return false;
        }
        if (coordinate.Y == -4)
        {
            tile = new GeneratedTile(
                TerrainTileKind.Wood, TerrainTileKind.WoodWall, true);
            return true;
        }
        if (coordinate.Y is >= -3 and <= -1)
        {
            tile = new GeneratedTile(
                coordinate.X is 4 or 10 ? TerrainTileKind.Wood : TerrainTileKind.Air,
                TerrainTileKind.WoodWall,
                true);
            return true;
        }
        if (coordinate.Y == 0)
        {
            tile = new GeneratedTile(
                TerrainTileKind.Stone, TerrainTileKind.StoneWall, true);
            return true;
        }
        if (coordinate.Y is >= 1 and <= 8)
        {
            tile = new GeneratedTile(
                TerrainTileKind.Stone, TerrainTileKind.StoneWall, true);
            return true;
        }

        tile = default;
        return false;
    }

    /// <summary>
    /// Changing these constants or shifts changes every legacy cell hash and so every generated
    /// legacy world.
    /// </summary>
    private static ulong Mix(ulong value)
    {
        // SplitMix64 finalizer, kept explicit for stable recordings/tests.
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }
}
