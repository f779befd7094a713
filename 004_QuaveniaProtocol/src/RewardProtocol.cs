using System.Text.Json.Serialization;

namespace Quavenia.Protocol;

public sealed record RewardClaimRequest {
    [JsonConstructor]
    public RewardClaimRequest(ProtocolVersion protocolVersion, Guid runId) {
        RewardProtocol.Require(protocolVersion);
        if (runId == Guid.Empty) {
            throw new ArgumentException("Reward claim fields are invalid.");
        }
        ProtocolVersion = protocolVersion;
        RunId = runId;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid RunId { get; }
}

public sealed record RewardClaimResultMessage {
    [JsonConstructor]
    public RewardClaimResultMessage(ProtocolVersion protocolVersion, Guid runId,
        bool accepted, string? rejectionCode, IReadOnlyList<ClaimLineMessage> lines) {
        RewardProtocol.Require(protocolVersion);
        // Unlike the interest response, only null counts as no rejection code, and a present code
        // must be an ID. Rejected results carry no lines. There are at most 16 lines, each with an
        // ID-valid RewardId and Status, and an optional Reason that must be an ID when present.
        if (runId == Guid.Empty || lines is null || lines.Count > 16
            || accepted != (rejectionCode is null)
            || rejectionCode is not null && !RewardProtocol.IsId(rejectionCode)
            || !accepted && lines.Count > 0
            || lines.Any(l => !RewardProtocol.IsId(l.RewardId) || !RewardProtocol.IsId(l.Status)
                || l.Reason is not null && !RewardProtocol.IsId(l.Reason))) {
            throw new ArgumentException("Reward claim result fields are invalid.");
        }
        ProtocolVersion = protocolVersion;
        RunId = runId;
        Accepted = accepted;
        RejectionCode = rejectionCode;
        Lines = lines;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid RunId { get; }
    public bool Accepted { get; }
    public string? RejectionCode { get; }
    public IReadOnlyList<ClaimLineMessage> Lines { get; }
}
