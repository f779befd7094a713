namespace Quavenia.Domain;

/// <summary>A weekly modifier: its draw weight, the threat pips it adds and its elite bonus.</summary>
public sealed record RealmModifier(string Id, int Weight, int Threat, int EliteBonus);
