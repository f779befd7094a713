namespace Quavenia.World.Generation;

/// <summary>
/// Half-open biome range along the X axis: <c>[Start, EndExclusive)</c>.
/// </summary>
public sealed record BiomeSegment(Biome Biome, long Start, long EndExclusive)
{
    /// <summary>Number of X samples covered by this segment.</summary>
    public long Width => EndExclusive - Start;
}
