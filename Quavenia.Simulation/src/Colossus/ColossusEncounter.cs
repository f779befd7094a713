/*
 * Immutable records that carry the outcomes of Colossus operations back to callers: a step's hits,
 * phase, terrain, transitions and summons; a part-damage application's verdict; and an objective
 * update's acceptance and progress.
 */
using System.Collections.Generic;
using Quavenia.Simulation.Boss;
using Quavenia.Simulation.Combat;

namespace Quavenia.Simulation.Colossus;

/// <summary>Result of one Colossus step.</summary>
public sealed record ColossusStepResult(
    IReadOnlyList<EnemyHit> Hits,
    string? PhaseEntered,
    IReadOnlyList<ColossusTerrainEvent> Terrain,
    IReadOnlyList<BossTransition> Transitions,
    IReadOnlyList<BossSummonRequest> Summons,
    bool WindowOpened,
    bool Completed);

/// <summary>Result of one Colossus-part damage application.</summary>
public sealed record ColossusDamageResult(
    bool Accepted,
    string Reason,
    int Dealt,
    bool PartDown,
    bool PhaseAdvanced);

/// <summary>
/// Pairs an acceptance flag and reason with the current progress and a completion flag, the same
/// accepted-plus-reason shape as ColossusDamageResult.
/// </summary>
public sealed record ObjectiveResult(bool Accepted, string Reason, int Progress, bool Completed);
