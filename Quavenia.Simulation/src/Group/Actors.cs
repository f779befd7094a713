/*
 * Two immutable value records snapshot group participants: one tracks health, the other combat
 * role.
 */
namespace Quavenia.Simulation.Group;

public readonly record struct GroupMemberState(
    string Id,
    FixedVector2 Center,
    int Health,
    int MaximumHealth,
    bool Alive);

public readonly record struct GroupActor(
    string Id,
    CombatRole Role,
    FixedVector2 Center,
    bool Alive);
