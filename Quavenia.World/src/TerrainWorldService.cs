/*
 * Keeps the authoritative terrain state for one world scope and arbitrates each session's terrain
 * edits against it. Sessions are registered with a starting inventory and then move through
 * UpdateInterest and ExecuteAction. UpdateInterest loads a 3 by 3 block of chunks around a center
 * near the player and records those keys. ExecuteAction mines or places a tile, but only inside
 * that recorded interest. Chunks come from the generator, overlaid with any snapshot the optional
 * persistence returns, and are kept in a bounded chunk cache. Each action result is remembered by
 * session and operation ID together with a SHA-256 fingerprint, so a retry replays the result
 * instead of reapplying the edit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Quavenia.World;

public sealed class TerrainWorldService
{
    /// <summary>
    /// The only radius UpdateInterest accepts. With radius 1 the square is 3 by 3, which is the
    /// nine chunks of MaximumInterestChunks.
    /// </summary>
    public const int DefaultInterestRadiusChunks = 1;
    /// <summary>
    /// How many chunks, on each axis, a requested interest center may sit from the chunk that holds
    /// the player's authoritative position.
    /// </summary>
    public const int MaximumInterestCenterLeadChunks = 1;
    public const int DefaultChunkCacheCapacity = 32;
    public const int MaximumInterestChunks = 9;
    /// <summary>
    /// Range in tiles from the eye point to a target tile's centre; IsWithinInteractionRange turns
    /// it into 96 pixels.
    /// </summary>
    public const int MaximumActionRangeTiles = 6;
    /// <summary>
    /// Minimum gap between two successful actions of one session, measured with the caller-supplied
    /// clock.
    /// </summary>
    public const int MinimumActionIntervalMilliseconds = 100;
    public const int DefaultStartingDirt = 10;
    /// <summary>
    /// Upper bound for each material count. Registration, inventory updates and mining rewards all
    /// keep counts within 0 to 9999.
    /// </summary>
    public const int MaximumInventoryPerMaterial = 9999;
    /// <summary>
    /// Size of the window of remembered action results; StoreResult evicts the oldest entries once
    /// this size is reached.
    /// </summary>
    public const int MaximumRememberedOperations = 4096;

    /// <summary>
    /// Tile width and height of a chunk, and also the row stride when indexing a copied foreground
    /// array as localY * 64 + localX.
    /// </summary>
    private const int ChunkSizeTiles = 64;
    /// <summary>
    /// Movement positions arrive in micro-pixels, so one pixel is a million units.
    /// </summary>
    private const decimal MicroPixelsPerPixel = 1_000_000m;
    private const decimal TileSizePixels = 16m;
    private const decimal TileCenterPixels = 8m;
    /// <summary>
    /// Added to the player's Y pixel position to get the eye point that action range is measured
    /// from.
    /// </summary>
    private const decimal HeadEyeHeightPixels = 14m;
    /// <summary>
    /// Pickaxe power assumed for generator v2 staging when held items are not required.
    /// </summary>
    private const int StarterPickaxePower = 1;

    /// <summary>
    /// Guards the sessions, the remembered results and their eviction queue, and the chunk cache
    /// calls made by every public method that takes it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, TerrainSessionState> _sessions = new(
        StringComparer.Ordinal);
    /// <summary>
    /// Remembered outcome for each session and operation ID, paired with the fingerprint of the
    /// command that produced it.
    /// </summary>
    private readonly Dictionary<(string SessionId, Guid OperationId), StoredActionResult>
        _resultsByOperation = new();
    /// <summary>
    /// Insertion order of remembered keys, used by StoreResult to evict the oldest first.
    /// </summary>
    private readonly Queue<(string SessionId, Guid OperationId)> _operationOrder = new();
    private readonly WorldGenerator _generator;
    private readonly GeneratedChunkFactory _chunkFactory;
    private readonly ITerrainPersistence? _persistence;
    private readonly HomesteadWorldService? _homestead;
    /// <summary>
    /// The generated snapshot of each chunk before any durable edit. It is handed to persistence as
    /// the baseline of each committed action.
    /// </summary>
    private readonly ConcurrentDictionary<ChunkKey, TerrainChunkSnapshot> _baselines = new();

    /// <summary>
    /// Builds a generator for the scope and a fresh chunk cache of the given capacity. Persistence
    /// and homestead arbitration are both optional; without them, durable lookup, durable commit
    /// and claim checks are skipped.
    /// </summary>
    public TerrainWorldService(
        WorldScope scope,
        int chunkCacheCapacity = DefaultChunkCacheCapacity,
        ITerrainPersistence? persistence = null,
        HomesteadWorldService? homestead = null)
    {
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _generator = new WorldGenerator(scope);
        ChunkCache = new TerrainChunkCache(chunkCacheCapacity);
        _chunkFactory = new GeneratedChunkFactory(_generator);
        _persistence = persistence;
        _homestead = homestead;
    }

    public WorldScope Scope { get; }
    public TerrainChunkCache ChunkCache { get; }
    /// <summary>
    /// When true, mining adds nothing to the session counts, and the persistence commit is told
    /// that a mine action drops its reward.
    /// </summary>
    public bool DropMiningRewards { get; init; }
    /// <summary>
    /// When true, mining power and the placed material are read from the session's held item
    /// instead of the starter defaults.
    /// </summary>
    public bool RequireHeldItems { get; init; }

    /// <summary>
    /// Replaces the held item of a registered session and returns false for an unknown session. A
    /// null heldItem throws before the lock is taken.
    /// </summary>
    public bool UpdateSessionHeldItem(string sessionId, string heldItem)
    {
        ArgumentNullException.ThrowIfNull(heldItem);
        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionId, out var session)) return false;
            session.HeldItem = heldItem;
            return true;
        }
    }

    /// <summary>Authoritative solidity of a tile in the generated world.</summary>
    public bool IsSolidTile(long tileX, long tileY)
    {
        var tile = new WorldTileCoordinate(tileX, tileY);
        var key = new ChunkKey(Scope, tile.Chunk.X, tile.Chunk.Y);
        lock (_gate)
        {
            // A cached entry is used as it is; only a miss triggers the overlaying load below.
            if (!ChunkCache.TryGet(key, out var cached) || cached is null)
            {
                // Load it the same way a client would, overlaid with any durable
                // world edits, so the answer matches what players stand on.
                if (!ChunkCache.TryGetOrLoad(
                        key,
                        LoadChunk,
                        out cached,
                        out _))
                {
                    // If the chunk cannot be loaded, the answer falls back to the raw generator
                    // tile, which carries no durable edits.
                    return _generator.Generate(tile).Foreground != TerrainTileKind.Air;
                }
            }
            // Any foreground kind other than Air counts as solid.
            return cached.GetForeground(tile.LocalX, tile.LocalY) != TerrainTileKind.Air;
        }
    }

    /// <summary>
    /// Counts remembered results across every session, bounded by MaximumRememberedOperations.
    /// </summary>
    public int RememberedOperationCount
    {
        get { lock (_gate) return _resultsByOperation.Count; }
    }

    /// <summary>
    /// Validates the ID length and the starting counts before locking, then adds a session with no
    /// interest and no prior action. Registering an ID twice throws rather than resetting the
    /// existing inventory. A default characterId opts the session out of durable lookup and commit
    /// in ExecuteAction.
    /// </summary>
    public void RegisterSession(
        string sessionId,
        int startingDirt = DefaultStartingDirt,
        bool hasPickaxe = true,
        Guid characterId = default,
        int startingStone = 0,
        int startingIronOre = 0)
    {
        // Whitespace-only IDs count as empty, and 64 characters is the longest ID accepted.
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 64)
        {
            throw new ArgumentException(
                "Session ID must contain 1 to 64 characters.",
                nameof(sessionId));
        }
        if (startingDirt is < 0 or > MaximumInventoryPerMaterial)
        {
            throw new ArgumentOutOfRangeException(nameof(startingDirt));
        }
        if (startingStone is < 0 or > MaximumInventoryPerMaterial
            || startingIronOre is < 0 or > MaximumInventoryPerMaterial)
        {
            throw new ArgumentOutOfRangeException(nameof(startingStone));
        }

        lock (_gate)
        {
            if (!_sessions.TryAdd(
                    sessionId,
                    new TerrainSessionState(
                        startingDirt,
                        startingStone,
                        startingIronOre,
                        hasPickaxe,
                        characterId)))
            {
                throw new InvalidOperationException(
                    "Terrain session is already registered.");
            }
        }
    }

    /// <summary>
    /// Drops a session together with every remembered result keyed by its ID, then rebuilds the
    /// eviction queue without those keys. When the ID is not registered it returns false and leaves
    /// remembered results untouched.
    /// </summary>
    public bool RemoveSession(string sessionId)
    {
        ArgumentNullException.ThrowIfNull(sessionId);
        lock (_gate)
        {
            if (!_sessions.Remove(sessionId)) return false;

            // Operation keys are scoped by session. A removed-then-reused session
            // ID must not receive remembered actions from its previous owner.
            var staleKeys = _resultsByOperation.Keys
                .Where(key => string.Equals(key.SessionId, sessionId, StringComparison.Ordinal))
                .ToArray();
            foreach (var staleKey in staleKeys)
            {
                _resultsByOperation.Remove(staleKey);
            }
            // A queue cannot remove by key, so the kept keys are copied out, the queue is cleared,
            // and the kept keys are re-enqueued in their original order.
            if (_operationOrder.Count > 0)
            {
                var retained = _operationOrder
                    .Where(key => !string.Equals(key.SessionId, sessionId, StringComparison.Ordinal))
                    .ToArray();
                _operationOrder.Clear();
                foreach (var key in retained) _operationOrder.Enqueue(key);
            }
            return true;
        }
    }

    /// <summary>
    /// Overwrites all three counts at once after the range checks. Nothing changes for an unknown
    /// session, which returns false.
    /// </summary>
    public bool UpdateSessionInventory(
        string sessionId,
        int dirtCount,
        int stoneCount,
        int ironOreCount)
    {
        if (dirtCount is < 0 or > MaximumInventoryPerMaterial
            || stoneCount is < 0 or > MaximumInventoryPerMaterial
            || ironOreCount is < 0 or > MaximumInventoryPerMaterial)
        {
            throw new ArgumentOutOfRangeException(nameof(dirtCount));
        }

        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionId, out var session)) return false;
            session.DirtCount = dirtCount;
            session.StoneCount = stoneCount;
            session.IronOreCount = ironOreCount;
            return true;
        }
    }

    /// <summary>
    /// A rejection returns a reason code with no snapshots and leaves the session's previous
    /// interest unchanged. On success the nine chunk keys replace the session's interest, and the
    /// caller receives a snapshot of each chunk, ordered by Y offset and then X offset from (-1,
    /// -1) to (1, 1).
    /// </summary>
    public TerrainInterestUpdate UpdateInterest(
        string sessionId,
        long authoritativeXMicroPixels,
        long authoritativeYMicroPixels,
        ChunkCoordinate requestedCenter,
        int radiusChunks = DefaultInterestRadiusChunks)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                return RejectInterest("session_missing", requestedCenter, radiusChunks);
            }
            // Only radius 1 is served, so the 3 by 3 loop below never exceeds the nine-slot lists.
            if (radiusChunks != DefaultInterestRadiusChunks)
            {
                return RejectInterest("interest_radius_invalid", requestedCenter, radiusChunks);
            }
            WorldTileCoordinate authoritativeTile;
            try
            {
                authoritativeTile = WorldTileCoordinate.FromMovementPosition(
                    authoritativeXMicroPixels,
                    authoritativeYMicroPixels);
                // The key is discarded. Building it lets any ArgumentOutOfRangeException its
                // constructor raises for the requested center be reported as an out-of-range
                // coordinate before any chunk is loaded.
                _ = new ChunkKey(Scope, requestedCenter.X, requestedCenter.Y);
            }
            catch (ArgumentOutOfRangeException)
            {
                return RejectInterest(
                    "interest_coordinate_out_of_range",
                    requestedCenter,
                    radiusChunks);
            }
            var authoritativeChunk = authoritativeTile.Chunk;
            // Casting to decimal keeps the subtraction from overflowing at extreme long
            // coordinates. Example: a player in chunk (5, -2) may ask for center (6, -1), but (7,
            // -2) is two chunks away on X and is rejected.
            if (Math.Abs((decimal)requestedCenter.X - authoritativeChunk.X) > TerrainWorldService.MaximumInterestCenterLeadChunks
                || Math.Abs((decimal)requestedCenter.Y - authoritativeChunk.Y) > TerrainWorldService.MaximumInterestCenterLeadChunks)
            {
                return RejectInterest("interest_center_too_far", requestedCenter, radiusChunks);
            }

            var resolvedKeys = new List<ChunkKey>(MaximumInterestChunks);
            var snapshots = new List<TerrainChunkSnapshot>(MaximumInterestChunks);
            try
            {
                for (var yOffset = -radiusChunks; yOffset <= radiusChunks; yOffset++)
                {
                    for (var xOffset = -radiusChunks; xOffset <= radiusChunks; xOffset++)
                    {
                        var coordinate = requestedCenter.Offset(xOffset, yOffset);
                        var key = new ChunkKey(Scope, coordinate.X, coordinate.Y);
                        // A load failure on any of the nine chunks rejects the whole update.
                        // Snapshots gathered so far are discarded, and the session keeps its old
                        // interest.
                        if (!ChunkCache.TryGetOrLoad(
                                key,
                                LoadChunk,
                                out var chunk,
                                out var failureReason))
                        {
                            return RejectInterest(
                                failureReason ?? "chunk_cache_unavailable",
                                requestedCenter,
                                radiusChunks);
                        }
                        resolvedKeys.Add(key);
                        snapshots.Add(chunk.CreateSnapshot());
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // Offsetting a center near the coordinate limits can leave the valid chunk range
                // or overflow; both cases map to the same rejection code.
                return RejectInterest(
                    "interest_coordinate_out_of_range",
                    requestedCenter,
                    radiusChunks);
            }
            catch (OverflowException)
            {
                return RejectInterest(
                    "interest_coordinate_out_of_range",
                    requestedCenter,
                    radiusChunks);
            }

            // Interest is recorded only after all nine chunks have loaded, so a session's keys are
            // either the initial empty set or a full square.
            session.InterestCenter = requestedCenter;
            session.InterestKeys = resolvedKeys.ToHashSet();
            return new TerrainInterestUpdate(
                true,
                null,
                requestedCenter,
                radiusChunks,
                snapshots);
        }
    }

    /// <summary>
    /// Runs one terrain edit through a fixed chain of checks: in-memory replay, session and request
    /// validity, durable replay, interest, range, chunk revision, protection, claim permission,
    /// cooldown, and then the rules for each kind. Most rejections are remembered, so a retry with
    /// the same payload gets the same answer. State changes only at the end, in the chunk, the
    /// inventory counts, the cooldown timestamp and the remembered result, and a committed delta is
    /// returned only then.
    /// </summary>
    public TerrainActionExecution ExecuteAction(
        string sessionId,
        long authoritativeXMicroPixels,
        long authoritativeYMicroPixels,
        TerrainActionCommand command,
        long nowMilliseconds,
        Func<WorldTileCoordinate, bool>? isOccupiedByActor = null)
    {
        ArgumentNullException.ThrowIfNull(command);

        lock (_gate)
        {
            var operationKey = (sessionId, command.OperationId);
            var fingerprint = Fingerprint(command);
            // A remembered hit is answered even before the session check, so a retry of a settled
            // operation replays its result. A different payload under the same ID is rejected with
            // the remembered revision and is not stored itself, so the original entry stays.
            if (command.OperationId != Guid.Empty
                && _resultsByOperation.TryGetValue(operationKey, out var remembered))
            {
                return string.Equals(
                    remembered.Fingerprint,
                    fingerprint,
                    StringComparison.Ordinal)
                    ? new TerrainActionExecution(remembered.Result, null, true)
                    : new TerrainActionExecution(
                        RejectAction(
                            command,
                            "operation_payload_mismatch",
                            remembered.Result.Revision,
                            null,
                            null),
                        null,
                        false);
            }

            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                // Rejected without session inventory, so every count in this result is zero.
                return CacheResult(operationKey, command, RejectAction(
                    command,
                    "session_missing",
                    0,
                    null,
                    null));
            }
            // An empty operation ID cannot key a replay, so this rejection is returned without
            // being remembered.
            if (command.OperationId == Guid.Empty)
            {
                return new TerrainActionExecution(
                    RejectAction(command, "operation_id_invalid", 0, session, null),
                    null,
                    false);
            }
            // Enum.IsDefined rejects numeric kind values that have no declared member.
            if (command.ObservedRevision < 0
                || !Enum.IsDefined(command.Kind))
            {
                return CacheResult(
                    operationKey,
                    command,
                    RejectAction(command, "request_invalid", 0, session, null));
            }
            // A negative clock value is rejected before it can reach the cooldown arithmetic.
            if (nowMilliseconds < 0)
            {
                return CacheResult(
                    operationKey,
                    command,
                    RejectAction(command, "request_invalid", 0, session, null));
            }

            // Durable lookup needs a character. Sessions registered with an empty character ID
            // rely only on the in-memory window.
            if (_persistence is not null
                && session.CharacterId != Guid.Empty)
            {
                var lookupStatus = _persistence.LookupOperation(
                    session.CharacterId,
                    command.OperationId,
                    fingerprint,
                    out var durableResult);
                // Persistence holds this operation ID with a different fingerprint. Its revision
                // is reported if there is one, and nothing is remembered.
                if (lookupStatus == DurableOperationLookupStatus.PayloadMismatch)
                {
                    return new TerrainActionExecution(
                        RejectAction(
                            command,
                            "operation_payload_mismatch",
                            durableResult?.Revision ?? 0,
                            session,
                            null),
                        null,
                        false);
                }
                // A durable replay is copied into the in-memory window, so later retries are
                // answered without reaching persistence.
                if (lookupStatus == DurableOperationLookupStatus.Replayed
                    && durableResult is not null)
                {
                    StoreResult(operationKey, fingerprint, durableResult);
                    return new TerrainActionExecution(durableResult, null, true);
                }
            }

            var key = new ChunkKey(
                Scope,
                command.Target.Chunk.X,
                command.Target.Chunk.Y);
            // Only chunks from the session's last successful UpdateInterest may be edited, and a
            // session that never updated its interest has none.
            if (!session.InterestKeys.Contains(key))
            {
                return CacheResult(
                    operationKey,
                    command,
                    RejectAction(command, "out_of_interest", 0, session, null));
            }

            if (!IsWithinInteractionRange(
                    command.Target,
                    authoritativeXMicroPixels,
                    authoritativeYMicroPixels))
            {
                return CacheResult(
                    operationKey,
                    command,
                    RejectAction(command, "out_of_range", 0, session, null));
            }

            // The chunk is usually cached from the interest update. If it was evicted, it is
            // reloaded with durable edits, and any failure reason from the cache becomes the
            // rejection code.
            if (!ChunkCache.TryGetOrLoad(
                       key,
                       LoadChunk,
                       out var chunk,
                       out var failureReason)
                || chunk is null)
            {
                return CacheResult(
                    operationKey,
                    command,
                    RejectAction(command, failureReason ?? "chunk_not_loaded", 0, session, null));
            }

            var localX = command.Target.LocalX;
            var localY = command.Target.LocalY;
            // The client must have seen exactly the current chunk revision. Example: a client that
            // observed 7 while the chunk is at 8 is rejected with revision 8.
            var revision = chunk.Revision;
            if (command.ObservedRevision != revision)
            {
                return CacheResult(
                    operationKey,
                    command,
                    RejectAction(command, "revision_conflict", revision, session, null));
            }
            // Protected tiles are refused before claim arbitration runs.
            if (chunk.IsProtected(localX, localY))
            {
                return CacheResult(
                    operationKey,
                    command,
                    RejectAction(command, "terrain_protected", revision, session, null));
            }
            // Arbitrate before the cooldown check: a rejected edit must not have
            // consumed the player's cadence.
            if (_homestead is not null)
            {
                var permission = _homestead.AuthorizeTerrain(
                    session.CharacterId,
                    command.Target,
                    ClaimAction.EditTerrain,
                    command.ObservedClaimId,
                    command.ObservedPermissionRevision,
                    command.ObservedProtectionRevision);
                if (!permission.Allowed)
                {
                    return CacheResult(
                        operationKey,
                        command,
                        RejectAction(
                            command,
                            permission.RejectionCode ?? "claim_permission_denied",
                            revision,
                            session,
                            null));
                }
            }
            // LastActionMilliseconds starts at -1, so a first action never waits. Example: with
            // the last success at 1000, a request at 1050 gives 50 < 100 and is rejected, while
            // 1100 gives 100 and passes. Only successful actions move the timestamp.
            if (session.LastActionMilliseconds >= 0
                && nowMilliseconds - session.LastActionMilliseconds
                    < MinimumActionIntervalMilliseconds)
            {
                return CacheResult(
                    operationKey,
                    command,
                    RejectAction(command, "action_cooldown", revision, session, null));
            }
            // Stops here because nextRevision = revision + 1 would overflow.
            if (revision == long.MaxValue)
            {
                return CacheResult(
                    operationKey,
                    command,
                    RejectAction(command, "revision_exhausted", revision, session, null));
            }

            // Counts are copied into locals and written back to the session only after the edit
            // commits, so any later rejection leaves the inventory as it was.
            var existingForeground = chunk.GetForeground(localX, localY);
            var existingBackground = chunk.GetBackground(localX, localY);
            TerrainTileKind? reward = null;
            var dirtCount = session.DirtCount;
            var stoneCount = session.StoneCount;
            var ironOreCount = session.IronOreCount;
            TerrainTileKind proposedForeground;
            switch (command.Kind)
            {
                case TerrainActionKind.Mine:
                    // Mining is refused without the pickaxe flag, and also when held items are
                    // required and the held item has no pickaxe power.
                    if (!session.HasPickaxe
                        || (RequireHeldItems
                            && HutContent.PickaxePower(session.HeldItem) <= 0))
                    {
                        return CacheResult(
                            operationKey,
                            command,
                            RejectAction(command, "tool_required", revision, session, null));
                    }
                    if (!TerrainTileRules.IsMineable(existingForeground))
                    {
                        return CacheResult(
                            operationKey,
                            command,
                            RejectAction(command, "nothing_to_mine", revision, session, null));
                    }
                    // Generator v2 blocks are staged: a tile will not break until the
                    // held pickaxe reaches its required power. v1 chunks have none of this.
                    if (Scope.GeneratorVersion >= 2
                        && (RequireHeldItems
                            ? HutContent.PickaxePower(session.HeldItem)
                            : StarterPickaxePower)
                            < TerrainBlocks.Get(existingForeground).RequiredPickaxePower)
                    {
                        // Example: with held items not required the power is 1, so a block whose
                        // required power is 2 returns pickaxe_too_weak. In v1 scopes this check is
                        // skipped entirely.
                        return CacheResult(
                            operationKey,
                            command,
                            RejectAction(command, "pickaxe_too_weak", revision, session, null));
                    }

                    // The reward may be null or a kind other than the three counted materials. In
                    // that case the tile is still mined and no count changes.
                    reward = TerrainTileRules.MiningReward(existingForeground);
                    // The or-patterns bind to reward, so this reads: rewards are not dropped, and
                    // reward is Dirt, Stone or IronOre.
                    var deliversDrop =
                        !DropMiningRewards
                        && reward is TerrainTileKind.Dirt or TerrainTileKind.Stone
                            or TerrainTileKind.IronOre;
                    // Delivery adds one unit. A count already at 9999 turns the whole mine into
                    // inventory_full, and the tile stays in place.
                    if (deliversDrop && !TryAddMaterial(
                            ref dirtCount,
                            ref stoneCount,
                            ref ironOreCount,
                            reward.Value,
                            1))
                    {
                        return CacheResult(
                            operationKey,
                            command,
                            RejectAction(command, "inventory_full", revision, session, null));
                    }
                    proposedForeground = TerrainTileKind.Air;
                    break;
                case TerrainActionKind.PlaceDirt:
                    // The material is chosen by the held item. A block the character
                    // does not hold cannot be placed — the wire only carries the action.
                    var placed = RequireHeldItems
                        ? TerrainBlocks.FromItem(session.HeldItem)
                        : TerrainTileKind.Dirt;
                    // Checks run in this order: the tile must be empty, then free of actors, then
                    // the held material must be valid and available. So an occupied tile reports
                    // tile_occupied even when the item is also missing.
                    if (existingForeground != TerrainTileKind.Air)
                    {
                        return CacheResult(
                            operationKey,
                            command,
                            RejectAction(command, "tile_occupied", revision, session, null));
                    }
                    // The optional callback lets the caller refuse a tile it reports as occupied;
                    // a null callback skips the actor check.
                    if (isOccupiedByActor?.Invoke(command.Target) is true)
                    {
                        return CacheResult(
                            operationKey,
                            command,
                            RejectAction(command, "actor_occupied", revision, session, null));
                    }
                    // A held item with no block kind gives null. Blocks other than Dirt can be
                    // placed only in generator v2 and later scopes.
                    if (placed is null
                        || (placed != TerrainTileKind.Dirt && Scope.GeneratorVersion < 2))
                    {
                        return CacheResult(
                            operationKey,
                            command,
                            RejectAction(command, "item_not_held", revision, session, null));
                    }
                    // Dirt is the only placed kind drawn from the counts tracked here, so this
                    // check and the decrement below apply to it alone.
                    if (placed == TerrainTileKind.Dirt && session.DirtCount <= 0)
                    {
                        return CacheResult(
                            operationKey,
                            command,
                            RejectAction(
                                command,
                                "insufficient_material",
                                revision,
                                session,
                                null));
                    }
                    if (placed == TerrainTileKind.Dirt)
                    {
                        dirtCount--;
                    }
                    proposedForeground = placed.Value;
                    break;
                // Reached only by defined kinds that have no case here, since undefined values
                // were rejected earlier.
                default:
                    return CacheResult(
                        operationKey,
                        command,
                        RejectAction(command, "request_invalid", revision, session, null));
            }
            // The delta records the before and after revisions, the tile's new foreground with its
            // unchanged background, and the operation and session that caused it.
            var nextRevision = revision + 1;
            var committed = new TerrainChunkDelta(
                key,
                revision,
                nextRevision,
                localX,
                localY,
                proposedForeground,
                existingBackground,
                command.OperationId,
                sessionId);
            // The success result carries the counts as they will be after the edit, not the
            // session's current values.
            var result = new TerrainActionResult(
                command.OperationId,
                command.Kind,
                true,
                null,
                nextRevision,
                reward,
                dirtCount,
                stoneCount,
                ironOreCount);

            // The durable commit runs before the in-memory chunk changes, so a rejected or
            // replayed commit never leaves the cached chunk holding the proposed tile.
            var persisted = _persistence is not null && session.CharacterId != Guid.Empty;
            if (persisted)
            {
                // The proposed snapshot is the current chunk with only the target cell replaced.
                // The index localY * 64 + localX selects that cell; for example, local (3, 2) is
                // index 131.
                var proposedSnapshotForeground = chunk.CopyForeground();
                proposedSnapshotForeground[
                    localY * ChunkSizeTiles + localX] =
                    (byte)proposedForeground;
                var proposedSnapshot = new TerrainChunkSnapshot(
                    key,
                    nextRevision,
                    proposedSnapshotForeground,
                    chunk.CopyBackground(),
                    null);
                // The generated chunk before any durable edit, regenerated if no load has recorded
                // it yet.
                var baseline = BaselineSnapshot(key);
                TerrainActionCommitOutcome outcome;
                try
                {
                    outcome = _persistence.CommitTerrainAction(
                        new DurableTerrainAction(
                            session.CharacterId,
                            fingerprint,
                            sessionId,
                            command,
                            baseline,
                            proposedSnapshot,
                            committed,
                            result,
                            DropMiningRewards
                            && command.Kind == TerrainActionKind.Mine));
                }
                catch (TerrainRevisionConflictException conflict)
                {
                    // Persistence holds a newer revision. The cached chunk is brought up to it
                    // when a snapshot is available, and the client is told the authoritative
                    // revision.
                    var authoritativeSnapshot = _persistence.LoadChunk(key);
                    if (authoritativeSnapshot is not null)
                    {
                        chunk.InstallSnapshot(authoritativeSnapshot);
                    }
                    return CacheResult(
                        operationKey,
                        command,
                        RejectAction(
                            command,
                            "revision_conflict",
                            conflict.AuthoritativeRevision,
                            session,
                            null));
                }
                // Not committed means the durable store already has this operation. With another
                // payload it is rejected and not remembered; otherwise the prior result is
                // replayed and remembered.
                if (!outcome.Committed)
                {
                    if (outcome.PayloadMismatch)
                    {
                        return new TerrainActionExecution(
                            RejectAction(
                                command,
                                "operation_payload_mismatch",
                                revision,
                                session,
                                null),
                            null,
                            false);
                    }
                    if (outcome.PriorResult is null)
                    {
                        // A replay must carry its result, so the call throws instead of returning
                        // an empty replay.
                        throw new InvalidOperationException(
                            "Persistence reported a replay without a committed result.");
                    }
                    StoreResult(operationKey, fingerprint, outcome.PriorResult);
                    return new TerrainActionExecution(outcome.PriorResult, null, true);
                }
            }

            // The chunk is changed with the same tile, operation and session as the delta, and
            // persisted records whether the durable commit path ran.
            chunk.Mutate(
                localX,
                localY,
                proposedForeground,
                existingBackground,
                command.OperationId,
                sessionId,
                persisted);
            session.DirtCount = dirtCount;
            session.StoneCount = stoneCount;
            session.IronOreCount = ironOreCount;
            session.LastActionMilliseconds = nowMilliseconds;
            StoreResult(operationKey, fingerprint, result);
            return new TerrainActionExecution(result, committed, false);
        }
    }

    /// <summary>
    /// Lists the sessions whose last accepted interest contains the key, sorted ordinally so the
    /// order does not depend on dictionary order.
    /// </summary>
    public IReadOnlyList<string> GetInterestedSessions(ChunkKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            return _sessions
                .Where(pair => pair.Value.InterestKeys.Contains(key))
                .Select(pair => pair.Key)
                .Order(StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>
    /// Returns zero both for unknown sessions and for sessions that have not yet set an interest.
    /// </summary>
    public int GetInterestChunkCount(string sessionId)
    {
        lock (_gate)
        {
            return _sessions.TryGetValue(sessionId, out var session)
                ? session.InterestKeys.Count
                : 0;
        }
    }

    /// <summary>
    /// Remembers a result under the operation key unless the ID is empty, and returns it as a
    /// non-replay with no delta.
    /// </summary>
    private TerrainActionExecution CacheResult(
        (string SessionId, Guid OperationId) operationKey,
        TerrainActionCommand command,
        TerrainActionResult result)
    {
        if (operationKey.OperationId != Guid.Empty)
        {
            StoreResult(operationKey, Fingerprint(command), result);
        }
        return new TerrainActionExecution(result, null, false);
    }

    /// <summary>
    /// Example: with 4096 entries remembered, the oldest key is dequeued and removed, leaving 4095,
    /// and the new key brings the count back to 4096. The loop also stops if the queue runs empty.
    /// </summary>
    private void StoreResult(
        (string SessionId, Guid OperationId) key,
        string fingerprint,
        TerrainActionResult result)
    {
        if (_resultsByOperation.Count >= MaximumRememberedOperations)
        {
            // Runtime idempotency keeps a bounded recent window.
            while (_operationOrder.Count > 0
                   && _resultsByOperation.Count >= MaximumRememberedOperations)
            {
                _resultsByOperation.Remove(_operationOrder.Dequeue());
            }
        }
        _resultsByOperation[key] = new StoredActionResult(fingerprint, result);
        _operationOrder.Enqueue(key);
    }

    /// <summary>
    /// Installs the pregenerated chunks as hot cache state, overlaying the same
    /// durable edits the on-demand path would.
    /// </summary>
    public int Adopt(PreGeneratedWorld world)
    {
        // A scope mismatch, or a cache smaller than the world, throws before any chunk is taken.
        ArgumentNullException.ThrowIfNull(world);
        if (world.Scope != Scope)
            throw new ArgumentException(
                "The pre-generated world belongs to a different scope.", nameof(world));
        // Refuse rather than silently drop the part of the world the cache could not hold.
        if (ChunkCache.Capacity < world.ChunkCount)
            throw new ArgumentException(
                $"The chunk cache ({ChunkCache.Capacity}) cannot hold the pre-generated " +
                $"world ({world.ChunkCount} chunks).", nameof(world));

        var adopted = 0;
        // Each chunk passes through the cache's load path with a loader that overlays durable
        // state on the supplied chunk instead of generating a new one. The return value counts the
        // chunks handed to the cache.
        foreach (var (key, chunk) in world.TakeTerrain())
        {
            if (!ChunkCache.TryGetOrLoad(
                    key,
                    k => OverlayDurableState(k, chunk),
                    out _,
                    out var failure))
                throw new InvalidOperationException(
                    $"Could not adopt chunk {key.ChunkX},{key.ChunkY}: {failure}.");
            adopted++;
        }
        return adopted;
    }

    /// <summary>
    /// The static lambda takes the generator as a state argument instead of capturing it, and
    /// generation runs only when no load has already recorded a baseline for the key.
    /// </summary>
    private TerrainChunkSnapshot BaselineSnapshot(ChunkKey key) => _baselines.GetOrAdd(
        key,
        static (k, generator) => TerrainChunk.Generate(k, generator).CreateSnapshot(),
        _generator);

    /// <summary>
    /// Loader passed to the chunk cache: it generates the chunk from the scope's generator and then
    /// overlays durable state.
    /// </summary>
    private TerrainChunk LoadChunk(ChunkKey key) =>
        OverlayDurableState(key, TerrainChunk.Generate(key, _generator));

    /// <summary>
    /// Returns the generated chunk object itself, after installing any durable snapshot on it. The
    /// baseline snapshot is taken first, before the overlay, and only the first one per key is
    /// kept. Without persistence, or without a stored snapshot, the generated chunk is served
    /// unchanged.
    /// </summary>
    private TerrainChunk OverlayDurableState(ChunkKey key, TerrainChunk generated)
    {
        // The generated baseline is the base of every later delta.
        _baselines.TryAdd(key, generated.CreateSnapshot());
        var durable = _persistence?.LoadChunk(key);
        if (durable is null)
        {
            return generated;
        }
        // A snapshot for another key would overwrite the wrong tiles, so it stops the load.
        if (durable.Key != key)
        {
            throw new InvalidOperationException(
                "Persistence returned a snapshot for a different chunk.");
        }
        var apply = generated.InstallSnapshot(durable);
        // Any apply result other than Applied or AlreadyApplied means the durable state cannot be
        // laid on this generated chunk. Loading fails instead of serving a mix of the two.
        if (apply is not TerrainDeltaApplyResult.Applied
            and not TerrainDeltaApplyResult.AlreadyApplied)
        {
            throw new InvalidOperationException(
                "The durable chunk snapshot does not match its generated baseline.");
        }
        return generated;
    }

    /// <summary>
    /// Hashes what the action does and what the client observed; the operation ID is left out
    /// because it is already part of the remembered key. Nulls become "-", claim IDs use the
    /// 32-digit "N" format and numbers use the invariant culture, so the same command always gives
    /// the same uppercase hex digest. Example: target (10, -3) at observed revision 5 with no claim
    /// fields ends in "|10|-3|5|-|-|-".
    /// </summary>
    private static string Fingerprint(TerrainActionCommand command)
    {
        const char separator = '|';
        var values = new[]
        {
            ((byte)command.Kind).ToString(CultureInfo.InvariantCulture),
            command.Target.X.ToString(CultureInfo.InvariantCulture),
            command.Target.Y.ToString(CultureInfo.InvariantCulture),
            command.ObservedRevision.ToString(CultureInfo.InvariantCulture),
            command.ObservedClaimId?.ToString("N") ?? "-",
            command.ObservedPermissionRevision?.ToString(
                CultureInfo.InvariantCulture) ?? "-",
            command.ObservedProtectionRevision?.ToString(
                CultureInfo.InvariantCulture) ?? "-",
        };
        var material = string.Join(separator, values);
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Builds a failed result that echoes the command's ID and kind with the given revision. It
    /// reports the session's current counts, or zeros when there is no session.
    /// </summary>
    private static TerrainActionResult RejectAction(
        TerrainActionCommand command,
        string reason,
        long revision,
        TerrainSessionState? session,
        TerrainChunkDelta? delta)
    {
        return new TerrainActionResult(
            command.OperationId,
            command.Kind,
            false,
            reason,
            revision,
            null,
            session?.DirtCount ?? 0,
            session?.StoneCount ?? 0,
            session?.IronOreCount ?? 0);
    }

    /// <summary>
    /// A failed interest update that echoes the requested center and radius, with no snapshots.
    /// </summary>
    private static TerrainInterestUpdate RejectInterest(
        string reason,
        ChunkCoordinate center,
        int radiusChunks) => new(
            false,
            reason,
            center,
            radiusChunks,
            Array.Empty<TerrainChunkSnapshot>());

    /// <summary>
    /// Distance from the character's eye point to the target tile's centre,
    /// compared against the maximum action range.
    /// </summary>
    public static bool IsWithinInteractionRange(
        WorldTileCoordinate target,
        long playerXMicroPixels,
        long playerYMicroPixels)
    {
        // Decimal keeps the micro-pixel division exact. Example: a player at (0, 0) micro-pixels
        // has an eye at (0, 14). Tile (5, 0) centres at (88, 8), giving 88² + 6² = 7780 ≤ 96² =
        // 9216, which is in range; tile (6, 0) centres at x 104, giving 10852, which is out of
        // range.
        var playerEyeX = playerXMicroPixels / MicroPixelsPerPixel;
        var playerEyeY = playerYMicroPixels
            / MicroPixelsPerPixel
            + HeadEyeHeightPixels;
        var targetCenterX = target.X * TileSizePixels
            + TileCenterPixels;
        var targetCenterY = target.Y * TileSizePixels
            + TileCenterPixels;
        var distanceX = targetCenterX - playerEyeX;
        var distanceY = targetCenterY - playerEyeY;
        var maximum = MaximumActionRangeTiles * TileSizePixels;
        // Comparing squared distances avoids a square root, and a target exactly on the boundary
        // counts as in range.
        return distanceX * distanceX + distanceY * distanceY
            <= maximum * maximum;
    }

    /// <summary>
    /// Adds amount to the matching count only when the total stays at or under 9999. It compares
    /// against 9999 - amount, so the sum is never formed first. Any other material, or a full
    /// count, returns false with nothing changed. Example: 9998 + 1 gives 9999, while 9999 + 1 is
    /// refused.
    /// </summary>
    private static bool TryAddMaterial(
        ref int dirtCount,
        ref int stoneCount,
        ref int ironOreCount,
        TerrainTileKind material,
        int amount)
    {
        switch (material)
        {
            case TerrainTileKind.Dirt when dirtCount <= MaximumInventoryPerMaterial - amount:
                dirtCount += amount;
                return true;
            case TerrainTileKind.Stone when stoneCount <= MaximumInventoryPerMaterial - amount:
                stoneCount += amount;
                return true;
            case TerrainTileKind.IronOre when ironOreCount <= MaximumInventoryPerMaterial - amount:
                ironOreCount += amount;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Mutable state for each session, read and written by the service's methods under its lock.
    /// </summary>
    private sealed class TerrainSessionState(
        int dirtCount,
        int stoneCount,
        int ironOreCount,
        bool hasPickaxe,
        Guid characterId)
    {
        public int DirtCount { get; set; } = dirtCount;
        public int StoneCount { get; set; } = stoneCount;
        public int IronOreCount { get; set; } = ironOreCount;
        public bool HasPickaxe { get; } = hasPickaxe;
        /// <summary>What the character holds right now — drives tool power and placed blocks.</summary>
        public string HeldItem { get; set; } = "";
        public Guid CharacterId { get; } = characterId;
        /// <summary>
        /// -1 means no action has succeeded yet, and the cooldown check skips it.
        /// </summary>
        public long LastActionMilliseconds { get; set; } = -1;
        public ChunkCoordinate? InterestCenter { get; set; }
        /// <summary>
        /// Replaced as a whole by each successful interest update. It starts empty, so a new
        /// session cannot act until an interest update succeeds.
        /// </summary>
        public HashSet<ChunkKey> InterestKeys { get; set; } = [];
    }

    /// <summary>
    /// Generates a chunk for a key from the wrapped generator, the same first step LoadChunk takes.
    /// </summary>
    private sealed class GeneratedChunkFactory
    {
        private readonly WorldGenerator _generator;
        public GeneratedChunkFactory(WorldGenerator generator) => _generator = generator;
        public TerrainChunk Create(ChunkKey key) =>
            TerrainChunk.Generate(key, _generator);
    }

    /// <summary>
    /// A remembered outcome together with the fingerprint a retry must match to replay it.
    /// </summary>
    private sealed record StoredActionResult(
        string Fingerprint,
        TerrainActionResult Result);
}
