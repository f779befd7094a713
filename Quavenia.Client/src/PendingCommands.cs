using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>The client's in-flight command set (terms.md Core Terms: Command Operation,
/// Idempotency Ledger). Two kinds of guard, matching contracts/03 and the Strict Server Interpreter rule:
///
/// - One outstanding Container Action per container and item key and one outstanding Container Transfer per container,
///   decided locally because the item cannot have moved yet. This avoids a guaranteed stale-revision rejection and
///   64 rapid clicks spawning concurrent HTTP requests. The timeout releases a key whose result was lost.
/// - Work that targets an Entity allows multiple commands for the same Entity (several hits on one boar; probing with a repeated
///   interaction), but never two outstanding commands with the same Operation Id.
/// </summary>
public sealed class PendingCommands
{
    /// <summary>The release window. A result is normally far sooner; this only has to outlive an unreachable server.</summary>
    public const long TimeoutMilliseconds = 5000;
    /// <summary>
    /// One entry per key, holding the operation that claimed it and when it was sent, so timeouts
    /// and result matching share one table.
    /// </summary>
    private readonly Dictionary<string, (Guid Operation, long SentAt)> _byKey = [];
    /// <summary>How many keys are in flight, for the tests and the panel's working state.</summary>
    public int Count => _byKey.Count;
    /// <summary>True when <paramref name="key"/> has a live command. Expired entries are dropped first.</summary>
    public bool IsPending(string key, long now)
    {
        // Expiry runs on every query, so a key whose result never came is freed on the next check
        // once 5000 ms have passed, with no timer.
        Expire(now);
        return _byKey.ContainsKey(key);
    }
    /// <summary>Remembers <paramref name="operation"/> against <paramref name="key"/>. Refuses when the key is already in flight.</summary>
    public bool TryBegin(string key, Guid operation, long now)
    {
        if (IsPending(key, now)) return false;
        _byKey[key] = (operation, now);
        return true;
    }
    /// <summary>Releases the key for <paramref name="operation"/>. Returns the key it was held against, or null for a result the
    /// client never sent (a console command does not carry an operation id and is ignored by the caller).</summary>
    public string Resolve(Guid operation)
    {
        // This is a linear scan by operation. The first match is removed and returned at once,
        // which keeps the dictionary from being changed while it is enumerated.
        foreach (var (key, entry) in _byKey)
            if (entry.Operation == operation)
            {
                _byKey.Remove(key);
                return key;
            }
        return null;
    }
    /// <summary>Drops every in-flight key. Called when the session is lost: the result will never arrive, and holding the keys
    /// would stop the player acting the instant they are back in the world.</summary>
    public void Clear() => _byKey.Clear();
    private void Expire(long now)
    {
        // The keys are copied with ToArray before removal because a dictionary cannot be modified
        // during enumeration. An entry sent at 0 expires at now 5000, since the comparison uses
        // >=.
        foreach (var key in _byKey.Where(p => now - p.Value.SentAt >= TimeoutMilliseconds).Select(p => p.Key).ToArray())
            _byKey.Remove(key);
    }
}
