using System;

namespace Quavenia.Domain;

/// <summary>
/// An invitation to join a party.
/// </summary>
public sealed record PartyInvitation(
    Guid PartyId,
    Guid InvitedByCharacterId,
    DateTimeOffset ExpiresAt);
