using System;
using System.Collections.Generic;
using System.Linq;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>
/// The lobby's whole truth about one party: the last <see cref="PartyStateMessage"/>, plus the derived
/// rules the panel's guards (the single pending-per-command gate) and its view both read. Pure data in,
/// so it is testable without Godot.
/// </summary>
public sealed partial class PartyPanelModel
{
    /// <summary>
    /// This matches the limit quoted in the "party_full" message below. CanInvite stops at 5
    /// members, so the client never offers a sixth slot.
    /// </summary>
    public const int Capacity = 5;

    /// <summary>The commands still awaiting their result.</summary>
    public PendingCommands Pending { get; } = new();

    public PartyStateMessage? State { get; private set; }
    public Guid Self { get; private set; }
    public string Banner { get; private set; } = "";
    public bool BannerIsError { get; private set; }

    public bool InRun => State?.Run is not null;
    public bool RunOpen => State?.Run is { Open: true };
    /// <summary>
    /// This is false when there is no state, and also when Self is not in the roster at all, for
    /// example before the first Update.
    /// </summary>
    public bool IsLeader => State is not null && State.Members.Any(m => m.CharacterId == Self && m.IsLeader);

    /// <summary>
    /// The whole snapshot is replaced and nothing is merged. Banner and Pending are left as they
    /// are, because they change only through Resolve and the guards.
    /// </summary>
    public void Update(PartyStateMessage state, Guid self)
    {
        State = state;
        Self = self;
    }

    /// <summary>
    /// Every member as a row: display name, leader and connection flags, whether it is the player, and
    /// a marker ("LEADER", "AWAY" or none).
    /// </summary>
    public IReadOnlyList<PartyRow> Rows()
    {
        if (State is null)
            return [];

        // Leader is checked first, so a disconnected leader still reads "LEADER" and never "AWAY".
        // Only connected members who are not leader get the empty marker.
        return State.Members.Select(m => new PartyRow(
            m.CharacterId, m.DisplayName, m.IsLeader, m.Connected,
            IsSelf: m.CharacterId == Self,
            Marker: m.IsLeader ? "LEADER" : m.Connected ? "" : "AWAY")).ToArray();
    }

    /// <summary>The invitations currently on offer, with the seconds left before each expires.</summary>
    public IReadOnlyList<InvitationRow> Invitations(DateTimeOffset now)
    {
        if (State is null)
            return [];

        // The remaining time is truncated to whole seconds, and rows at zero are dropped. An
        // invitation with 0.9 s left becomes 0 and is hidden, so a row never shows a countdown of
        // 0.
        return State.Invitations
            .Select(i => new InvitationRow(i.PartyId, i.InvitedByName,
                SecondsLeft: Math.Max(0, (int)(i.ExpiresAt - now).TotalSeconds)))
            .Where(r => r.SecondsLeft > 0)
            .ToArray();
    }

    /// <summary>Whether the create guard may send the command.</summary>
    public bool CanCreate(long now) => !InParty && !Pending.IsPending("create", now);

    /// <summary>Whether the invite guard may open its dialog: leader, party not full, nothing pending.</summary>
    public bool CanInvite(long now) => IsLeader
        && State!.Members.Count < Capacity
        && !Pending.IsPending("invite", now);

    /// <summary>Whether the leave guard may send the command.</summary>
    public bool CanLeave(long now) => InParty && !Pending.IsPending("leave", now);

    /// <summary>Whether the enter guard may send the command.</summary>
    public bool CanEnter(long now)
    {
        // Each command has its own pending key, so a create in flight never blocks a leave. Accept
        // keys are per party, which means two different invitations can be accepted at once.
        if (!InParty || Pending.IsPending("enter", now))
            return false;

        // Once the party has a run, any member not yet inside may enter while it is open; otherwise
        // only the leader may open one.
        return State!.Run is not null ? State.Run.Open && !SelfInside() : IsLeader;
    }

    /// <summary>Whether the exit guard may send the command.</summary>
    public bool CanExit(long now) => InRun && SelfInside() && !Pending.IsPending("exit", now);

    /// <summary>Whether the accept guard, keyed per invitation, may send the command.</summary>
    public bool CanAccept(Guid partyId, long now) => !InParty && !Pending.IsPending($"accept:{partyId:N}", now);

    /// <summary>Whether the roster names the player inside the run.</summary>
    public bool SelfInside() => State?.Members.FirstOrDefault(m => m.CharacterId == Self)?.Seat == 1;

    /// <summary>The location button's label: what it does now.</summary>
    public string EnterLabel => State?.Run is null ? "Open Broken Mine" : SelfInside() ? "In the mine" : "Enter Broken Mine";

    /// <summary>
    /// Resolve the pending command for the result and set the one banner: cleared on success,
    /// otherwise the explained rejection.
    /// </summary>
    public void Resolve(PartyCommandResultMessage result)
    {
        // The pending entry is released before the banner changes, whether the result was accepted
        // or not. A rejection therefore frees the guard, and the player can retry at once.
        Pending.Resolve(result.OperationId);

        if (result.Accepted)
        {
            Banner = "";
            BannerIsError = false;
        }
        else
        {
            // Unknown codes fall through to a generic message that quotes the raw code. A null or
            // empty code yields an empty banner that is still flagged as an error.
            Banner = Explain(result.RejectionCode);
            BannerIsError = true;
        }
    }

    /// <summary>Maps a rejection code to a message for the player.</summary>
    public static string Explain(string code) => code switch
    {
        null or "" => "",
        "party_full" => "The party is full (5 members).",
        "not_in_party" => "You are not in a party.",
        "already_in_party" => "You are already in a party.",
        "leader_only" => "Only the party leader can do that.",
        "invitation_invalid" => "That invitation is no longer valid.",
        "already_inside" => "You are already inside.",
        "encounter_unknown" => "That encounter does not exist.",
        "wrong_region" => "This encounter is not in this region.",
        "run_full" => "The run is full.",
        "rate_limited" => "Too fast. Try again in a moment.",
        "party_unavailable" => "The party service is unavailable. Try again.",
        "operation_id_reused" => "That request was already used.",
        _ => $"That was not allowed ({code}).",
    };
}
