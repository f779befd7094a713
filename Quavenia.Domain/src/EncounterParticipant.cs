namespace Quavenia.Domain;

/// <summary>Character participation in an encounter.</summary>
public sealed record EncounterParticipant(
    Guid CharacterId,
    ParticipantState State,
    DateTimeOffset EnteredAt,
    DateTimeOffset StateChangedAt)
{
}
