/*
 * Wire records carry one moment of a Mine run: a snapshot of room, guardian, rubble, players,
 * goblins, telegraphs and recent hits, plus an optional self view of the receiving player's six
 * ability slots and resources. Each constructor checks its inputs and throws ArgumentException
 * before assigning anything, so no instance holds out-of-range values. MineHitMessage has no
 * checks of its own; its ids and damage are checked only when it appears in a snapshot's hit list.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Quavenia.Protocol;

// Wire records mirror Mine's integer/enumeration fields while rejecting values that cannot represent a valid immediate Mine state.

public sealed record MineHitMessage(string PlayerId, string SourceId, string Attack, int Damage, bool Dodged, long Tick);

public sealed record MineSelfMessage
{
    /// <summary>
    /// Because System.Text.Json deserializes through this constructor, bad wire data throws instead
    /// of producing an object.
    /// </summary>
    [JsonConstructor]
    public MineSelfMessage(System.Collections.Generic.IReadOnlyList<MineSlotMessage> slots, int stamina, int guard, int focus, int dodgeReadyInTicks)
    {
        // Requires exactly six slots whose numbers are distinct and within 1..6, so each number
        // appears once; for example, slot numbers 1,2,3,4,5,5 give five distinct values and throw.
        // A null AbilityId passes, but a non-null one must satisfy IsId.
        if (slots is null || slots.Count != 6 || stamina < 0 || guard < 0 || focus < 0 || dodgeReadyInTicks < 0 || slots.Select(s => s.Slot).Distinct().Count() != 6 || slots.Any(s => s.Slot is < 1 or > 6 || s.ReadyInTicks < 0 || (s.AbilityId is not null && !MineProtocol.IsId(s.AbilityId)) || s.Name is { Length: > 40 }))
            throw new ArgumentException("Mine self view fields are invalid.");
        Slots = slots;
        Stamina = stamina;
        Guard = guard;
        Focus = focus;
        DodgeReadyInTicks = dodgeReadyInTicks;
    }

    public System.Collections.Generic.IReadOnlyList<MineSlotMessage> Slots { get; }
    public int Stamina { get; }
    public int Guard { get; }
    public int Focus { get; }
    public int DodgeReadyInTicks { get; }
}

public sealed record MineSnapshotMessage
{
    [JsonConstructor]
    public MineSnapshotMessage(ProtocolVersion protocolVersion, Guid runId, string youId, long tick, byte room, byte outcome,
        byte guardian, int guardianHealth, int guardianMaximumHealth, int guardianX, bool exposed, int rubbleProgress,
        int rubbleRequired, System.Collections.Generic.IReadOnlyList<MinePlayerMessage> players,
        System.Collections.Generic.IReadOnlyList<MineGoblinMessage> goblins, MineTelegraphMessage telegraph,
        MineTelegraphMessage collapse, System.Collections.Generic.IReadOnlyList<MineHitMessage> hits, MineSelfMessage? self = null)
    {
        // The protocol version goes to MineProtocol.Require before any other field is checked.
        MineProtocol.Require(protocolVersion);
        // Health pairs must satisfy 0 ≤ health ≤ maximum. Player count must be 1..MaximumPlayers,
        // while goblins and hits may be empty up to their limits. Player ids must be unique.
        if (runId == Guid.Empty || !MineProtocol.IsId(youId) || tick < 0 || room > 2 ||
            outcome > 2 || guardian > 6 || guardianHealth < 0 ||
            guardianMaximumHealth < guardianHealth || rubbleProgress < 0 || rubbleRequired < 0 || players is null || goblins is null ||
            hits is null || players.Count is < 1 or > MineProtocol.MaximumPlayers || goblins.Count > MineProtocol.MaximumGoblins ||
            hits.Count > MineProtocol.MaximumHits ||
            players.Select(p => p.Id).Distinct().Count() != players.Count ||
            players.Any(p => !MineProtocol.IsId(p.Id) || p.Role is < 1 or > 3 || p.Health < 0 || p.MaximumHealth < p.Health || p.Shield < 0) ||
            goblins.Any(g => !MineProtocol.IsId(g.Id) || g.Health < 0 || g.MaximumHealth < g.Health) ||
            hits.Any(h => !MineProtocol.IsId(h.PlayerId) || !MineProtocol.IsId(h.SourceId) || !MineProtocol.IsId(h.Attack) || h.Damage < 0))
        {
            throw new ArgumentException("Mine snapshot fields are invalid.");
        }
        // Fields are assigned only after every check has passed.
        ProtocolVersion = protocolVersion; RunId = runId; YouId = youId; Tick = tick; Room = room; Outcome = outcome;
        Guardian = guardian; GuardianHealth = guardianHealth; GuardianMaximumHealth = guardianMaximumHealth;
        GuardianX = guardianX; Exposed = exposed; RubbleProgress = rubbleProgress; RubbleRequired = rubbleRequired;
        Players = players; Goblins = goblins; Telegraph = telegraph; Collapse = collapse; Hits = hits; Self = self;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid RunId { get; }
    public string YouId { get; }
    public long Tick { get; }
    public byte Room { get; }
    public byte Outcome { get; }
    public byte Guardian { get; }
    public int GuardianHealth { get; }
    public int GuardianMaximumHealth { get; }
    public int GuardianX { get; }
    public bool Exposed { get; }
    public int RubbleProgress { get; }
    public int RubbleRequired { get; }
    public System.Collections.Generic.IReadOnlyList<MinePlayerMessage> Players { get; }
    public System.Collections.Generic.IReadOnlyList<MineGoblinMessage> Goblins { get; }
    public MineTelegraphMessage Telegraph { get; }
    public MineTelegraphMessage Collapse { get; }
    public System.Collections.Generic.IReadOnlyList<MineHitMessage> Hits { get; }
    /// <summary>
    /// Null when the caller omits the self view, since that parameter defaults to null.
    /// </summary>
    public MineSelfMessage? Self { get; }
}
