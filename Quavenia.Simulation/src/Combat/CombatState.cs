/*
 * Holds the data exchanged in combat. Hit and player-damage records report damage, resulting
 * health, defeat or death, and ticks. A target keeps its box size, health, revision, defeat tick
 * and contributor ids; its setters are internal, so only this assembly changes them.
 */
using Quavenia.Protocol;

namespace Quavenia.Simulation.Combat;

public sealed record CombatHit(
    Guid OperationId,
    string AttackerId,
    string TargetId,
    int Damage,
    int HealthAfter,
    long TargetRevision,
    long ServerTick,
    bool Defeated);

public sealed record PlayerDamageResult(
    int HealthAfter,
    bool Died,
    Guid? DeathOperationId);

public sealed record PlayerVitals(
    int? HealthAfterDamage,
    long LastDamageTick,
    long? DiedAt,
    Guid? DeathOperationId);

public sealed class CombatTarget
{
    internal CombatTarget(
        string id,
        string kind,
        FixedVector2 center,
        int halfWidthPixels,
        int halfHeightPixels,
        int maximumHealth,
        int respawnTicks)
    {
        Id = id;
        Kind = kind;
        Center = center;
        // Converts pixel half-extents to micro-pixel units; checked makes an overflowing product
        // throw rather than wrap.
        HalfWidthMicroPixels = checked(halfWidthPixels * FixedVector2.UnitsPerPixel);
        HalfHeightMicroPixels = checked(halfHeightPixels * FixedVector2.UnitsPerPixel);
        MaximumHealth = maximumHealth;
        // A new target starts at full health.
        Health = maximumHealth;
        RespawnTicks = respawnTicks;
        // Revision starts at 1.
        Revision = 1L;
    }

    public string Id { get; }
    public string Kind { get; }
    public FixedVector2 Center { get; internal set; }
    public int MaximumHealth { get; }
    public int RespawnTicks { get; }
    public long HalfWidthMicroPixels { get; }
    public long HalfHeightMicroPixels { get; }
    public int Life { get; internal set; } = 1;
    public int Health { get; internal set; }
    public long Revision { get; internal set; }
    public long? DefeatedAtTick { get; internal set; }
    public List<string> Contributors { get; } = new();
    /// <summary>
    /// Zero or negative health counts as not alive.
    /// </summary>
    public bool IsAlive => Health > 0;
}
