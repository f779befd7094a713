/*
 * Signals a refused terrain commit and carries the revision the durable chunk held instead.
 */
namespace Quavenia.World;

public sealed class TerrainRevisionConflictException(long authoritativeRevision)
    : Exception("The durable chunk revision changed before the terrain action could commit.")
{
    public long AuthoritativeRevision { get; } = authoritativeRevision;
}
