using Quavenia.Protocol;
using Quavenia.Domain;

namespace Quavenia.Client;

/// <summary>
/// What the client shows about one in-flight attack — the attack's name, its shape word, its
/// phase and the seconds until it becomes active, the instruction and label to display, whether
/// it aims at the local player, and the telegraph shape itself.
/// </summary>
public sealed record TelegraphCue(
    string Attack,
    string ShapeName,
    TelegraphPhase Phase,
    double SecondsUntilActive,
    string Instruction,
    string Label,
    bool AimsAtSelf,
    MineTelegraphMessage Shape);
