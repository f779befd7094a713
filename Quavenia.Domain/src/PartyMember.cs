namespace Quavenia.Domain;

/// <summary>One party membership row.</summary>
public sealed record PartyMember(
    Guid CharacterId,
    bool IsLeader,
    DateTimeOffset JoinedAt,
    bool Connected,
    DateTimeOffset LastSeenAt)
{
}
