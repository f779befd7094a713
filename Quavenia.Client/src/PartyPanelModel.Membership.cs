namespace Quavenia.Client;

public sealed partial class PartyPanelModel
{
    /// <summary>Whether the player belongs to a party: the last state names one. False before the first Update.</summary>
    public bool InParty => State?.PartyId is not null;
}
