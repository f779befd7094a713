using Quavenia.Domain;

namespace Quavenia.Simulation.Group;

/// <summary>The read-only view of one mine enemy, used both for AI targeting and for the roster the hosts render.</summary>
/// <param name="Id">The enemy's identity within the run.</param>
/// <param name="XMicro">The enemy's centre X, in micro-pixels.</param>
/// <param name="HalfWidthPixels">Half the enemy's width in pixels.</param>
/// <param name="HalfHeightPixels">Half the enemy's height in pixels.</param>
/// <param name="Health">The enemy's current health.</param>
/// <param name="MaximumHealth">The enemy's maximum health.</param>
/// <param name="Small">True for a small enemy, false for a big one.</param>
public readonly record struct EnemyView(
    string Id,
    long XMicro,
    int HalfWidthPixels,
    int HalfHeightPixels,
    int Health,
    int MaximumHealth,
    bool Small);
