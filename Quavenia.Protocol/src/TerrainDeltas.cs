/*
 * Defines immutable wire records for terrain edits: a tile change broadcast, a client action
 * request and the server's answer to it. Each JSON constructor throws ArgumentException when the
 * protocol version fails the terrain check or any field is out of range, so every instance,
 * deserialized or built in code, holds checked values. Deltas convert both to and from the domain
 * type, requests convert into domain commands, and results are built from domain results.
 */
using System.Text.Json.Serialization;
using Quavenia.World;

namespace Quavenia.Protocol;

public sealed record TerrainDeltaMessage
{
    /// <summary>
    /// Because this constructor is marked for System.Text.Json, deserialized messages go through
    /// the same validation as ones built in code.
    /// </summary>
    [JsonConstructor]
    public TerrainDeltaMessage(
        ProtocolVersion protocolVersion,
        ChunkKey key,
        long previousRevision,
        long newRevision,
        int localX,
        int localY,
        TerrainTileKind foreground,
        TerrainTileKind background,
        Guid operationId,
        string actorSessionId)
    {
        WorldInterestRequest.RequireTerrainProtocol(protocolVersion);
        ArgumentNullException.ThrowIfNull(key);
        // The revision must advance by exactly one: previous 7 requires new 8. Rejecting
        // long.MaxValue keeps previousRevision + 1 from overflowing. Local coordinates must lie
        // inside one chunk, from 0 to ChunkSizeTiles - 1. The actor session id must be non-blank
        // and at most 64 characters.
        if (previousRevision < 0 || previousRevision == long.MaxValue ||
            newRevision != previousRevision + 1 ||
            localX is < 0 or >= WorldGeometry.ChunkSizeTiles ||
            localY is < 0 or >= WorldGeometry.ChunkSizeTiles ||
            !Enum.IsDefined(foreground) ||
            !Enum.IsDefined(background) ||
            operationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(actorSessionId) ||
            actorSessionId.Length > 64)
        {
            throw new ArgumentException("Terrain delta fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        Key = key;
        PreviousRevision = previousRevision;
        NewRevision = newRevision;
        LocalX = localX;
        LocalY = localY;
        Foreground = foreground;
        Background = background;
        OperationId = operationId;
        ActorSessionId = actorSessionId;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public ChunkKey Key { get; }
    public long PreviousRevision { get; }
    public long NewRevision { get; }
    public int LocalX { get; }
    public int LocalY { get; }
    public TerrainTileKind Foreground { get; }
    public TerrainTileKind Background { get; }
    public Guid OperationId { get; }
    public string ActorSessionId { get; }

    /// <summary>
    /// The protocol version is not copied, because the domain delta has no field for it.
    /// </summary>
    public TerrainChunkDelta ToDomainDelta() =>
        new(Key, PreviousRevision, NewRevision, LocalX, LocalY, Foreground, Background, OperationId, ActorSessionId);

    /// <summary>
    /// Building through the constructor re-runs every check, so a domain delta with out-of-range
    /// values throws here instead of being sent. A null delta fails on the first member access.
    /// </summary>
    public static TerrainDeltaMessage From(
        ProtocolVersion protocolVersion,
        TerrainChunkDelta delta) =>
        new(
            protocolVersion,
            delta.Key,
            delta.PreviousRevision,
            delta.NewRevision,
            delta.LocalX,
            delta.LocalY,
            delta.Foreground,
            delta.Background,
            delta.OperationId,
            delta.ActorSessionId);
}

public sealed record TerrainActionRequest
{
    [JsonConstructor]
    public TerrainActionRequest(
        ProtocolVersion protocolVersion,
        Guid operationId,
        TerrainActionKind action,
        WorldTileCoordinate target,
        long observedRevision,
        Guid? observedClaimId = null,
        long? observedPermissionRevision = null,
        long? observedProtectionRevision = null)
    {
        WorldInterestRequest.RequireTerrainProtocol(protocolVersion);
        // The claim id and permission revision must be both present or both absent. Lifted
        // comparisons with null yield false, so absent optional values pass the range checks. An
        // empty Guid claim is still rejected. A protection revision, when given, starts at 1. From
        // the homestead minor version onward it is required.
        if (operationId == Guid.Empty || !Enum.IsDefined(action) || observedRevision < 0 ||
            observedClaimId == Guid.Empty || observedPermissionRevision < 0 ||
            observedClaimId.HasValue != observedPermissionRevision.HasValue ||
            observedProtectionRevision < 1 ||
            (protocolVersion.Minor >= HandshakeProtocol.HomesteadProtocolMinor && observedProtectionRevision is null))
        {
            throw new ArgumentException("Terrain action request fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        Action = action;
        Target = target;
        ObservedRevision = observedRevision;
        ObservedClaimId = observedClaimId;
        ObservedPermissionRevision = observedPermissionRevision;
        ObservedProtectionRevision = observedProtectionRevision;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public TerrainActionKind Action { get; }
    public WorldTileCoordinate Target { get; }
    public long ObservedRevision { get; }
    public Guid? ObservedClaimId { get; }
    public long? ObservedPermissionRevision { get; }
    public long? ObservedProtectionRevision { get; }

    /// <summary>
    /// The protocol version stays on the message and does not pass into the command.
    /// </summary>
    public TerrainActionCommand ToDomainCommand() =>
        new(OperationId, Action, Target, ObservedRevision, ObservedClaimId,
            ObservedPermissionRevision, ObservedProtectionRevision);
}

public sealed record TerrainActionResultMessage
{
    [JsonConstructor]
    public TerrainActionResultMessage(
        ProtocolVersion protocolVersion,
        Guid operationId,
        TerrainActionKind action,
        bool accepted,
        string rejectionCode,
        long revision,
        TerrainTileKind? reward,
        int dirtCount,
        int stoneCount,
        int ironOreCount)
    {
        WorldInterestRequest.RequireTerrainProtocol(protocolVersion);
        // The accepted flag must match a blank rejection code. An accepted result needs an empty
        // or whitespace code. A rejected result needs a non-blank one. A null reward is allowed,
        // but a non-null one must be a defined tile kind. Each material count must lie between 0
        // and MaximumInventoryPerMaterial inclusive.
        if (operationId == Guid.Empty || !Enum.IsDefined(action) || revision < 0 ||
            accepted != string.IsNullOrWhiteSpace(rejectionCode) ||
            reward is not null && !Enum.IsDefined(reward.Value) ||
            dirtCount is < 0 or > TerrainWorldService.MaximumInventoryPerMaterial ||
            stoneCount is < 0 or > TerrainWorldService.MaximumInventoryPerMaterial ||
            ironOreCount is < 0 or > TerrainWorldService.MaximumInventoryPerMaterial)
        {
            throw new ArgumentException("Terrain action result fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        Action = action;
        Accepted = accepted;
        RejectionCode = rejectionCode;
        Revision = revision;
        Reward = reward;
        DirtCount = dirtCount;
        StoneCount = stoneCount;
        IronOreCount = ironOreCount;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public TerrainActionKind Action { get; }
    public bool Accepted { get; }
    public string RejectionCode { get; }
    public long Revision { get; }
    public TerrainTileKind? Reward { get; }
    public int DirtCount { get; }
    public int StoneCount { get; }
    public int IronOreCount { get; }

    /// <summary>
    /// The domain result's Kind becomes the message's Action. The constructor re-validates, so an
    /// inconsistent result, such as accepted with a rejection code, throws.
    /// </summary>
    public static TerrainActionResultMessage From(
        ProtocolVersion protocolVersion,
        TerrainActionResult result) =>
        new(protocolVersion, result.OperationId, result.Kind, result.Accepted, result.RejectionCode,
            result.Revision, result.Reward, result.DirtCount, result.StoneCount, result.IronOreCount);
}
