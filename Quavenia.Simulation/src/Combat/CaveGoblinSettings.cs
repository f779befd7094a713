using System.Text.Json.Serialization;

namespace Quavenia.Simulation.Combat;

/// <summary>The cave-goblin enemy kind's settings.</summary>
public sealed record CaveGoblinSettings(
    string Kind,
    int HomeXPixels, int HomeYPixels, int HalfWidthPixels, int HalfHeightPixels,
    int MaximumHealth, int RespawnTicks, int DetectRadiusPixels, int LeashRadiusPixels,
    int DetectTicks, int RunSpeedPixelsPerSecond, int AttackRangePixels,
    int TelegraphTicks, int AttackActiveTicks, int RecoverTicks,
    int AttackReachPixels, int AttackHalfHeightPixels, int AttackDamage, int FighterXp,
    LootTable Loot);
