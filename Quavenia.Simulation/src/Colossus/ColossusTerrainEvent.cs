namespace Quavenia.Simulation.Colossus;

/// <summary>
/// A single terrain change for a Colossus platform at a given tick,
/// telling whether the platform was destroyed.
/// </summary>
public sealed record ColossusTerrainEvent(
    long Tick,
    string PlatformId,
    bool Destroyed);
