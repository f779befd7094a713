namespace Quavenia.Domain;

/// <summary>A rare biome a week may bring; an empty realm means any combat realm may draw it.</summary>
public sealed record RareBiomeDefinition(string Id, string Realm, int Weight);
