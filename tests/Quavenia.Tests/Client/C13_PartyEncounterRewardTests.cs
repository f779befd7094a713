/*
 * Tests three client models for the shared mine: the party panel's command guards, the encounter
 * HUD built from mine snapshots, and the reward panel's claim flow. The ids are shared across the
 * tests. Snapshot builds a snapshot of the Run id with Me, Ally and a third member, and each test
 * picks its tick, room, guardian state and outcome.
 */
using Quavenia.Client;
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Client;

public sealed class C13_PartyEncounterRewardTests
{
    private static readonly ProtocolVersion Version = HandshakeProtocol.CurrentVersion;
    private static readonly Guid Me = Guid.NewGuid(), Ally = Guid.NewGuid(), Third = Guid.NewGuid(), Run = Guid.NewGuid();

    [Fact]
    public void C13_PartyPanel_GuardsEachCommandByMembershipLeadershipAndWhatIsInFlight()
    {
        var party = new PartyPanelModel();
        var partyId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        // With no party id, the player is outside a party and holds one invitation from Ally with
        // 30.5 seconds left.
        party.Update(new PartyStateMessage(Version, null, 1, [], null, [new(partyId, Ally, "Ada", now.AddSeconds(30.5))]), Me);
        Assert.True(!party.InParty && party.CanCreate(0) && party.CanAccept(partyId, 0) && !party.CanLeave(0));
        // The half second is dropped from the count, and an invitation with only that half second
        // left is no longer listed.
        Assert.Equal(30, party.Invitations(now).Single().SecondsLeft);
        Assert.Empty(party.Invitations(now.AddSeconds(30)));

        party.Update(new PartyStateMessage(Version, partyId, 2, [new(Me, "Me", true, true, 0), new(Ally, "Ada", false, false, 0)], null, []), Me);
        Assert.True(party.InParty && party.IsLeader && !party.CanCreate(0) && party.CanInvite(0) && party.CanEnter(0));
        Assert.Equal([("LEADER", true), ("AWAY", false)], party.Rows().Select(r => (r.Marker, r.IsSelf)));
        Assert.Equal("Open Broken Mine", party.EnterLabel);

        var enter = Guid.NewGuid();
        Assert.True(party.Pending.TryBegin("enter", enter, 0));
        // The in-flight enter command blocks another until it resolves.
        Assert.False(party.CanEnter(0));
        // A failed result clears the pending enter and shows the reason code as text with the
        // error flag, so entering is allowed again.
        party.Resolve(new PartyCommandResultMessage(Version, enter, PartyCommandKind.EnterEncounter, false, "run_full", false));
        Assert.Equal(("The run is full.", true), (party.Banner, party.BannerIsError));
        Assert.True(party.CanEnter(0));
    }

    private static MineSnapshotMessage Snapshot(long tick, byte room, byte guardian = 0, byte outcome = 0) =>
        new(Version, Run, Me.ToString("N"), tick, room, outcome, guardian, 900, 1500, 2300, guardian == 5, 0, 90,
            [new(Me.ToString("N"), 1, 250, 72, 100, true, true, false, 0), new(Ally.ToString("N"), 3, 200, 100, 100, true, true, false, 25),
             new(Third.ToString("N"), 2, 330, 0, 100, false, true, false, 0)], [],
            new MineTelegraphMessage("guardian", "slam", 1, 300, 0, 80, 0, 0, 1, 90, 145, 160, Me.ToString("N")), null, [],
            new MineSelfMessage([new(1, "shield_bash", "Shield Bash", 0, true, true), new(2, "taunt", "Taunt", 45, true, true),
                new(3, null!, null!, 0, false, false), new(4, "rally", "Rally", 0, true, false), new(5, "brace", "Brace", 0, false, true),
                new(6, null!, null!, 0, false, false)], 80, 20, 100, 15));

    [Fact]
    public void C13_EncounterHud_DerivesFramesCuesAndSlotsFromTheSnapshot()
    {
        var model = new EncounterHudModel();
        // Only Ally has a display name here; members missing from the map show as Player.
        model.Update(Snapshot(100, 2, guardian: 5), Me, new Dictionary<string, string> { [Ally.ToString("N")] = "Ada" });
        model.Update(Snapshot(90, 0), Me, new Dictionary<string, string>()); // older tick of the same run: dropped

        Assert.Equal(("Guardian Hall", "Defeat the Stone Guardian"), (model.RoomName, model.Objective));
        Assert.Equal([("Player", true, ""), ("Ada", false, "SHIELD"), ("Player", false, "DOWN")],
            model.Frames().Select(f => (f.Name, f.IsSelf, f.Status)));
        // A guardian state of 5 reports the exposed phase.
        Assert.Equal(("EXPOSED: strike now", 0.6), (model.Boss()!.Phase, model.Boss()!.HealthFraction));
        var cue = model.Cues().Single();
        // The cue aims at the player because the telegraph names Me as its target.
        Assert.Equal((TelegraphPhase.Warning, "ring", "SLAM in 1.5s: JUMP", true), (cue.Phase, cue.ShapeName, cue.Label, cue.AimsAtSelf));
        // Slot states follow the self slots in order. Empty slots give an empty string. The flags
        // that are false on rally and on brace give LOCKED and NO RESOURCE.
        Assert.Equal(["READY", "1.5s", "", "LOCKED", "NO RESOURCE", ""], model.SlotCues().Select(s => s.State));
        Assert.Equal(0.5, model.Resources!.Value.DodgeCooldownSeconds);

        // A later tick with outcome 1 finishes the run.
        model.Update(Snapshot(170, 2, outcome: 1), Me, new Dictionary<string, string>());
        Assert.Empty(model.Cues()); // resolved cues do not linger
        Assert.True(model.Finished && model.Objective == "The Stone Guardian is defeated.");
    }

    [Fact]
    public void C13_RewardPanel_ClaimsOncePerRun_AndSaysWhatWasHeldBack()
    {
        var rewards = new RewardPanelModel();
        Assert.False(rewards.HasPending);
        // A won run leaves a reward pending for that run.
        rewards.Finish(new RewardPanelModel.RunResult(Run, 1, true), []);
        Assert.Equal(("Victory: the Stone Guardian is defeated.", "Your rewards are on their way."), (rewards.ResultHeadline, rewards.ResultDetail));
        Assert.Equal([Run], rewards.RunsWithPending);

        Assert.True(rewards.BeginClaim(Run, 0));
        // While a claim is in flight, neither CanClaim nor another claim succeeds.
        Assert.False(rewards.CanClaim(Run, 10) || rewards.BeginClaim(Run, 10));
        rewards.Resolve(new RewardClaimResultMessage(Version, Run, false, "rate_limited", []));
        // A refused claim raises an error banner and makes the run claimable again.
        Assert.True(rewards.BannerIsError && rewards.CanClaim(Run, 10));

        rewards.Resolve(new RewardClaimResultMessage(Version, Run, true, null,
            [new("iron_ingot", "granted", null), new("relic", "held", "inventory_full")]));
        Assert.Equal([("iron_ingot", "granted"), ("relic", "held")], rewards.Rows(Run).Select(r => (r.RewardId, r.Status)));
        // The banner names the held reward's reason, while the detail still reports the claim.
        Assert.Equal(("Some rewards were held back: Your inventory is full.", "Your rewards are claimed."), (rewards.Banner, rewards.ResultDetail));
        // Once claimed, the run has nothing pending and cannot be claimed again.
        Assert.False(rewards.HasPending || rewards.BeginClaim(Run, 20));

        var lost = Guid.NewGuid();
        rewards.Finish(new RewardPanelModel.RunResult(lost, 2, false), []);
        Assert.Equal(("Defeat: the party has fallen.", "You did not do enough in this run to earn a reward."), (rewards.ResultHeadline, rewards.ResultDetail));
        // A lost run earns no reward, so there is nothing to claim.
        Assert.False(rewards.HasPending || rewards.CanClaim(lost, 30));
    }
}
