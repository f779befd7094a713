namespace Quavenia.Domain;

/// <summary>Pinned encounter definition shared by all participants.</summary>
public sealed record EncounterDefinition(
    string EncounterId,
    int ContentVersion,
    string RegionId,
    int Capacity)
{
}
