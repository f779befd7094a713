using System;
using System.Text.Json.Serialization;
using Quavenia.Domain;
using Quavenia.World;
using Quavenia.Inventory;

namespace Quavenia.Protocol;

/// <summary>
/// The AI fields come last and have defaults, so targets without an AI need only the first eight
/// values. Facing defaults to 1, not 0.
/// </summary>
public sealed record CombatTargetState(
    string TargetId,
    string Kind,
    long XMicroPixels,
    long YMicroPixels,
    int Health,
    int MaximumHealth,
    long Revision,
    bool Defeated,
    // AI state for the target. Empty/defaulted on targets without an AI.
    string AiState = "",
    long StateTick = 0,
    int Facing = 1,
    int TelegraphTicks = 0);

/// <summary>
/// An enemy's hit on a player session. Dodged is sent alongside Damage, so readers should check
/// both fields.
/// </summary>
public sealed record EnemyHitNotice(
    string EnemyId,
    string PlayerSessionId,
    int Damage,
    bool Dodged,
    long ServerTick);

// Relayed to every client so each one can render big hits: how much damage,
// what the remaining health reads, and the server's tick when it landed.
public sealed record CombatHitNotice(
    Guid OperationId,
    string AttackerSessionId,
    string TargetId,
    int Damage,
    int HealthAfter,
    long TargetRevision,
    long ServerTick,
    bool Defeated);

// Purely cosmetic: a relayed "this player just used their action" ping so
// remote peers can draw a short telegraph pulse along the wielded weapon's
// reach arc.
public sealed record CombatActionNotice(
    string AttackerSessionId,
    string Kind,
    int AimX,
    int AimY,
    long StartTick);
