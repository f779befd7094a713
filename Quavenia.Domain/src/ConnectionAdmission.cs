namespace Quavenia.Domain;

/// <summary>
/// Admission to the game port: a cap on how many unfinished
/// connections one address may hold, and a deadline on hello.
/// </summary>
public sealed class ConnectionAdmission
{
    /// <summary>
    /// Keyed by connection, holding its address key and the time it was admitted.
    /// </summary>
    readonly Dictionary<long, (string, long)> _peers = [];

    public ConnectionAdmission(
        int maximumPerAddress = 4,
        long helloTimeoutMilliseconds = 10_000)
    {
        // Zero would refuse every connection and a non-positive timeout would expire all at once,
        // so both must be positive.
        if (maximumPerAddress <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(maximumPerAddress));
        MaximumPerAddress = maximumPerAddress;
        if (helloTimeoutMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(helloTimeoutMilliseconds));
        HelloTimeoutMilliseconds = helloTimeoutMilliseconds;
    }

    public int MaximumPerAddress { get; }

    public long HelloTimeoutMilliseconds { get; }

    /// <summary>
    /// Admits an unfinished connection unless its address already
    /// holds the maximum.  A connection already known is admitted
    /// again only from the same address; a refused one gets no entry.
    /// </summary>
    public bool TryAdmit(long peer, string address, long now)
    {
        // Blank addresses share one "unknown" bucket, so together they are capped like a single
        // address.
        var key = string.IsNullOrWhiteSpace(address) ? "unknown" : address;
        // A repeat admit never counts twice and never refreshes the admission time.
        if (_peers.TryGetValue(peer, out var already))
            return already.Item1 == key;
        // Counting scans every entry, so the cost grows with all pending connections.
        if (_peers.Values.Count(p => p.Item1 == key)
            >= MaximumPerAddress)
            return false;
        _peers[peer] = (key, now);
        return true;
    }

    /// <summary>Forgets a connection's pending entry.</summary>
    public void Release(long peer) => _peers.Remove(peer);

    /// <summary>
    /// Matches the stored key, so blank addresses are counted only by asking for "unknown".
    /// </summary>
    public int Count(string address) =>
        _peers.Values.Count(p => p.Item1 == address);

    /// <summary>Connections that said nothing before the deadline.</summary>
    public IReadOnlyList<long> Expired(
        IEnumerable<long> pending, long now) =>
        pending.Where(p =>
            _peers.TryGetValue(p, out var entry)
            && now - entry.Item2 >= HelloTimeoutMilliseconds).ToArray();
}
