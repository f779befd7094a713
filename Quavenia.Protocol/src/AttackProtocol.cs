/*
 * Data records for an attack: the request names a kind and aim point under an operation id; the
 * result adds acceptance, rejection code and tick timings.
 */
namespace Quavenia.Protocol;

public sealed record AttackRequest(
    ProtocolVersion ProtocolVersion,
    Guid OperationId,
    string Kind,
    int AimX,
    int AimY)
{
    public const int MaximumBytes = 512;
}

public sealed record AttackResultMessage(
    ProtocolVersion ProtocolVersion,
    Guid OperationId,
    bool Accepted,
    string RejectionCode,
    string Kind,
    int AimX,
    int AimY,
    long StartTick,
    int WindupTicks,
    int ActiveTicks,
    int RecoveryTicks,
    bool Replay);
