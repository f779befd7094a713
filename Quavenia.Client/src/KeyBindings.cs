using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using Quavenia.Domain;

namespace Quavenia.Client;

/// <summary>
/// Pairs an input action name with its player-facing display label.
/// </summary>
public sealed record ActionDefinition(string Action, string Label);

/// <summary>
/// Outcome of a key rebind attempt, together with the other action
/// involved in it, if any.
/// </summary>
public sealed record RebindResult(RebindOutcome Outcome, string OtherAction = null)
{
    /// <summary>
    /// True when the new binding is now live, whether as a fresh assignment
    /// or as part of a swap.
    /// </summary>
    public bool Accepted => Outcome is RebindOutcome.Applied or RebindOutcome.Cleared or RebindOutcome.Swapped;
}
