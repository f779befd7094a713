/*
 * Groups protocol, scope, terrain, an optional predicted position, two flags, three counts and two
 * status strings into one immutable value compared by value.
 */
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>
/// PredictedPosition is nullable, so a snapshot can hold no position; the counts are not
/// range-checked here.
/// </summary>
internal readonly record struct WorldHudSnapshot(
    ProtocolVersion Protocol,
    WorldScope Scope,
    TerrainClientWorld Terrain,
    FixedVector2? PredictedPosition,
    bool HasMouseTarget,
    bool HasPersistentCharacter,
    int DirtCount,
    int StoneCount,
    int IronOreCount,
    string TerrainStatus,
    string HomesteadStatus);
