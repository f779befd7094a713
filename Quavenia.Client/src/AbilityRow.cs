namespace Quavenia.Client;

/// <summary>One ability row for the talent menu.</summary>
public sealed record AbilityRow(string Id, string Name, string Discipline, int UnlockLevel, bool Unlocked, int EquippedSlot, string Detail);
