/*
 * Keeps up to Capacity terrain chunks under one lock, loading missing ones through a
 * caller-supplied factory and evicting by least recent access. Every lookup or load stamps its
 * entry with the next value of a counter, and capacity eviction takes the clean entry with the
 * smallest stamp. No eviction path removes a dirty chunk, so a cache full of dirty chunks refuses
 * new loads until their flags clear. The hit, load and eviction counters are read under the same
 * lock.
 */
namespace Quavenia.World;

public sealed class TerrainChunkCache
{
    private readonly Dictionary<ChunkKey, CacheEntry> _chunks = [];
    private readonly object _gate = new();
    /// <summary>
    /// The last recency stamp handed out. Only NextAccessSequence changes it.
    /// </summary>
    private long _accessSequence;
    private long _hits;
    private long _loads;
    private long _evictions;

    public TerrainChunkCache(int capacity)
    {
        if (capacity is < 1 or > 4_096)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        Capacity = capacity;
    }

    public int Capacity { get; }
    public long HitCount { get { lock (_gate) { return _hits; } } }
    public long LoadCount { get { lock (_gate) { return _loads; } } }
    public long EvictionCount { get { lock (_gate) { return _evictions; } } }
    public int Count { get { lock (_gate) { return _chunks.Count; } } }
    public int DirtyCount {
        get {
            lock (_gate) { return _chunks.Values.Count(entry => entry.Chunk.IsDirty); }
        }
    }
    public long EstimatedTileArrayBytes {
        // Counts three arrays per chunk of TileCount one-byte elements each (bool arrays use one
        // byte per element), ignoring object overhead.
        get { lock (_gate) { return (long)_chunks.Count * TerrainChunkCodec.TileCount * 3; } }
    }
    /// <summary>
    /// A copy, so it stays valid after the lock is released and does not track later changes.
    /// </summary>
    public IReadOnlyList<ChunkKey> Keys { get { lock (_gate) { return [.. _chunks.Keys]; } } }

    /// <summary>
    /// Refreshes recency like a hit but never loads and does not add to HitCount.
    /// </summary>
    public bool TryGet(ChunkKey key, out TerrainChunk? chunk)
    {
        lock (_gate)
        {
            if (_chunks.TryGetValue(key, out var entry))
            {
                entry.LastAccess = NextAccessSequence();
                chunk = entry.Chunk;
                return true;
            }

            chunk = null;
            return false;
        }
    }

    public bool TryGetOrLoad(
        ChunkKey key,
        Func<ChunkKey, TerrainChunk> factory,
        out TerrainChunk? chunk,
        out string? rejectionCode)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(factory);
        // The factory runs inside the lock, so concurrent requests for one key call it once, and
        // every other cache call waits meanwhile.
        lock (_gate)
        {
            if (_chunks.TryGetValue(key, out var hit))
            {
                _hits++;
                hit.LastAccess = NextAccessSequence();
                chunk = hit.Chunk;
                rejectionCode = null;
                return true;
            }

            if (_chunks.Count >= Capacity)
            {
                // Ties on the stamp fall back to ChunkX, then ChunkY, so the choice does not
                // depend on dictionary order.
                var victim = _chunks
                    .Where(pair => !pair.Value.Chunk.IsDirty)
                    .OrderBy(pair => pair.Value.LastAccess)
                    .ThenBy(pair => pair.Key.ChunkX)
                    .ThenBy(pair => pair.Key.ChunkY)
                    .FirstOrDefault();
                // With no clean entry, FirstOrDefault yields a default pair whose Value is null.
                if (victim.Value is null)
                {
                    chunk = null;
                    rejectionCode = "cache_full_dirty";
                    return false;
                }

                _chunks.Remove(victim.Key);
                _evictions++;
            }

            // The victim is removed before the factory runs. If the factory throws or returns the
            // wrong key, that entry stays evicted and nothing is added, though a wrong key is
            // still counted as a load.
            var loaded = factory(key);
            _loads++;
            if (loaded.Key != key)
            {
                throw new InvalidOperationException(
                    "Chunk factory returned a different chunk key.");
            }

            _chunks.Add(key, new CacheEntry(loaded, NextAccessSequence()));
            chunk = loaded;
            rejectionCode = null;
            return true;
        }
    }

    public bool TryEvict(ChunkKey key, out string? rejectionCode)
    {
        lock (_gate)
        {
            if (!_chunks.TryGetValue(key, out var entry))
            {
                rejectionCode = "chunk_not_loaded";
                return false;
            }

            if (entry.Chunk.IsDirty)
            {
                rejectionCode = "dirty_chunk_retained";
                return false;
            }

            _chunks.Remove(key);
            _evictions++;
            rejectionCode = null;
            return true;
        }
    }

    public int EvictOutside(IReadOnlySet<ChunkKey> retainedKeys)
    {
        ArgumentNullException.ThrowIfNull(retainedKeys);
        lock (_gate)
        {
            // ToArray collects the keys first because the dictionary cannot be changed while it is
            // being enumerated. Dirty chunks are kept even when outside retainedKeys.
            var victims = _chunks
                .Where(pair => !retainedKeys.Contains(pair.Key) && !pair.Value.Chunk.IsDirty)
                .Select(pair => pair.Key)
                .ToArray();
            foreach (var victim in victims)
            {
                _chunks.Remove(victim);
            }

            _evictions += victims.Length;
            return victims.Length;
        }
    }

    /// <summary>
    /// Callers hold _gate. At long.MaxValue, the entries are renumbered 1..n in their current
    /// order. With three entries they become 1, 2 and 3, and the call returns 5, so relative
    /// recency survives.
    /// </summary>
    private long NextAccessSequence()
    {
        if (_accessSequence == long.MaxValue)
        {
            var entries = _chunks.OrderBy(pair => pair.Value.LastAccess).ToArray();
            for (var index = 0; index < entries.Length; index++)
            {
                entries[index].Value.LastAccess = index + 1L;
            }

            _accessSequence = entries.Length + 1L;
        }

        return ++_accessSequence;
    }

    /// <summary>
    /// LastAccess is mutable and is only changed while _gate is held.
    /// </summary>
    private sealed class CacheEntry(TerrainChunk chunk, long lastAccess)
    {
        public TerrainChunk Chunk { get; } = chunk;
        public long LastAccess { get; set; } = lastAccess;
    }
}
