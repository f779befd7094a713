namespace Quavenia.Simulation.Group;

/// <summary>The per-player input vocabulary.</summary>
public sealed record MineIntent(
    long Sequence,
    int MoveX,
    bool Jump,
    bool Interact,
    int Slot,
    string TargetId,
    bool Dodge = false);
