/*
 * Builds a seeded, one-dimensional world layout: a west-to-east run of biome segments, per-column
 * biome blending, surface heights, soil depths and cave mouth positions. The constructor fixes the
 * segments first, then fills the per-column arrays from them, then places cave mouths. The lookup
 * methods only read those arrays, and out-of-range x falls back to fixed edge values. Layouts are
 * cached per seed and dimensions, so repeated For calls share one instance.
 */
using System.Collections.Concurrent;

namespace Quavenia.World.Generation;

public sealed class WorldLayoutV2
{
    /// <summary>
    /// Width counts both ends: 2099 - (-2100) + 1 = 4200. Instance code takes its bounds from _d,
    /// while the Hearthwell and ridge constants are fixed coordinates.
    /// </summary>
    public const long MinX = -2100, MaxX = 2099, Width = MaxX - MinX + 1;
    /// <summary>
    /// Heights are y values, so a smaller y stands higher: the Ironreach wall is raised to SkyY,
    /// and surfaces are otherwise clamped between SkyY + 20 and 120.
    /// </summary>
    public const long SkyY = -300, BottomY = 899;
    public const long HearthwellLeft = -112, HearthwellRight = 111;
    public const long HollowLeft = -138, HollowRight = -113, HollowTop = -4;
    public const int RidgeTopY = -10;
    public const int IronreachWallWidth = 20;
    /// <summary>
    /// The key is the pair (seed, dimensions), so the same seed with other dimensions builds and
    /// keeps a separate layout.
    /// </summary>
    private static readonly ConcurrentDictionary<(ulong Seed, WorldDimensions Dimensions), WorldLayoutV2> Cache = new();
    private readonly ulong _seed;
    private readonly WorldDimensions _d;
    /// <summary>
    /// All column arrays are indexed by x - _d.MinX; _left and _right hold the two biomes meeting
    /// in a column, equal outside transition bands.
    /// </summary>
    private readonly Biome[] _left, _right;
    /// <summary>
    /// _blend is the right biome's share in 1/65536 units, with 0 meaning pure left.
    /// </summary>
    private readonly int[] _blend, _surface, _soil;

    public static WorldLayoutV2 For(ulong seed) => For(seed, WorldDimensions.Small);

    /// <summary>
    /// ConcurrentDictionary.GetOrAdd may run the factory more than once on racing first calls, but
    /// only one instance is stored and returned.
    /// </summary>
    public static WorldLayoutV2 For(ulong seed, WorldDimensions dimensions) =>
        Cache.GetOrAdd((seed, dimensions), key => new WorldLayoutV2(key.Seed, key.Dimensions));

    /// <summary>
    /// _d must be set before BuildSegments, which reads the bounds, and Segments must exist before
    /// BuildColumns, whose Height calls read Segments[0] and Segments[^1].
    /// </summary>
    private WorldLayoutV2(ulong seed, WorldDimensions dimensions)
    {
        _seed = seed;
        _d = dimensions;
        Segments = BuildSegments(seed);
        _left = new Biome[_d.Width];
        _right = new Biome[_d.Width];
        _blend = new int[_d.Width];
        _surface = new int[_d.Width];
        _soil = new int[_d.Width];
        BuildColumns();
        CaveMouths = BuildCaveMouths();
    }

    public IReadOnlyList<BiomeSegment> Segments { get; }
    public IReadOnlyList<CaveMouth> CaveMouths { get; }
    public ulong Seed => _seed;
    public WorldDimensions Dimensions => _d;
    public bool InBounds(long x) => x >= _d.MinX && x <= _d.MaxX;
    /// <summary>
    /// Left of the world, the first column's surface is reused; right of it, the surface is SkyY.
    /// </summary>
    public long SurfaceY(long x) => InBounds(x) ? _surface[x - _d.MinX] : x < _d.MinX ? _surface[0] : _d.SkyY;
    public int SoilDepth(long x) => InBounds(x) ? _soil[x - _d.MinX] : 4;

    /// <summary>
    /// Out of range, west is Ocean and east is Ironreach. Inside a band, a blend of 32768 or more
    /// picks the right biome.
    /// </summary>
    public Biome BiomeAt(long x) => !InBounds(x) ? x < _d.MinX ? Biome.Ocean : Biome.Ironreach : _blend[x - _d.MinX] >= 32768 ? _right[x - _d.MinX] : _left[x - _d.MinX];

    public Biome MaterialBiome(long x, long y)
    {
        if (!InBounds(x)) return BiomeAt(x);
        var i = x - _d.MinX;
        var blend = _blend[i];
        if (blend is 0 or 65536) return blend == 65536 ? _right[i] : _left[i];
        // Inside a band, a 2D noise value at (x, y) is compared with the blend, so individual
        // tiles dither between the two biomes rather than switching at one column.
        return FixedNoise.Value2(_seed, 71, x, y, 7, 5) < blend ? _right[i] : _left[i];
    }

    private IReadOnlyList<BiomeSegment> BuildSegments(ulong seed)
    {
        // A seeded value bounded by bound, with 0 as its position argument and 900 + salt as its
        // salt.
        int R(ulong salt, int bound) => FixedNoise.Range(seed, 900UL + salt, 0, bound);
        // The margins set the Ocean width (200 plus under 81) and the Ironreach width (300 plus
        // under 151).
        var leftMargin = 200 + R(1, 81);
        var rightMargin = 300 + R(2, 151);
        var westernStart = _d.MinX + leftMargin;
        var eastEnd = _d.MaxX + 1 - rightMargin;
        var westernLeft = R(3, 2) == 0;
        List<(Biome Biome, int Weight)> left = [(Biome.Verdant, 300 + R(4, 301))];
        List<(Biome Biome, int Weight)> right = [(Biome.Verdant, 300 + R(5, 301))];
        (westernLeft ? left : right).Add((Biome.Mire, 300 + R(6, 201)));
        left.Add((Biome.Dunes, 300 + R(7, 201)));
        right.Add((Biome.Tundra, 350 + R(8, 201)));
        List<BiomeSegment> result = [new(Biome.Ocean, _d.MinX, westernStart)];
        // The west side is laid out outward from Hearthwell, then mirrored and reversed so x
        // ascends. Part 0 (Verdant, width w) becomes [HearthwellLeft - w, HearthwellLeft), so
        // Verdant borders Hearthwell and Dunes borders the ocean.
        result.AddRange(Place(left, HearthwellLeft - westernStart, seed, 10).Reverse().Select(part => part with { Start = HearthwellLeft - part.EndExclusive, EndExclusive = HearthwellLeft - part.Start })
            .Select(part => new BiomeSegment(part.Biome, part.Start, part.EndExclusive)));
        result.Add(new(Biome.Hearthwell, HearthwellLeft, HearthwellRight + 1));
        // The east side needs no mirroring: Verdant starts at HearthwellRight + 1 and Tundra ends
        // at the Ironreach start, keeping the segments contiguous.
        result.AddRange(Place(right, eastEnd - (HearthwellRight + 1), seed, 20).Select(part => new BiomeSegment(part.Biome, HearthwellRight + 1 + part.Start, HearthwellRight + 1 + part.EndExclusive)));
        result.Add(new(Biome.Ironreach, eastEnd, _d.MaxX + 1));
        return result;
    }

    /// <summary>
    /// Splits [0, span) among the weighted biomes in list order and yields offsets relative to 0.
    /// </summary>
    private static IEnumerable<(Biome Biome, long Start, long EndExclusive)> Place(List<(Biome Biome, int Weight)> biomes, long span, ulong seed, ulong salt)
    {
        var total = biomes.Sum(biome => (long)biome.Weight);
        var list = biomes.ToList();
        // When the weights exceed span, each is scaled down with truncation: weights 600 and 500
        // over 880 become 480 and 400.
        if (total > span) list = list.Select(biome => (biome.Biome, (int)(biome.Weight * span / total))).ToList();
        else if (span - total > 0)
        {
            // Slots are the gaps where neither neighbour is Verdant, so an inserted Verdant never
            // touches another Verdant.
            var slots = Enumerable.Range(1, list.Count - 1).Where(i => list[i - 1].Biome != Biome.Verdant && list[i].Biome != Biome.Verdant).ToArray();
            // Slack below 200, or no slot, widens the first entry. For weights Verdant 400 and
            // Dunes 300 over 1000, Verdant grows to 700.
            if (slots.Length == 0 || span - total < 200) list[0] = (list[0].Biome, list[0].Weight + (int)(span - total));
            else list.Insert(slots[FixedNoise.Range(seed, salt, 0, slots.Length)], (Biome.Verdant, (int)(span - total)));
        }
        long start = 0;
        for (var i = 0; i < list.Count; i++)
        {
            // The last part always ends at span, so truncation leftovers land in it.
            var end = i == list.Count - 1 ? span : start + list[i].Weight;
            yield return (list[i].Biome, start, end);
            start = end;
        }
    }

    /// <summary>
    /// Three passes: assign segment biomes, overlay transition bands, then derive heights and soil.
    /// Afterwards, the 80 columns west of Hearthwell are ramped up to RidgeTopY, with the last 38
    /// flat, and the wall is raised. Both run after the clamp, so the clamp does not limit them.
    /// </summary>
    private void BuildColumns()
    {
        for (var x = _d.MinX; x <= _d.MaxX; x++)
        {
            var i = x - _d.MinX;
            var segment = Segments.First(s => x >= s.Start && x < s.EndExclusive);
            _left[i] = _right[i] = segment.Biome;
        }
        for (var s = 0; s + 1 < Segments.Count; s++)
        {
            // Half-width is 12 plus a seeded value bounded by 13, with the boundary index s as the
            // position.
            var a = Segments[s]; var b = Segments[s + 1]; var half = 12 + FixedNoise.Range(_seed, 40UL, s, 13);
            long from = b.Start - half, to = b.Start + half;
            // At a Hearthwell boundary the 40-column band lies wholly on the other side, keeping
            // Hearthwell columns pure.
            if (a.Biome == Biome.Hearthwell) { from = b.Start; to = b.Start + 40; }
            else if (b.Biome == Biome.Hearthwell) { from = b.Start - 40; to = b.Start; }
            for (var x = Math.Max(_d.MinX, from); x < Math.Min(_d.MaxX + 1, to); x++)
            {
                // With half 16, from = Start - 16 and to = Start + 16, so at Start the blend is
                // 16*65536/32 = 32768 and BiomeAt already picks b. A later band overwrites any
                // overlapping columns.
                var i = x - _d.MinX; _left[i] = a.Biome; _right[i] = b.Biome; _blend[i] = (int)((x - from) * 65536 / (to - from));
            }
        }
        for (var x = _d.MinX; x <= _d.MaxX; x++)
        {
            var i = x - _d.MinX;
            // Band columns interpolate linearly between the two biomes' heights by blend/65536.
            var height = _blend[i] switch { 0 => Height(_left[i], x), 65536 => Height(_right[i], x), var a => Height(_left[i], x) + ((Height(_right[i], x) - Height(_left[i], x)) * a / 65536) };
            _surface[i] = (int)Math.Clamp(height, _d.SkyY + 20, 120);
            // Soil follows the dominant biome from BiomeAt, not the blended mix.
            _soil[i] = SoilDepthFor(BiomeAt(x), x);
        }
        // Make the Hearthwell ridge and Ironreach wall exact structural ceilings.
        for (var x = HearthwellLeft - 80; x < HearthwellLeft; x++) { var i = x - _d.MinX; if (x >= HearthwellLeft - 38) _surface[i] = RidgeTopY; else { var t = (x - (HearthwellLeft - 80)) * 65536 / 42; _surface[i] = (int)(_surface[i] + (RidgeTopY - _surface[i]) * t / 65536); } }
        // The last IronreachWallWidth columns reach SkyY, forming a wall to the top of the world.
        for (var x = _d.MaxX - IronreachWallWidth + 1; x <= _d.MaxX; x++) _surface[x - _d.MinX] = (int)_d.SkyY;
    }

    /// <summary>
    /// Ocean depth is measured westward from the shore at Segments[0].EndExclusive.
    /// </summary>
    private long Height(Biome biome, long x) => biome switch
    {
        Biome.Hearthwell => 0,
        Biome.Verdant => -S(x, 31, 192, 3, 24) - S(x, 36, 40, 2, 5),
        Biome.Tundra => -12 - S(x, 32, 160, 3, 28) - S(x, 38, 32, 2, 4),
        Biome.Mire => 6 - S(x, 34, 96, 2, 4),
        Biome.Dunes => -4 - ((32768 - Math.Abs(FixedNoise.Centered(FixedNoise.Value1(_seed, 33, x, 56)))) * 44L / 65536) - S(x, 37, 160, 2, 10),
        Biome.Ocean => OceanHeight(Segments[0].EndExclusive - x, Segments[0].Width),
        Biome.Ironreach => IronreachHeight(x, Segments[^1]),
        _ => 0,
    };

    /// <summary>
    /// The first 40 columns off the shore run 1 to 4 deep, then deepen linearly to a cap of 96. For
    /// width 240 and distance 140, the depth is 5 + 100*110/200 = 60.
    /// </summary>
    private static long OceanHeight(long distance, long width) =>
        distance < 40 ? 1 + distance / 10 : Math.Min(96, 5 + (distance - 40) * 110 / Math.Max(1, width - 40));

    private long IronreachHeight(long x, BiomeSegment wall)
    {
        // Progress is clamped at 0 so band columns west of the wall start do not go negative.
        var progress = Math.Max(0L, (x - wall.Start) * 65536 / wall.Width);
        // Progress^1.5 scaled to 250: 0 at the start, 250 at progress 65536, and about 88 at the
        // midpoint.
        var rise = progress * (long)Math.Sqrt(progress * 65536d) / 65536 * 250 / 65536;
        var crag = 32768 - Math.Abs(FixedNoise.Centered(FixedNoise.Fractal1(_seed, 39, x, 110, 2)));
        // Crag depth, up to 75, is weighted by progress, so cliffs roughen toward the east end.
        var y = -rise * 3 / 4 - crag * 150L / 65536 * progress / 65536 - S(x, 35, 40, 2, 14);
        // The remainder past the multiple-of-11 terrace is cut to a quarter, which flattens each
        // 11-tile step.
        var terrace = WorldGeometry.FloorDiv(y, 11) * 11;
        return terrace + (y - terrace) / 4;
    }

    /// <summary>
    /// Noise changes per x/16 block; integer division truncates toward zero, so the block at 0
    /// covers -15 to 15. The default case covers Ironreach.
    /// </summary>
    private int SoilDepthFor(Biome biome, long x) => biome switch
    {
        Biome.Hearthwell => 5,
        Biome.Verdant => 6 + FixedNoise.Range(_seed, 50, x / 16, 5),
        Biome.Tundra => 8 + FixedNoise.Range(_seed, 51, x / 16, 7),
        Biome.Dunes => 12 + FixedNoise.Range(_seed, 52, x / 16, 8),
        Biome.Mire => 8 + FixedNoise.Range(_seed, 53, x / 16, 7),
        Biome.Ocean => 6 + FixedNoise.Range(_seed, 54, x / 16, 7),
        _ => 1 + FixedNoise.Range(_seed, 55, x / 16, 3),
    };

    private IReadOnlyList<CaveMouth> BuildCaveMouths()
    {
        // The western stop lies 50 columns inside the Ocean segment, west of the shore.
        var cliff = Segments[0].EndExclusive - 50;
        var mouths = new List<CaveMouth>(); var salt = 1000UL;
        // Steps are 140 plus a seeded value bounded by 81. The salt advances twice per mouth and
        // carries on into the western loop, so each mouth gets a distinct, increasing third
        // argument.
        for (var x = HearthwellRight + 60; x < _d.MaxX - IronreachWallWidth - 30; x += 140 + FixedNoise.Range(_seed, salt++, x, 81))
            mouths.Add(new(x, 50 + FixedNoise.Range(_seed, salt++, x, 70), salt));
        for (var x = HearthwellLeft - 96; x > cliff; x -= 140 + FixedNoise.Range(_seed, salt++, x, 81))
            mouths.Add(new(x, 50 + FixedNoise.Range(_seed, salt++, x, 70), salt));
        // Eastern mouths are added before western ones, so sorting by X restores west-to-east
        // order.
        return mouths.OrderBy(mouth => mouth.X).ToArray();
    }

    /// <summary>
    /// Scales the centered fractal noise by amplitude*2/65536, so a centered value of 16384 gives
    /// amplitude/2.
    /// </summary>
    private int S(long x, ulong salt, int period, int octaves, int amplitude) => (int)((long)FixedNoise.Centered(FixedNoise.Fractal1(_seed, salt, x, period, octaves)) * amplitude * 2 / 65536);
}
