/*
 * Tracks one peer's session liveness by heartbeat. The constructor checks its inputs and sets the
 * last heartbeat time to the creation time, with the sequence starting at 0. TryRecordHeartbeat
 * moves both values forward, and IsExpired measures the time since the last accepted heartbeat.
 */
namespace Quavenia.Domain;

public sealed class TransientSessionLease
{
    public TransientSessionLease(long peerId, SessionId sessionId, string correlationId, long createdAtMilliseconds)
    {
        if (peerId <= 0) throw new ArgumentOutOfRangeException(nameof(peerId), "A peer ID must be positive.");
        if (string.IsNullOrWhiteSpace(correlationId)) throw new ArgumentException("A correlation ID is required.", nameof(correlationId));
        if (createdAtMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(createdAtMilliseconds));
        ArgumentNullException.ThrowIfNull(sessionId);
        PeerId = peerId;
        SessionId = sessionId;
        CorrelationId = correlationId;
        LastHeartbeatAtMilliseconds = createdAtMilliseconds;
    }

    public long PeerId { get; }
    public SessionId SessionId { get; }
    public string CorrelationId { get; }
    public long LastHeartbeatAtMilliseconds { get; private set; }
    public long LastHeartbeatSequence { get; private set; }

    public bool TryRecordHeartbeat(long sequence, long nowMilliseconds)
    {
        // The sequence must strictly increase, so the first accepted value is at least 1. A
        // replayed or older sequence, or a clock that goes backwards, is refused and leaves the
        // state unchanged.
        if (sequence <= LastHeartbeatSequence || nowMilliseconds < LastHeartbeatAtMilliseconds) return false;
        LastHeartbeatSequence = sequence;
        LastHeartbeatAtMilliseconds = nowMilliseconds;
        return true;
    }

    public bool IsExpired(long nowMilliseconds, long timeoutMilliseconds)
    {
        if (timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
        // A current time earlier than the last heartbeat counts as not expired. For example, with
        // the last heartbeat at 1000 and a timeout of 500, the lease is expired from 1500 onwards.
        return nowMilliseconds >= LastHeartbeatAtMilliseconds
            && nowMilliseconds - LastHeartbeatAtMilliseconds >= timeoutMilliseconds;
    }
}
