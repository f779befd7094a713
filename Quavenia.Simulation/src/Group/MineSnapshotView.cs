/*
 * Holds one tick of mine state in a single positional record: room, outcome, guardian status,
 * rubble progress, players, goblins, telegraphs and hits.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Simulation.Group;

/// <summary>
/// Record equality compares the three lists by reference, not by their contents.
/// </summary>
public sealed record MineSnapshotView(
    long Tick,
    MineRoom Room,
    MineOutcome Outcome,
    GuardianState Guardian,
    int GuardianHealth,
    int GuardianMaximumHealth,
    int GuardianXPixels,
    bool Exposed,
    int RubbleProgress,
    int RubbleRequired,
    IReadOnlyList<MinePlayerView> Players,
    IReadOnlyList<MineGoblinView> Goblins,
    Telegraph? Telegraph,
    Telegraph? Collapse,
    IReadOnlyList<MineHit> Hits);
