namespace Quavenia.Domain;

/// <summary>
/// What the mixer hears about one player. With no hostile in sight the distance is infinite, so it
/// never reads as near.
/// </summary>
public readonly record struct MusicInputs(
    bool Dead,
    bool BossEngaged,
    bool RecentlyInCombat,
    double NearestHostilePixels = double.PositiveInfinity);
