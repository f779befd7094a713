/*
 * Bundles one goblin step's output: the state transitions it made and the player hits it emitted.
 */
using System.Diagnostics.CodeAnalysis;

namespace Quavenia.Simulation.Combat;

[SuppressMessage("Roslynator", "RCS1139:Add summary to documentation comment", Justification = "Transition and hit lists are required named fields.")]
public sealed record GoblinStepResult(
    IReadOnlyList<GoblinTransition> Transitions,
    IReadOnlyList<EnemyHit> Hits);
