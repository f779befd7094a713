namespace Quavenia.World;

/// <summary>
/// A way between regions. TileX is the engine lines-pool position of the gap in the SOURCE
/// region's road; Destination/Arrival address the same gap in the partner.
/// </summary>
public sealed record RegionPassage(string Id, string Region, long TileX, string Destination, string Arrival, string Label);
