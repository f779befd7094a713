namespace Quavenia.Domain;

public static class PartyRules
{
    /// <summary>
    /// Rejections are checked in order, so a non-member gets "not_party_member" even when the party
    /// is also full; only the first failing rule is reported.
    /// </summary>
    public static bool CanInvite(PartySnapshot party, Guid actor, PartyPolicy policy, out string? rejection)
    {
        rejection = null;
        var me = party.Find(actor);
        if (me is null) rejection = "not_party_member";
        else if (!me.IsLeader) rejection = "leader_only";
        else if (party.Members.Count >= policy.MaximumMembers) rejection = "party_full";
        return rejection is null;
    }

    /// <summary>
    /// Deterministic heir selection: longest-standing member other than the
    /// leader (connected only when required), ties broken by character id.
    /// </summary>
    public static PartyMember? SelectHeir(PartySnapshot party, bool requireConnected)
    {
        var leader = party.Leader;
        // When there is no leader, every qualifying member is a candidate; an empty result yields
        // null.
        return party.Members
            .Where(m => m.CharacterId != leader?.CharacterId && (!requireConnected || m.Connected))
            .OrderBy(m => m.JoinedAt)
            .ThenBy(m => m.CharacterId)
            .FirstOrDefault();
    }

    /// <summary>Entry outside the definition's region is always rejected.</summary>
    public static string? CheckEntryRegion(EncounterDefinition definition, string servingRegionId, string characterRegionId)
    {
        // The region of the serving node is checked before the character's, so a misrouted request
        // reports "wrong_region" first.
        if (!string.Equals(definition.RegionId, servingRegionId, StringComparison.Ordinal))
            return "wrong_region";
        if (!string.Equals(characterRegionId, servingRegionId, StringComparison.Ordinal))
            return "character_not_in_region";
        return null;
    }
}
