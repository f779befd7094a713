using Quavenia.Domain;

namespace Quavenia.World;

/// <summary>Snapshot payload returned after a terrain action without waiting for a tick.</summary>
/// <param name="OperationId">Operation completed by this result.</param>
/// <param name="Kind">Kind of terrain action.</param>
/// <param name="Accepted"><see langword="true" /> when the authored action succeeded.</param>
/// <param name="RejectionCode">Stable rejection identity when the action failed.</param>
/// <param name="Revision">Tile-chunk revision after the action.</param>
/// <param name="Reward">Resource collected by digging, when any.</param>
/// <param name="DirtCount">Resulting dirt count.</param>
/// <param name="StoneCount">Resulting stone count.</param>
/// <param name="IronOreCount">Resulting iron-ore count.</param>
public sealed record TerrainActionResult(
    Guid OperationId,
    TerrainActionKind Kind,
    bool Accepted,
    string RejectionCode,
    long Revision,
    TerrainTileKind? Reward,
    int DirtCount,
    int StoneCount,
    int IronOreCount);
