namespace Quavenia.World;

/// <summary>
/// The world one terrain belongs to: a realm's region, generated from a seed by one generator
/// version. Equality compares all four values, the ids ordinally.
/// </summary>
public sealed record WorldScope(string RealmId, string RegionId, ulong Seed, int GeneratorVersion);
