using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>
/// The client's side of the wire: every message travels as a <see cref="MessageEnvelope"/> whose message type is the
/// snake_case name of the payload's record (an <c>AttackRequest</c> goes as "attack_request"). Outgoing messages are
/// wrapped with the session's protocol version and the next sequence number; incoming envelopes go to the handler for
/// their type and to the oldest caller awaiting that type. Plain C#, so it is testable without Godot.
/// </summary>
public sealed class MessageRouter
{
    private readonly Dictionary<string, Action<string>> _handlers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Queue<Action<string>>> _waiters = new(StringComparer.Ordinal);
    private long _sequence;

    /// <summary>The version outgoing envelopes carry: the current one until the server selects one.</summary>
    public ProtocolVersion Version { get; set; } = HandshakeProtocol.CurrentVersion;

    /// <summary>The newest server tick this client has seen; outgoing envelopes report it.</summary>
    public long? ObservedServerTick { get; set; }

    public static string TypeName(Type type) =>
        string.Concat(type.Name.Select((c, i) => char.IsUpper(c) ? (i > 0 ? "_" : "") + char.ToLowerInvariant(c) : c.ToString()));

    public void On(string messageType, Action<string> handler) => _handlers[messageType] = handler;

    public void On<T>(Action<T> handler) => On(TypeName(typeof(T)), payload => handler(ProtocolCodec.Deserialize<T>(payload)));

    /// <summary>The next message of this type that arrives, whichever handler also takes it.</summary>
    public Task<T> Next<T>()
    {
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var type = TypeName(typeof(T));
        if (!_waiters.TryGetValue(type, out var queue)) _waiters[type] = queue = new();
        queue.Enqueue(payload =>
        {
            try { next.TrySetResult(ProtocolCodec.Deserialize<T>(payload)); }
            catch (Exception error) { next.TrySetException(error); }
        });
        return next.Task;
    }

    public string Wrap<T>(T message) => Wrap(TypeName(typeof(T)), ProtocolCodec.Serialize(message));

    public string Wrap(string messageType, string payload) => ProtocolCodec.SerializeEnvelope(
        new MessageEnvelope(Version, messageType, Guid.NewGuid(), ++_sequence, ObservedServerTick, payload));

    /// <summary>Hands one received envelope on; false when nothing takes its type.</summary>
    public bool Dispatch(string json)
    {
        var envelope = ProtocolCodec.DeserializeEnvelope(json);
        if (envelope.ObservedServerTick is { } tick && tick > (ObservedServerTick ?? 0)) ObservedServerTick = tick;
        var waited = _waiters.TryGetValue(envelope.MessageType, out var queue) && queue.Count > 0;
        if (waited) queue!.Dequeue()(envelope.Payload);
        if (!_handlers.TryGetValue(envelope.MessageType, out var handler)) return waited;
        handler(envelope.Payload);
        return true;
    }
}
