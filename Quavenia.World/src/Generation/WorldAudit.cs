namespace Quavenia.World.Generation;

/// <summary>Records and validates a generated window without changing the generator's deterministic tile output.</summary>
public sealed class WorldAudit
{
    public WorldGeneratorV2 Generator { get; }
    /// <summary>
    /// Unreachable is 255, which fits in a byte and is stored directly in _reach.
    /// </summary>
    public const int Unreachable = 255;

    private readonly WorldDimensions _d;
    private readonly int Width, Height;
    private readonly TerrainTileKind[] _tiles;
    private readonly byte[] _liquid;
    private readonly byte[] _reach;

    private WorldAudit(WorldGeneratorV2 generator)
    {
        Generator = generator;
        _d = generator.Dimensions;
        Width = (int)_d.Width;
        Height = (int)_d.Height;
        // Cells are stored row by row from SkyY, at index row * Width + column.
        _tiles = new TerrainTileKind[Width * Height];
        _liquid = new byte[Width * Height];
        _reach = new byte[Width * Height];
        for (int row = 0; row < Height; row++)
        {
            long y = _d.SkyY + row;
            for (int column = 0; column < Width; column++)
            {
                WorldTileCoordinate c = new(_d.MinX + column, y);
                TerrainTileKind tile = generator.Generate(c).Foreground;
                _tiles[row * Width + column] = tile;
                // Liquid is read only for air cells. Solid cells keep zero.
                if (tile == TerrainTileKind.Air) _liquid[row * Width + column] = generator.GenerateLiquid(c);
            }
        }
        Flood();
    }

    public static WorldAudit Run(WorldGeneratorV2 generator) => new(generator);

    /// <summary>The pickaxe power needed to remove a block; zero is empty space and the max means unreachable.</summary>
    public static int MiningCost(TerrainTileKind kind) =>
        kind == TerrainTileKind.Air ? 0 : TerrainBlocks.Get(kind) is { Hardness: > 0 and < TerrainBlocks.Unbreakable } b ? b.RequiredPickaxePower : Unreachable;

    /// <summary>
    /// Outside the window, tiles read as bedrock, liquid as zero and reach as unreachable.
    /// </summary>
    public TerrainTileKind TileAt(long x, long y) => Index(x, y) is { } i ? _tiles[i] : TerrainTileKind.Bedrock;
    public byte LiquidAt(long x, long y) => Index(x, y) is { } i ? _liquid[i] : (byte)0;
    public int ReachPower(long x, long y) => Index(x, y) is { } i ? _reach[i] : Unreachable;

    /// <summary>Rows from <see cref="WorldDimensions.SkyY"/> downward.</summary>
    public IEnumerable<(long X, long Y)> Cells()
    {
        for (int row = 0; row < Height; row++)
            for (int column = 0; column < Width; column++)
                yield return (_d.MinX + column, _d.SkyY + row);
    }

    public Dictionary<TerrainTileKind, long> TileCounts() =>
        _tiles.GroupBy(t => t).ToDictionary(g => g.Key, g => g.LongCount());

    /// <summary>For each layer below the surface: the open-tile fraction and the fraction of open tiles reachable without mining.</summary>
    public IReadOnlyDictionary<WorldLayer, (double Open, double Reachable)> LayerOpenness()
    {
        Dictionary<WorldLayer, (long Cells, long Open, long Reachable)> totals = [];
        for (int row = 0; row < Height; row++)
        {
            long y = _d.SkyY + row;
            for (int column = 0; column < Width; column++)
            {
                long x = _d.MinX + column;
                // Cells above the local surface are skipped, so sky is not counted in any layer.
                if (y < Generator.Layout.SurfaceY(x)) continue;
                WorldLayer layer = Generator.LayerAt(x, y);
                int i = row * Width + column;
                (long cells, long open, long reachable) = totals.GetValueOrDefault(layer);
                bool isOpen = _tiles[i] == TerrainTileKind.Air;
                // Reachable counts open tiles reachable with power zero, that is, without mining
                // anything.
                totals[layer] = (cells + 1, open + (isOpen ? 1 : 0), reachable + (isOpen && _reach[i] == 0 ? 1 : 0));
            }
        }
        // If a layer has no open tiles, its reachable fraction is reported as zero instead of dividing
        // by zero.
        return totals.ToDictionary(p => p.Key, p => ((double)p.Value.Open / p.Value.Cells, p.Value.Open == 0 ? 0.0 : (double)p.Value.Reachable / p.Value.Open));
    }

    /// <summary>The easiest barrier between the surface and any lava pool, or unreachable when no lava was generated.</summary>
    public int LavaReachPower()
    {
        int best = Unreachable;
        for (int i = 0; i < _liquid.Length; i++) if (_liquid[i] != 0 && LiquidCell.Kind(_liquid[i]) == LiquidKind.Lava) best = Math.Min(best, _reach[i]);
        return best;
    }

    private int? Index(long x, long y) =>
        !Generator.Layout.InBounds(x) || y < _d.SkyY || y > _d.BottomY ? null : (int)((y - _d.SkyY) * Width + (x - _d.MinX));

    /// <summary>Bucket-queue search from the top row: the least pickaxe power that reaches each cell, set by the hardest block mined on the way.</summary>
    private void Flood()
    {
        Array.Fill(_reach, (byte)Unreachable);
        // Each bucket holds cells by reach power, so any cost of eight or more has no bucket.
        Stack<int>[] buckets = [.. Enumerable.Range(0, 8).Select(_ => new Stack<int>())];
        for (int column = 0; column < Width; column++)
        {
            // Searches start only from open cells in the top row.
            if (MiningCost(_tiles[column]) != 0) continue;
            _reach[column] = 0;
            buckets[0].Push(column);
        }
        // Relaxing never pushes into a lower bucket, because power is at least the current level.
        // Scanning buckets upward therefore settles each cell at its least power.
        for (int level = 0; level < buckets.Length; level++)
        {
            Stack<int> bucket = buckets[level];
            while (bucket.Count > 0)
            {
                int here = bucket.Pop();
                // This skips stale entries whose cell was later improved and pushed into a lower
                // bucket.
                if (_reach[here] != level) continue;
                int column = here % Width;
                if (column > 0) Relax(here - 1, level);
                if (column < Width - 1) Relax(here + 1, level);
                if (here >= Width) Relax(here - Width, level);
                if (here + Width < _reach.Length) Relax(here + Width, level);
            }
        }

        void Relax(int next, int level)
        {
            int cost = MiningCost(_tiles[next]);
            // Unmineable blocks are walls that the search never passes through.
            if (cost == Unreachable) return;
            // A path costs as much as its hardest block, not the sum of its blocks.
            int power = Math.Max(level, cost);
            if (power >= _reach[next]) return;
            _reach[next] = (byte)power;
            buckets[power].Push(next);
        }
    }
}
