using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavenia.Client;

// Player commands remembered until the realm says what they did. A command is a
// remote procedure call with no receipt, so an intent sent as a connection drops
// dies with it and the player's verb is lost silently. The outbox keeps a bounded
// list of intents carrying operation ids: anything not yet resolved is handed back
// for replay when the session returns, and entries past the age limit are dropped.
public sealed class CommandOutbox
{
    public const int Capacity = 64;
    public const long MaximumAgeMilliseconds = 120_000;

    public sealed record Entry(Guid OperationId, string Rpc, string Payload, long SentAt, int Attempts);

    private readonly List<Entry> _entries = new();
    public int Count => _entries.Count;
    public IReadOnlyList<Entry> Entries => _entries;

    public void Record(Guid operationId, string rpc, string payload, long now)
    {
        // An empty id or one already held is ignored, so a retried send never duplicates an entry.
        if (operationId == Guid.Empty || _entries.Any(e => e.OperationId == operationId)) return;
        // At 64 entries the oldest is dropped to make room, so a full outbox loses its oldest
        // unresolved command.
        if (_entries.Count >= Capacity) _entries.RemoveAt(0);
        _entries.Add(new Entry(operationId, rpc, payload, now, 1));
    }

    public bool Resolve(Guid operationId) => _entries.RemoveAll(e => e.OperationId == operationId) > 0;

    public (IReadOnlyList<Entry> Entries, int Expired) TakeForReplay(long now)
    {
        // Entries older than 120000 ms are dropped before replay, and every survivor counts one
        // more attempt.
        var expired = _entries.RemoveAll(e => now - e.SentAt > MaximumAgeMilliseconds);
        for (var i = 0; i < _entries.Count; i++)
            _entries[i] = _entries[i] with { Attempts = _entries[i].Attempts + 1 };
        // The copy lets the caller replay while Resolve removes entries from the live list.
        return (_entries.ToArray(), expired);
    }

    public void Clear() => _entries.Clear();
}
