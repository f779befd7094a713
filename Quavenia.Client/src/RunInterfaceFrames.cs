/*
 * Immutable records carrying display values for group members, a boss and rewards; each compares
 * by value, and HealthFraction is stored as given, not computed from Health.
 */
using System;

namespace Quavenia.Client;

public sealed record GroupFrame(
    string Id,
    string Name,
    string RoleName,
    int Health,
    int MaximumHealth,
    double HealthFraction,
    bool Alive,
    bool Connected,
    int Shield,
    bool IsSelf,
    string Status);

public sealed record BossFrame(
    string Name,
    int Health,
    int MaximumHealth,
    double HealthFraction,
    string Phase,
    bool Exposed);

/// <summary>
/// Equality includes RunId, so rows sharing a RewardId from different runs stay unequal.
/// </summary>
public sealed record RewardRow(
    Guid RunId,
    string RewardId,
    string Description,
    int Quantity,
    string Status);
