/*
 * Holds one encounter run's state as an immutable record, with helpers that count participants who
 * have not left and look up a single participant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavenia.Domain;

/// <summary>
/// The full state of one encounter run at a single version.
/// </summary>
public sealed record EncounterRunSnapshot(
    Guid RunId,
    Guid PartyId,
    string RealmId,
    string RegionId,
    string EncounterId,
    int ContentVersion,
    int Capacity,
    RunStatus Status,
    string? CloseReason,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ClosedAt,
    IReadOnlyList<EncounterParticipant> Participants)
{
    /// <summary>
    /// Counts every participant whose state is not Left, scanning the list on each read.
    /// </summary>
    public int ActiveCount => Participants.Count(p => p.State != ParticipantState.Left);

    /// <summary>
    /// Returns the first match, or null when no participant has that character id.
    /// </summary>
    public EncounterParticipant? Find(Guid characterId) =>
        Participants.FirstOrDefault(p => p.CharacterId == characterId);
}
