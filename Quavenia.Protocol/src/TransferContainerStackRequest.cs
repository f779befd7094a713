/*
 * Defines a deposit or withdraw request that rejects out-of-range fields at construction. It also
 * defines a positional result record reporting acceptance, the rejection code, the container and
 * inventory revisions, the quantity and the final material counts.
 */
using System.Text.Json.Serialization; namespace Quavenia.Protocol;
/// <summary>Exact bounded container deposit/withdraw request.</summary>
public sealed record TransferContainerStackRequest
{
    /// <summary>
    /// The version gate runs first. Action must be 1 or 2, and the definition id must be non-null
    /// and 1 to 96 characters long. Content version must lie in 1 to 65535 and quantity in 1 to
    /// 9,999, so quantity 10000 or action 0 throws. Zero is allowed for the observed revision.
    /// </summary>
    [JsonConstructor] public TransferContainerStackRequest(ProtocolVersion protocolVersion, Guid operationId, Guid containerId, byte action, string definitionId, int contentVersion, int quantity, long observedContainerRevision) { HomesteadRegionSnapshotMessage.RequireHomesteadProtocol(protocolVersion); if (operationId==Guid.Empty||containerId==Guid.Empty||action is < 1 or > 2||definitionId is null||definitionId.Length is < 1 or > 96||contentVersion is < 1 or > ushort.MaxValue||quantity is < 1 or > 9_999||observedContainerRevision<0) throw new ArgumentException("Container transfer fields are invalid."); ProtocolVersion=protocolVersion; OperationId=operationId; ContainerId=containerId; Action=action; DefinitionId=definitionId; ContentVersion=contentVersion; Quantity=quantity; ObservedContainerRevision=observedContainerRevision; }
    /// <summary>
    /// ContentVersion stays an int, though the constructor bounds it to the ushort range.
    /// </summary>
    public ProtocolVersion ProtocolVersion { get; } public Guid OperationId { get; } public Guid ContainerId { get; } public byte Action { get; } public string DefinitionId { get; } public int ContentVersion { get; } public int Quantity { get; } public long ObservedContainerRevision { get; }
}
/// <summary>Accepted/rejected container command result with final material counts.</summary>
public sealed record ContainerCommandResultMessage(ProtocolVersion ProtocolVersion, Guid OperationId, bool Accepted, string RejectionCode, Guid ContainerId, long ContainerRevision, long InventoryRevision, int Quantity, int DirtCount = 0, int StoneCount = 0, int IronOreCount = 0);
