using System.Text.Json;
using Godot;
using Quavenia.Domain;
using Quavenia.Inventory;
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.World;

namespace Quavenia.Client;

public partial class ClientMain : Node2D
{
    /// <summary>
    /// Lets four frames render and a short pause pass, then saves the viewport as a PNG named after the
    /// shot in the given directory and logs which encounter panels were showing at that moment.
    /// </summary>
    private async Task RunEncounterPreviewShotAsync(string directory, EncounterHud hud, string name)
    {
        // Waiting several process frames lets the HUD lay out and draw before the capture, so the
        // saved image matches the logged panel state.
        for (var i = 0; i < 4; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        await Task.Delay(120);
        // The PNG file name is the shot name, so a repeated name overwrites the earlier image in
        // the same directory.
        GetViewport().GetTexture().GetImage().SavePng(Path.Combine(directory, name + ".png"));
        StructuredLog.Write("info", "encounter_preview_shot", _correlationId,
            new { name, hud.PartyOpen, hud.RewardOpen, hud.ArenaVisible, hud.ArenaSummary });
    }

    /// <summary>
    /// A staged mine snapshot for previews: the local player, a guarding ally and a downed third player in
    /// the given room, with the local player's six ability slots.
    /// </summary>
    private static MineSnapshotMessage PreviewMineSnapshot(ProtocolVersion version, Guid run, Guid me, Guid ally, Guid third,
        long tick, byte room, byte guardian, MineTelegraphMessage telegraph, IReadOnlyList<MineGoblinMessage>? goblins = null,
        int rubble = 0, byte outcome = 0, int guardianHealth = 900, IReadOnlyList<MineHitMessage>? hits = null)
    {
        // Each player's position is offset inside the room's block of 1000, so room 2 puts the
        // local player at 2250, the ally at 2200 and the downed third player at 2330.
        IReadOnlyList<MinePlayerMessage> players =
        [
            new MinePlayerMessage(me.ToString("N"), 1, room * 1000 + 250, 72, 100, true, true, false, 0),
            new MinePlayerMessage(ally.ToString("N"), 3, room * 1000 + 200, 100, 100, true, true, false, 25),
            new MinePlayerMessage(third.ToString("N"), 2, room * 1000 + 330, 0, 100, false, true, false, 0)
        ];
        IReadOnlyList<MineSlotMessage> slots =
        [
            new MineSlotMessage(1, "shield_bash", "Shield Bash", 0, true, true),
            new MineSlotMessage(2, "taunt", "Taunt", 90, true, true),
            new MineSlotMessage(3, "brace", "Brace", 0, true, true),
            new MineSlotMessage(4, "guarding_stance", "Guarding Stance", 0, false, true),
            new MineSlotMessage(5, "shield_rush", "Shield Rush", 0, true, false),
            new MineSlotMessage(6, null, null, 0, false, false)
        ];
        // The flag after the two fixed values is true only when guardian is 5, and null goblin or
        // hit lists become empty arrays so the snapshot never carries null collections.
        return new MineSnapshotMessage(version, run, me.ToString("N"), tick, room, outcome, guardian, guardianHealth,
            1500, 2300, guardian == 5, rubble, 90, players, goblins ?? Array.Empty<MineGoblinMessage>(), telegraph, null,
            hits ?? Array.Empty<MineHitMessage>(), new MineSelfMessage(slots, 80, 20, 100, 0));
    }

    /// <summary>
    /// A staged owned item for previews at 80 of 100 durability; a bound item records its binding the given
    /// number of minutes before now.
    /// </summary>
    private static OwnedInstance PreviewOwnedInstance(DateTimeOffset now, string def, string rarity = "common", string slot = "",
        RelicRoll? roll = null, BindPolicy policy = default, int ago = 0)
    {
        var instanceId = Guid.NewGuid();
        // Only a non-default bind policy records a binding time; with the default policy boundAt
        // stays null and ago is ignored, so ago=30 with now=12:00 gives 11:30 only for a bound
        // item.
        DateTimeOffset? boundAt = policy != default ? now.AddMinutes(-ago) : null;
        return new OwnedInstance(instanceId, def, rarity, 80, 100, slot,
            ItemBinding.Describe(instanceId, policy, boundAt, now), now, roll);
    }
}
