namespace Quavenia.Domain;

/// <summary>A realm condition: its draw weight, the threat pips it adds and its elite bonus.</summary>
public sealed record ConditionDefinition(string Id, int Weight, int Threat, int EliteBonus);
