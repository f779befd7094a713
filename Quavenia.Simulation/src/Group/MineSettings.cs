namespace Quavenia.Simulation.Group;

/// <summary>
/// Carries complete mine configuration.
/// </summary>
/// <param name="PlayerHealth">Starting health for each player.</param>
/// <param name="MaximumPlayers">Maximum players allowed in the mine.</param>
/// <param name="EntryHall">Entry hall settings.</param>
/// <param name="Gallery">Gallery settings.</param>
/// <param name="Guardian">Guardian settings.</param>
public sealed record MineSettings(
    int PlayerHealth,
    int MaximumPlayers,
    EntryHallSettings EntryHall,
    GallerySettings Gallery,
    GuardianSettings Guardian);
