/*
 * Carries a request to set one container's access for a target character, guarded by the container
 * revision the sender expects.
 */
using System.Text.Json.Serialization;
namespace Quavenia.Protocol;
/// <summary>Exact homestead-owned container access transition request.</summary>
public sealed record SetContainerAccessRequest
{
    /// <summary>
    /// The homestead version gate runs first, so a bad version throws before any field check. Empty
    /// ids, an access value above 3 or a negative revision then throw. Because this is the JSON
    /// constructor, deserialized input gets the same checks.
    /// </summary>
    [JsonConstructor] public SetContainerAccessRequest(ProtocolVersion protocolVersion, Guid operationId, Guid targetCharacterId, Guid containerId, byte access, long expectedContainerRevision) { HomesteadRegionSnapshotMessage.RequireHomesteadProtocol(protocolVersion); if (operationId == Guid.Empty || targetCharacterId == Guid.Empty || containerId == Guid.Empty || access > 3 || expectedContainerRevision < 0) throw new ArgumentException("Container access fields are invalid."); ProtocolVersion = protocolVersion; OperationId=operationId; TargetCharacterId=targetCharacterId; ContainerId=containerId; Access=access; ExpectedContainerRevision=expectedContainerRevision; }
    public ProtocolVersion ProtocolVersion { get; } public Guid OperationId { get; } public Guid TargetCharacterId { get; } public Guid ContainerId { get; } public byte Access { get; } public long ExpectedContainerRevision { get; }
}
