using System.Diagnostics.CodeAnalysis;

namespace Quavenia.Simulation.Combat;

// One state change at a server tick, with the current target.
[SuppressMessage("Roslynator", "RCS1139:Add summary to documentation comment", Justification = "Transition notification fields are explicit in their constructor.")]
public sealed record GoblinTransition(long ServerTick, GoblinState From, GoblinState To, string TargetId);
