/*
 * Draws the local player and remote actors as LayeredCharacter nodes from simulation positions
 * given in micro-pixels. Each Present call places the local character at a fixed screen column and
 * positions remotes relative to it. It also creates characters for newly sampled actors and frees
 * those no longer sampled. With the --capture-character-game user argument, a wardrobe preview is
 * added, and five seconds after a local player appears two viewport screenshots are saved.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quavenia.Simulation;

namespace Quavenia.Client;

public partial class ActorView : Node2D
{
    public Dictionary<string, string> EquipmentAppearances { get; set; } = new();
    public LayeredCharacter LocalCharacter => _local;

    private LayeredCharacter _local = null!;
    /// <summary>
    /// Remote characters keyed by actor id; any entry not sampled during a Present call is freed at
    /// the end of that call.
    /// </summary>
    private readonly Dictionary<string, LayeredCharacter> _remotes = new(StringComparer.Ordinal);
    /// <summary>
    /// Clip names already logged, so each clip name is printed only once in capture mode.
    /// </summary>
    private readonly HashSet<string> _observedClips = new(StringComparer.Ordinal);
    private bool _hasLocalPlayer;
    private double _captureDelay;
    private bool _captureDone;

    public override void _Ready()
    {
        _local = new LayeredCharacter { Name = "LocalCharacter", Visible = false };
        AddChild(_local);
        if (OS.GetCmdlineUserArgs().Contains("--capture-character-game"))
            AddChild(new CharacterWardrobe { Name = "AppearancePreview", Subject = () => _local });
    }

    public void Present(FixedVector2 localPosition, bool hasLocalPlayer,
        RemoteActorInterpolationBuffer? remoteActors, double? remoteRenderTick,
        string? localSessionId, CharacterMotion motion, float colliderHalfHeight)
    {
        _hasLocalPlayer = hasLocalPlayer;
        _local.Visible = hasLocalPlayer;
        // Collects actors sampled this call; when there is no local player it stays empty, so
        // every remote is removed below.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (hasLocalPlayer)
        {
            // Micro-pixels to pixels: 2_500_000 becomes 2.5.
            var localX = localPosition.XMicroPixels / 1_000_000.0;
            var cameraOffset = WorldProjection.CameraVerticalOffset(localPosition);
            // Baseline 300 plus world Y minus camera offset: Y 10_000_000 with offset 4 gives 306,
            // and a half height of 12 then places the character at 318.
            var localY = 300f + (float)(localPosition.YMicroPixels / 1_000_000.0) - cameraOffset;
            // X is pinned to 320, so the world scrolls around the local character; remotes are
            // offset from this same anchor.
            _local.Position = new Vector2(320f,
                Mathf.Round(localY + colliderHalfHeight));
            _local.SetMotion(motion.VelocityX, motion.VelocityY, motion.Grounded);
            if (OS.GetCmdlineUserArgs().Contains("--capture-character-game") &&
                _observedClips.Add(_local.Clock.ClipName))
                GD.Print($"[CharacterGame] observed={_local.Clock.ClipName}");
            if (remoteActors is not null && remoteRenderTick is not null)
                foreach (var actorId in remoteActors.ActorIds)
                {
                    // Skips the local player's own entry so it is not drawn twice.
                    if (string.Equals(actorId, localSessionId, StringComparison.Ordinal)) continue;
                    var state = remoteActors.Sample(actorId, remoteRenderTick.Value);
                    // An actor with no sample at this tick is not marked seen and is freed below.
                    if (state is null) continue;
                    seen.Add(actorId);
                    if (!_remotes.TryGetValue(actorId, out var remote)) { remote = new LayeredCharacter(); AddChild(remote); _remotes.Add(actorId, remote); }
                    // Remote equipment appearances
                    var remoteEquip = EquipmentAppearances.GetValueOrDefault(actorId, "");
                    // Only the four listed ids reach the main hand; any other value, including a
                    // missing entry, passes null.
                    remote.EquipVisual("main_hand",
                        remoteEquip == "wep_sword_iron_01" || remoteEquip == "tool_pickaxe_iron_01" ||
                        remoteEquip == "tool_axe_stone_01" || remoteEquip == "tool_buildhammer_basic_01"
                            ? remoteEquip : null);
                    // Remote X relative to the local one: remote at 400 px and local at 100 px
                    // gives 320 + 300 = 620.
                    var remoteX = 320f + (float)(state.PositionXMicroPixels / 1_000_000.0 - localX);
                    var remoteY = 300f + (float)(state.PositionYMicroPixels / 1_000_000.0)
                        - cameraOffset + colliderHalfHeight;
                    remote.Position = new Vector2(Mathf.Round(remoteX), Mathf.Round(remoteY));
                    remote.SetMotion((float)(state.VelocityXMicroPixelsPerSecond / 1_000_000.0),
                        (float)(state.VelocityYMicroPixelsPerSecond / 1_000_000.0),
                        state.IsGrounded);
                }
        }
        // ToArray snapshots the keys so the dictionary can be modified inside the loop.
        foreach (var staleActor in _remotes.Keys.Where(id => !seen.Contains(id)).ToArray())
        {
            _remotes[staleActor].QueueFree();
            _remotes.Remove(staleActor);
            if (OS.GetCmdlineUserArgs().Contains("--capture-character-game"))
                GD.Print("[CharacterGame] remote_visual_removed");
        }
    }

    /// <summary>
    /// Mining picks the pickaxe, otherwise the hammer.
    /// </summary>
    public void ShowToolUse(bool mining) => _local.PlayAction("tool_swing", mining ? CharacterWeapon.Pickaxe : CharacterWeapon.Hammer);
    /// <summary>
    /// Unknown actor ids are ignored; remote actions always use the sword.
    /// </summary>
    public void PlayRemoteAction(string actorId, string clip, int facing)
    { if (_remotes.TryGetValue(actorId, out var r)) r.PlayAction(clip, CharacterWeapon.Sword, facing); }
    public override void _Process(double delta)
    {
        // Runs only in capture mode, only once, and only after a local player has been shown.
        if (!_hasLocalPlayer || _captureDone || !OS.GetCmdlineUserArgs().Contains("--capture-character-game")) return;
        _captureDelay += delta; if (_captureDelay < 5.0) return;
        _captureDone = true; Capture();
    }
    private async void Capture()
    {
        // Waits a process frame and then a post-draw so the viewport texture holds a fully
        // rendered frame.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var output = ProjectSettings.GlobalizePath("res://../../art/evidence/character_v2/character_in_game.png");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // SavePng returns a Godot Error value, which is logged rather than thrown.
        var error = GetViewport().GetTexture().GetImage().SavePng(output);
        GD.Print($"[CharacterGame] screenshot={error}; localClip={_local.Clock.ClipName}; remotes={_remotes.Count}; path={output}");

        // Equip full iron set and capture wardrobe screenshot
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = Key.F2, Keycode = Key.F2, Pressed = true });
        // Lets the injected F2 key event be processed before the wardrobe controls are searched.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var wardrobe = GetNode<CharacterWardrobe>("AppearancePreview");
        // Presses every CheckButton descendant whose text starts with "Iron"; the following frame
        // waits let those changes render.
        foreach (var n in wardrobe.FindChildren("*", "CheckButton", true, false))
            if (n is CheckButton cb && cb.Text.StartsWith("Iron", StringComparison.Ordinal)) cb.ButtonPressed = true;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var wardrobeOutput = ProjectSettings.GlobalizePath("res://../../art/evidence/character_v2/character_equipped_in_game.png");
        var wardrobeError = GetViewport().GetTexture().GetImage().SavePng(wardrobeOutput);
        // Equipped is true only when the helmet, chest, legs and boots flags are all set.
        GD.Print($"[CharacterGame] wardrobe_screenshot={wardrobeError}; equipped={_local.Appearance.Helmet && _local.Appearance.Chest && _local.Appearance.Legs && _local.Appearance.Boots}");  }
}
