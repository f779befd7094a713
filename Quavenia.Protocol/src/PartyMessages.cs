/*
 * Builds and checks the party snapshot sent to clients. From maps a domain PartyView into member,
 * run and invitation records, looking up names through the supplied function, and the constructor
 * rejects any combination that breaks the party rules. Because the constructor is also the JSON
 * constructor, deserialized messages pass the same checks.
 */
using System.Linq;
using Quavenia.Domain;

namespace Quavenia.Protocol;

public sealed record PartyRunMessage(Guid RunId, string EncounterId, int Capacity, int ActiveCount, bool Open,
    string CloseReason);

public sealed record PartyInvitationMessage(Guid PartyId, Guid InvitedByCharacterId, string InvitedByName,
    DateTimeOffset ExpiresAt);

public sealed record PartyStateMessage
{
    public ProtocolVersion ProtocolVersion { get; }
    public Guid? PartyId { get; }
    public long Revision { get; }
    public IReadOnlyList<PartyMemberMessage> Members { get; }
    public PartyRunMessage? Run { get; }
    public IReadOnlyList<PartyInvitationMessage> Invitations { get; }

    [System.Text.Json.Serialization.JsonConstructor]
    public PartyStateMessage(ProtocolVersion protocolVersion, Guid? partyId, long revision,
        IReadOnlyList<PartyMemberMessage> members, PartyRunMessage? run,
        IReadOnlyList<PartyInvitationMessage> invitations)
    {
        PartyProtocol.RequireParty(protocolVersion);
        // A party id must be present exactly when members exist, and a run needs a party. For
        // example, a null id with zero members passes, while an id with zero members makes both
        // sides of the equality true and throws. With members there must be exactly one leader,
        // unique non-empty character ids and seat codes of 0, 1 or 2.
        if (members is null || invitations is null || revision < 0 || members.Count > PartyProtocol.MaximumMembers || invitations.Count > PartyProtocol.MaximumInvitations
            || partyId.HasValue == (members.Count == 0) || (!partyId.HasValue && run is not null)
            || members.Count(m => m.IsLeader) != (members.Count == 0 ? 0 : 1)
            || members.Select(m => m.CharacterId).Distinct().Count() != members.Count
            || members.Any(m => m.CharacterId == Guid.Empty || string.IsNullOrWhiteSpace(m.DisplayName)
                || m.DisplayName.Length > PartyProtocol.MaximumNameLength || m.Seat > 2)
            || invitations.Any(i => i.PartyId == Guid.Empty || string.IsNullOrWhiteSpace(i.InvitedByName)
                || i.InvitedByName.Length > PartyProtocol.MaximumNameLength)
            || run is not null && (run.RunId == Guid.Empty || run.Capacity is < 1 or > 5
                || run.ActiveCount < 0 || run.ActiveCount > run.Capacity))
            throw new ArgumentException("Party state fields are invalid.");
        ProtocolVersion = protocolVersion;
        PartyId = partyId;
        Revision = revision;
        // Copying to arrays means later changes to the caller's lists do not alter the message.
        Members = members.ToArray();
        Run = run;
        Invitations = invitations.ToArray();
    }

    public static PartyStateMessage From(ProtocolVersion version, PartyView view, Func<Guid, string> displayName)
    {
        var party = view.Party;
        // Seat code is 1 for a run participant inside, 2 for a disconnected one, and 0 for anyone
        // else or when there is no run.
        PartyMemberMessage[] members = party is null ? [] : party.Members.Select(m => new PartyMemberMessage(
            m.CharacterId, Clip(displayName(m.CharacterId)), m.IsLeader, m.Connected,
            view.Run?.Find(m.CharacterId) is { State: ParticipantState.Inside } ? (byte)1
                : view.Run?.Find(m.CharacterId) is { State: ParticipantState.Disconnected } ? (byte)2 : (byte)0))
            .ToArray();
        var run = view.Run is null ? null : new PartyRunMessage(view.Run.RunId, view.Run.EncounterId, view.Run.Capacity,
            view.Run.ActiveCount, view.Run.Status == RunStatus.Open, view.Run.CloseReason);
        // Taking MaximumInvitations keeps the list within the constructor's cap of eight invitations.
        var invitations = view.Invitations.Take(PartyProtocol.MaximumInvitations).Select(i => new PartyInvitationMessage(i.PartyId,
            i.InvitedByCharacterId, Clip(displayName(i.InvitedByCharacterId)), i.ExpiresAt)).ToArray();
        // With no party, the revision falls back to 0 and the id to null, matching the empty
        // member list. The constructor still validates the result and throws if the view breaks
        // its rules.
        return new PartyStateMessage(version, party?.PartyId, party?.Revision ?? 0, members, run, invitations);
    }

    /// <summary>
    /// Null or blank names become "Player", and longer names keep only their first
    /// MaximumNameLength characters.
    /// </summary>
    private static string Clip(string? name) => string.IsNullOrWhiteSpace(name) ? "Player"
        : name.Length > PartyProtocol.MaximumNameLength ? name[..PartyProtocol.MaximumNameLength] : name;
}
