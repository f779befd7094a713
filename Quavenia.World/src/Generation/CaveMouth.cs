namespace Quavenia.World.Generation;

/// <summary>
/// A sampled X location where a surface biome cave network may "break" into underground delve tiles.
/// </summary>
/// <param name="X">X coordinate (same space as <see cref="BiomeSegment"/> start/end).</param>
/// <param name="Depth">Y index into underground rows.</param>
/// <param name="Salt">Deterministic salt.</param>
public sealed record CaveMouth(long X, int Depth, ulong Salt);
