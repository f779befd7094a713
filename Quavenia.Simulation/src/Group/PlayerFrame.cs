using Quavenia.Domain;

namespace Quavenia.Simulation.Group;

/// <summary>A player's feet for one tick — the same shape the boss round records.</summary>
public readonly record struct PlayerFrame(string Id, FixedVector2 Center, bool Airborne);
