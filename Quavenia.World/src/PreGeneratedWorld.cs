namespace Quavenia.World;

/// <summary>
/// Every chunk of a finite world, generated up front so a terrain service can adopt it whole
/// instead of generating chunks as players first reach them.
/// </summary>
public sealed class PreGeneratedWorld
{
    private List<(ChunkKey Key, TerrainChunk Chunk)>? _terrain;

    /// <exception cref="ArgumentOutOfRangeException">The scope's generator has no finite dimensions.</exception>
    public PreGeneratedWorld(WorldScope scope)
    {
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        var dimensions = Generation.WorldDimensions.ForVersion(scope.GeneratorVersion);
        var generator = new WorldGenerator(scope);
        _terrain = [];
        for (var y = WorldGeometry.FloorDiv(dimensions.SkyY, ChunkCoordinate.Size); y <= WorldGeometry.FloorDiv(dimensions.BottomY, ChunkCoordinate.Size); y++)
            for (var x = WorldGeometry.FloorDiv(dimensions.MinX, ChunkCoordinate.Size); x <= WorldGeometry.FloorDiv(dimensions.MaxX, ChunkCoordinate.Size); x++)
            {
                var key = new ChunkKey(scope, x, y);
                _terrain.Add((key, TerrainChunk.Generate(key, generator)));
            }
        ChunkCount = _terrain.Count;
    }

    public WorldScope Scope { get; }
    public int ChunkCount { get; }

    /// <summary>Hands the chunks over once; the new owner edits them, so a second take throws.</summary>
    public IReadOnlyList<(ChunkKey Key, TerrainChunk Chunk)> TakeTerrain()
    {
        var terrain = _terrain ?? throw new InvalidOperationException("The pre-generated terrain was already taken.");
        _terrain = null;
        return terrain;
    }
}
