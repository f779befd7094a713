/*
 * Carries the outcome of one party command and refuses inconsistent results when built. Accepted
 * must be true exactly when RejectionCode is null, so a rejection always names a code and an
 * acceptance never does.
 */
#nullable enable

using System;
using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;

public sealed record PartyCommandResultMessage
{
    [JsonConstructor]
    public PartyCommandResultMessage(
        ProtocolVersion protocolVersion,
        Guid operationId,
        PartyCommandKind kind,
        bool accepted,
        string? rejectionCode,
        bool isReplay)
    {
        PartyProtocol.RequireParty(protocolVersion);
        if (operationId == Guid.Empty
            || !Enum.IsDefined(kind)
            || accepted != (rejectionCode is null)
            || rejectionCode?.Length is <= 0 or > 48)
        {
            throw new ArgumentException("Party command result fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        Kind = kind;
        Accepted = accepted;
        RejectionCode = rejectionCode;
        IsReplay = isReplay;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public PartyCommandKind Kind { get; }
    public bool Accepted { get; }
    public string? RejectionCode { get; }
    public bool IsReplay { get; }
}
