/*
 * Reward-claim messages whose JSON constructors check every field before setting any property, so
 * a built or deserialized instance has already passed those checks. Require gates the protocol
 * version and IsId checks each code string. ClaimLineMessage has no checks of its own and is
 * checked only as a line of a result.
 */
using System.Text.Json.Serialization;

namespace Quavenia.Protocol;

public static class RewardProtocol {
    /// <summary>
    /// A const that refers to HandshakeProtocol, so changing RewardProtocolMinor there moves the
    /// gate Require enforces.
    /// </summary>
    public const int MinimumMinor = HandshakeProtocol.RewardProtocolMinor;
    public static void Require(ProtocolVersion version) {
        // Rejects null, any other major version, and minors below 21.
        if (version is null || version.Major != HandshakeProtocol.CurrentVersion.Major
            || version.Minor < MinimumMinor) {
            // The exception names no parameter, so callers cannot tell which part of the version
            // failed.
            throw new ArgumentException("Reward messages require protocol 1.21 or later.");
        }
    }

    /// <summary>
    /// True only for 1 to 64 characters of lowercase ASCII letters, digits or underscore; null or
    /// empty fails.
    /// </summary>
    internal static bool IsId(string? id) => id is { Length: > 0 and <= 64 }
        && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
}

/// <summary>One reward of a claimed run: what it was, what became of it, and why when it was held back.</summary>
public sealed record ClaimLineMessage(string RewardId, string Status, string? Reason);

public sealed record RewardClaimRequest {
    [JsonConstructor]
    public RewardClaimRequest(ProtocolVersion protocolVersion, Guid runId) {
        RewardProtocol.Require(protocolVersion);
        // A default Guid counts as a missing run, since Guid.Empty is the value JSON gives when
        // runId is absent.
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
        // Each `&&` binds tighter than `||`, so each is one rejection rule. For example, accepted
        // with a null code and 3 valid lines passes. Rejected with "expired" and no lines passes.
        // Rejected with any lines, accepted with a code, a 17th line, or a line whose Reason
        // breaks IsId all throw.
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
        // The list reference is kept as passed; this constructor makes no copy of it.
        Lines = lines;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid RunId { get; }
    public bool Accepted { get; }
    public string? RejectionCode { get; }
    public IReadOnlyList<ClaimLineMessage> Lines { get; }
}
