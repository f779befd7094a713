namespace Quavenia.Domain;

/// <summary>The rule for one table class: how many hits a character may take from it per encounter.</summary>
public sealed record DropClass(string Id, int EncounterHitCap);
