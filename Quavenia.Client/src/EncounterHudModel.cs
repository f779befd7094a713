/*
 * Turns the server's latest mine snapshot, the local player's guid and a map from player id to
 * display name into ready-made HUD values: party frames, room and objective text, the boss bar,
 * hazard prompts, ability slot states, resources and hits on the local player. Update is the only
 * writer; every other member reads the stored snapshot and returns empty, null or blank results
 * until Update has run or after Clear. Tick counts become seconds through TicksPerSecond, and an
 * older snapshot from the same run is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quavenia.Protocol;
using Quavenia.Simulation.Group;

namespace Quavenia.Client;

/// <summary>
/// What one frame of the encounter HUD needs, derived from the server's
/// snapshot and the client's known names.
/// </summary>
public sealed class EncounterHudModel
{
    /// <summary>
    /// Divisor for every tick-to-seconds conversion here; for example, 45 ticks show as 1.5s.
    /// </summary>
    public const int TicksPerSecond = 30;

    public MineSnapshotMessage? Snapshot { get; private set; }
    public Guid Self { get; private set; }
    /// <summary>
    /// With no snapshot, Active and Finished are both false; any nonzero Outcome counts as
    /// finished.
    /// </summary>
    public bool Active => Snapshot is not null && Snapshot.Outcome == 0;
    public bool Finished => Snapshot is { Outcome: not 0 };
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. IsSelf, AimsAtSelf and HitsOnSelf
    /// compare snapshot ids against this string, so they only match ids in that form.
    /// </summary>
    public string SelfId => Self.ToString("N");

    public void Update(MineSnapshotMessage snapshot, Guid self,
        IReadOnlyDictionary<string, string> names)
    {
        // Only snapshots of the same run are compared. A new RunId is accepted even with a lower
        // tick, and an equal tick replaces the stored snapshot.
        if (Snapshot is not null && snapshot.RunId == Snapshot.RunId
            && snapshot.Tick < Snapshot.Tick)
        {
            // Under packet loss the unreliable snapshot channel can
            // deliver out of order; a stale one would briefly show old
            // health and a cue that already resolved.
            return;
        }
        Snapshot = snapshot;
        Self = self;
        // The dictionary is kept as passed, not copied, so later changes by the caller show up in
        // Frames.
        _names = names;
    }

    /// <summary>
    /// Only the snapshot is dropped; Self and the names stay until the next Update.
    /// </summary>
    public void Clear() => Snapshot = null;

    /// <summary>
    /// Any byte outside the three listed roles shows as "?".
    /// </summary>
    public static string RoleName(byte role) => (CombatRole)role switch
    {
        CombatRole.Vanguard => "Vanguard",
        CombatRole.Striker => "Striker",
        CombatRole.Warden => "Warden",
        _ => "?",
    };

    /// <summary>The whole group, everyone sees everyone.</summary>
    public IReadOnlyList<GroupFrame> Frames() =>
        Snapshot == null
            ? Array.Empty<GroupFrame>()
            : Snapshot.Players
                .Select(p => new GroupFrame(
                    p.Id,
                    _names.GetValueOrDefault(p.Id) ?? "Player",
                    RoleName(p.Role),
                    p.Health,
                    p.MaximumHealth,
                    p.MaximumHealth == 0 ? 0 : (double)p.Health / p.MaximumHealth,
                    p.Alive,
                    p.Connected,
                    p.Shield,
                    IsSelf: p.Id == SelfId,
                    Status: !p.Alive ? "DOWN" : !p.Connected ? "AWAY" : p.Shield > 0 ? "SHIELD" : ""))
                .ToArray();

    /// <summary>
    /// The cast to a nullable enum makes a missing snapshot fall through to the empty string, the
    /// same as an unknown room.
    /// </summary>
    public string RoomName => (MineRoom?)Snapshot?.Room switch
    {
        MineRoom.EntryHall => "Entry Hall",
        MineRoom.Gallery => "Collapsing Gallery",
        MineRoom.GuardianHall => "Guardian Hall",
        _ => "",
    };

    /// <summary>A plain objective line: always one thing to do.</summary>
    public string Objective =>
        Snapshot == null ? "" :
        Snapshot.Outcome == (byte)MineOutcome.Completed ? "The Stone Guardian is defeated." :
        Snapshot.Outcome == (byte)MineOutcome.Failed ? "The party has fallen." :
        (MineRoom)Snapshot.Room switch
        {
            MineRoom.EntryHall => $"Defeat the goblins ({Snapshot.Goblins.Count(g => g.Health == 0)}/{Snapshot.Goblins.Count})",
            MineRoom.Gallery =>
                $"Clear the rubble ({(Snapshot.RubbleRequired == 0 ? 0 : 100 * Snapshot.RubbleProgress / Snapshot.RubbleRequired)}%), hold E together",
            _ => "Defeat the Stone Guardian",
        };

    public BossFrame? Boss()
    {
        // Also returns null when there is no snapshot, because the property pattern does not match
        // null.
        if (Snapshot is not { Room: (byte)MineRoom.GuardianHall })
        {
            return null;
        }
        string label = (GuardianState)Snapshot.Guardian switch
        {
            GuardianState.Dormant => "Dormant",
            GuardianState.Opening => "Awakening",
            GuardianState.Telegraph => "Winding up",
            GuardianState.Active => "Striking",
            GuardianState.Recover => "Recovering",
            GuardianState.Exposed => "EXPOSED: strike now",
            GuardianState.Defeated => "Defeated",
            _ => "",
        };
        // A zero maximum gives a fraction of 0 instead of dividing by zero.
        return new BossFrame(
            "Stone Guardian",
            Snapshot.GuardianHealth,
            Snapshot.GuardianMaximumHealth,
            Snapshot.GuardianMaximumHealth == 0
                ? 0
                : (double)Snapshot.GuardianHealth / Snapshot.GuardianMaximumHealth,
            label,
            Snapshot.Exposed);
    }

    public IReadOnlyList<TelegraphCue> Cues()
    {
        if (Snapshot == null)
        {
            return Array.Empty<TelegraphCue>();
        }
        var cues = new List<TelegraphCue>();
        // OfType drops a missing Telegraph or Collapse, so there are zero to two cues, telegraph
        // first.
        foreach (MineTelegraphMessage cue in new[] { Snapshot.Telegraph, Snapshot.Collapse }.OfType<MineTelegraphMessage>())
        {
            // Example: with ActiveStartTick 100 and ActiveEndTick 130, tick 85 is Warning, tick
            // 110 is Active, and tick 130 or later is Resolved because the end tick is exclusive.
            TelegraphPhase phase = Snapshot.Tick < cue.ActiveStartTick
                ? TelegraphPhase.Warning
                : Snapshot.Tick < cue.ActiveEndTick
                    ? TelegraphPhase.Active
                    : TelegraphPhase.Resolved;
            if (phase == TelegraphPhase.Resolved)
            {
                // Lingering is what separates "it happened" from "it is
                // happening": a flash after the hit teaches nothing.
                continue;
            }
            // At tick 85 with the start at 100 this is 0.5s. Once the cue is active it is clamped
            // to 0 instead of going negative.
            double remaining = Math.Max(0, (cue.ActiveStartTick - Snapshot.Tick) / (double)TicksPerSecond);
            string shape = (HazardKind)cue.Kind switch
            {
                HazardKind.Circle => "circle",
                HazardKind.Ring => "ring",
                _ => "box",
            };
            // Any kind other than Ring or Circle falls back to the box shape and STEP BACK,
            // matching the shape fallback above.
            string response = cue.Kind == (byte)HazardKind.Ring
                ? "JUMP"
                : cue.Kind == (byte)HazardKind.Circle
                    ? "MOVE AWAY"
                    : "STEP BACK";
            string name = cue.Attack.ToUpperInvariant();
            // Warning reads like "NAME in 0.5s: JUMP"; the active phase shows only the name with
            // an exclamation mark.
            string prompt = phase == TelegraphPhase.Warning
                ? $"{name} in {remaining:0.0}s: {response}"
                : $"{name}!";
            cues.Add(new TelegraphCue(
                cue.Attack, shape, phase, remaining, response, prompt,
                AimsAtSelf: cue.TargetId == SelfId, cue));
        }
        return cues;
    }

    public IReadOnlyList<SlotCue> SlotCues()
    {
        MineSelfMessage? self = Snapshot?.Self;
        if (self == null)
        {
            return Array.Empty<SlotCue>();
        }
        return self.Slots.Select(s =>
        {
            // A slot is ready only when all four conditions hold. Status checks them in this
            // order, so LOCKED outranks a cooldown, and a cooldown outranks a missing resource.
            bool ready = s.AbilityId != null && s.Unlocked && s.ReadyInTicks == 0 && s.Affordable;
            // An empty slot gets a blank status. For example, 15 ticks of cooldown show as "0.5s".
            string status = s.AbilityId == null ? ""
                : !s.Unlocked ? "LOCKED"
                : s.ReadyInTicks > 0 ? $"{s.ReadyInTicks / (double)TicksPerSecond:0.0}s"
                : !s.Affordable ? "NO RESOURCE"
                : "READY";
            return new SlotCue(s.Slot, s.Name ?? "(empty)", status, ready);
        }).ToArray();
    }

    public (int Stamina, int Guard, int Focus, double DodgeCooldownSeconds)? Resources
    {
        get
        {
            MineSelfMessage? self = Snapshot?.Self;
            // Null when there is no snapshot or the snapshot has no Self section.
            return self == null
                ? null
                : (self.Stamina, self.Guard, self.Focus, self.DodgeReadyInTicks / (double)TicksPerSecond);
        }
    }

    /// <summary>
    /// Returns an empty array both when there is no snapshot and when no hit targets the local
    /// player.
    /// </summary>
    public IReadOnlyList<MineHitMessage> HitsOnSelf() =>
        Snapshot?.Hits.Where(h => h.PlayerId == SelfId).ToArray() ?? Array.Empty<MineHitMessage>();

    /// <summary>
    /// Starts empty and is replaced on each accepted Update; names missing from it show as
    /// "Player".
    /// </summary>
    IReadOnlyDictionary<string, string> _names = new Dictionary<string, string>();
}
