namespace Quavenia.Simulation.Group;

/// <summary>The silence a bot goes through, in ticks: it goes quiet at one tick and is heard again at the other.</summary>
/// <param name="PlayerId">The bot that goes quiet.</param>
/// <param name="DownTick">The tick the disconnect begins.</param>
/// <param name="UpTick">The tick the bot reconnects and is heard again.</param>
public sealed record BotDisconnect(string PlayerId, long DownTick, long UpTick);

/// <summary>What a playthrough group run does beyond the clock: who stays quiet, who drops out and returns, and who makes up the party.</summary>
/// <param name="MaximumTicks">The largest number of ticks the group clock advances before the run ends.</param>
/// <param name="Disconnect">The bot that goes quiet for a while and is heard again, when any one does.</param>
/// <param name="IdlePlayers">The bots that never try to act: every one of them times out on its own.</param>
/// <param name="Party">The players in the party, each with its combat role.</param>
public sealed record PlaythroughOptions(
    int MaximumTicks = 9000,
    BotDisconnect? Disconnect = null,
    IReadOnlyCollection<string>? IdlePlayers = null,
    IReadOnlyList<(string PlayerId, CombatRole Role)>? Party = null);
