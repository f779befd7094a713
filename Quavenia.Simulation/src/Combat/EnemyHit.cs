using System.Diagnostics.CodeAnalysis;

namespace Quavenia.Simulation.Combat;

// Player damage emitted by an enemy's active phase.
[SuppressMessage("Roslynator", "RCS1139:Add summary to documentation comment", Justification = "Reconciliation keys the server tick.")]
public sealed record EnemyHit(string EnemyId, string PlayerId, int Damage, bool Dodged, long ServerTick);
