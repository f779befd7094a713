using System.Diagnostics.CodeAnalysis;

namespace Quavenia.Simulation.Combat;

// A player as seen by combat: id, center position and whether it is alive.
[SuppressMessage("Roslynator", "RCS1139:Add summary to documentation comment", Justification = "Combat context stores explicit player and target state.")]
public readonly record struct CombatPlayer(string Id, FixedVector2 Center, bool Alive);
