namespace Quavenia.Domain;

/// <summary>Authoritative projection used to rebuild a client.</summary>
public sealed record PartySnapshot(
    Guid PartyId,
    string RealmId,
    long Revision,
    int PolicyVersion,
    DateTimeOffset CreatedAt,
    IReadOnlyList<PartyMember> Members)
{
    /// <summary>The leader membership, if any remains in the projection.</summary>
    public PartyMember? Leader => Members.FirstOrDefault(m => m.IsLeader);

    /// <summary>Membership for a single character.</summary>
    public PartyMember? Find(Guid characterId) => Members.FirstOrDefault(m => m.CharacterId == characterId);
}
