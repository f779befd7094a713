namespace Quavenia.Simulation.Combat;

/// <summary>The player's health, regeneration and respawn settings.</summary>
public sealed record PlayerVitalsSettings(
    int MaximumHealth,
    int RegenPerSecond,
    int RegenDelayTicks,
    int RespawnTicks,
    int DeathDurabilityLossPercent);
