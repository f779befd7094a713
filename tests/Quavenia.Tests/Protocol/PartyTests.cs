/*
 * Turns a party and its encounter run into a PartyStateMessage, and a party request into a domain
 * command. It then checks which optional fields each PartyCommandKind accepts. Members are seated
 * in snapshot order. Names fall back when the resolver returns empty.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

public class PartyTests
{
    [Fact]
    public void P9_PartyViewsBecomeStateMessagesAndRequestsBecomeCommands()
    {
        var now = DateTimeOffset.UnixEpoch;
        Guid leader = Guid.NewGuid(), inside = Guid.NewGuid(), dropped = Guid.NewGuid(), partyId = Guid.NewGuid();
        // Three members in order: the leader, one still connected, and one marked not connected.
        // The run then records them as Inside, Disconnected and Left.
        var party = new PartySnapshot(partyId, "home", 4, 1, now, [new(leader, true, now, true, now), new(inside, false, now, true, now), new(dropped, false, now, false, now)]);
        var run = new EncounterRunSnapshot(Guid.NewGuid(), partyId, "home", "dev_region_2", "broken_mine", 1, 5, RunStatus.Open, null, now, null,
            [new(inside, ParticipantState.Inside, now, now), new(dropped, ParticipantState.Disconnected, now, now), new(leader, ParticipantState.Left, now, now)]);

        // The name resolver returns "Ada" for the leader and an empty string for the others, which
        // must come out as "Player".
        var state = Wire.Trip(PartyStateMessage.From(Wire.V, new PartyView(party, run, []), id => id == leader ? "Ada" : ""));

        Assert.Equal([0, 1, 2], state.Members.Select(m => (int)m.Seat));
        Assert.Equal(["Ada", "Player", "Player"], state.Members.Select(m => m.DisplayName));
        // ActiveCount is 2: the Inside and the Disconnected participants count, while the leader
        // who Left does not.
        Assert.Equal((true, 2), (state.Run!.Open, state.Run.ActiveCount));
        var join = Wire.Trip(new PartyCommandRequest(Wire.V, Guid.NewGuid(), PartyCommandKind.Accept, partyId, null, null));
        Assert.Equal(new PartyCommand(join.OperationId, PartyCommandKind.Accept, partyId), join.ToCommand());
    }

    [Theory]
    [InlineData(PartyCommandKind.Create, false, false, false, true)]
    [InlineData(PartyCommandKind.Disband, true, false, false, false)]
    [InlineData(PartyCommandKind.Kick, false, true, false, true)]
    [InlineData(PartyCommandKind.Invite, false, false, false, false)]
    [InlineData(PartyCommandKind.Accept, false, true, false, false)]
    [InlineData(PartyCommandKind.EnterEncounter, false, false, true, true)]
    [InlineData(PartyCommandKind.EnterEncounter, true, false, true, false)]
    [InlineData(PartyCommandKind.SetLeader, false, true, false, false)]
    public void P9_EachPartyCommandTakesExactlyItsFields(PartyCommandKind kind, bool party, bool target, bool encounter, bool fits)
    {
        // A local factory builds a fresh request on each call, so Assert.Throws can invoke the
        // constructor itself. The three flags choose which of party id, target id and encounter id
        // are present.
        PartyCommandRequest Build() => new(Wire.V, Guid.NewGuid(), kind, party ? Guid.NewGuid() : null, target ? Guid.NewGuid() : null, encounter ? "broken_mine" : null);

        // For example, EnterEncounter fits with only an encounter id but is refused once a party
        // id is added. Disband is refused when given a party id.
        if (fits) Assert.Equal(kind, Build().Kind);
        else Assert.Throws<ArgumentException>(Build);
    }
}
