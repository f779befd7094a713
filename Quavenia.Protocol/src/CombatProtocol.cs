/*
 * Defines immutable combat messages, each stamped with a protocol version and server tick.
 */
using System.Text.Json.Serialization;

namespace Quavenia.Protocol;

public sealed record CombatantStateMessage(ProtocolVersion ProtocolVersion, long ServerTick, int Stamina,
    int MaximumStamina, long? LastDodgeStartTick, int Health = 0, int MaximumHealth = 0, bool Dead = false,
    long? RespawnTick = null);

/// <summary>
/// EnemyHits is optional and defaults to null, unlike the other three arrays, which must be
/// supplied.
/// </summary>
public sealed record CombatSnapshotMessage(
    ProtocolVersion ProtocolVersion,
    long ServerTick,
    CombatTargetState[] Targets,
    CombatHitNotice[] Hits,
    CombatActionNotice[] Actions,
    EnemyHitNotice[]? EnemyHits = null);
