namespace Quavenia.Simulation.Group;

/// <summary>
/// Per-player board feed. It answers "how did this player play" and nothing
/// else.
/// </summary>
public sealed class MineContribution
{
    /// <summary>
    /// Setters are internal, so only the simulation assembly can change these counts; every other
    /// consumer only reads them.
    /// </summary>
    public long DamageDealt { get; internal set; }

    public long HealingDone { get; internal set; }

    public long DamageMitigated { get; internal set; }

    public int RubbleTicks { get; internal set; }

    public int Actions { get; internal set; }

    public int ActiveTicks { get; internal set; }

    /// <summary>-1 means they never did anything.</summary>
    public long LastActionTick { get; internal set; } = -1;
}
