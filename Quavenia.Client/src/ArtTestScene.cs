using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;

namespace Quavenia.Client;

// Manual import-and-render verification. This scene is isolated from simulation,
// save, networking, item, and recipe data.
public partial class ArtTestScene : Node2D
{
    /// <summary>
    /// Logical canvas size; _Draw spans its bands across this width, and every hand-placed
    /// coordinate in BuildPreview assumes it.
    /// </summary>
    private const int ViewWidth = 640;
    private const int ViewHeight = 360;

    /// <summary>
    /// Each Name is used twice: as the strip file suffix (assetId__name.png) and as the animation
    /// name inside SpriteFrames. With Loop false, attack and hurt play once and stop.
    /// </summary>
    private static readonly (string Name, double Fps, bool Loop)[] GoblinAnimations =
    {
        ("idle", 4.0, true),
        ("run", 8.0, true),
        ("attack", 10.0, false),
        ("hurt", 8.0, false)
    };

    /// <summary>
    /// Keyed by asset id alone, with ordinal comparison. On a hit, the category, cell size and
    /// state list passed to GetFrames are ignored, so a later call with other arguments gets the
    /// first result.
    /// </summary>
    private readonly Dictionary<string, SpriteFrames> _frameCache = new(StringComparer.Ordinal);

    public override void _Ready()
    {
        // A node's own drawing sits beneath its children, so the sprites and labels added next
        // still render over this background.
        QueueRedraw();
        BuildPreview();
        GD.Print($"[ArtTestScene] player rig human_layers_v2: {string.Join(", ", LayeredCharacter.AnimationData.Clips.Select(c => c.Name))}");
        GD.Print("[ArtTestScene] goblin states: idle, run, attack, hurt; death unavailable (PixelLab result expired)");
        // OS.GetCmdlineUserArgs only returns arguments given after "--", so the flag has to be
        // placed there.
        if (OS.GetCmdlineUserArgs().Contains("--art-capture", StringComparer.Ordinal))
            CaptureNextFrame();
    }

    /// <summary>
    /// Later rectangles paint over earlier ones. For example, the 16px band at y=294 covers the top
    /// of the dark band that starts at the same y, and the 4px strip at y=290 sits just above both.
    /// </summary>
    public override void _Draw()
    {
        DrawRect(new Rect2(0.0f, 0.0f, ViewWidth, ViewHeight), new Color("#131D25"), filled: true);
        DrawRect(new Rect2(0.0f, 32.0f, ViewWidth, 132.0f), new Color("#192731"), filled: true);
        DrawRect(new Rect2(0.0f, 166.0f, ViewWidth, 128.0f), new Color("#202B2E"), filled: true);
        DrawRect(new Rect2(0.0f, 294.0f, ViewWidth, 66.0f), new Color("#111A20"), filled: true);
        DrawRect(new Rect2(0.0f, 290.0f, ViewWidth, 4.0f), new Color("#9A7549"), filled: true);
        DrawRect(new Rect2(0.0f, 294.0f, ViewWidth, 16.0f), new Color("#302A28"), filled: true);
        DrawLine(new Vector2(0.0f, 166.0f), new Vector2(ViewWidth, 166.0f), new Color("#31454C"), 1.0f);
        DrawLine(new Vector2(0.0f, 294.0f), new Vector2(ViewWidth, 294.0f), new Color("#4A3E32"), 1.0f);
    }

    /// <summary>
    /// All positions are canvas pixels tuned by hand. Labels at y=76 sit above sprites whose
    /// origins differ: players are placed at y=142, while goblins use a top-left corner at y=110.
    /// </summary>
    private void BuildPreview()
    {
        AddLabel("QUAVENIA  /  ART-001  /  FOUNDER PACK v0.1", 12, 7, 12, new Color("#E6ECEB"), 450);
        AddLabel("PLAYER STATES", 12, 36, 9, new Color("#82CDD0"), 120);
        AddLabel("CAVE GOBLIN", 402, 36, 9, new Color("#D1B17B"), 120);
        // Players are spaced 70px apart starting at x=34. Only the two sword clips pass true,
        // which turns on the sword weapon layer.
        AddLayeredPlayer(34, "idle", false);
        AddLayeredPlayer(104, "run", false);
        AddLayeredPlayer(174, "jump", false);
        AddLayeredPlayer(244, "sword_light_01", true);
        AddLayeredPlayer(314, "sword_heavy_01", true);
        AddLabel("idle", 14, 76, 8, new Color("#D6DEDC"), 50);
        AddLabel("run", 89, 76, 8, new Color("#D6DEDC"), 50);
        AddLabel("jump", 157, 76, 8, new Color("#D6DEDC"), 50);
        AddLabel("light", 228, 76, 8, new Color("#D6DEDC"), 50);
        AddLabel("heavy", 298, 76, 8, new Color("#D6DEDC"), 50);
        // The four goblins share one cached SpriteFrames. Only the first call loads and slices the
        // strips; the other three just pick a different starting animation.
        AddActor("ene_goblin_cave_01", "enemies", new Vector2(395, 110), 32, 32, "idle", GoblinAnimations);
        AddActor("ene_goblin_cave_01", "enemies", new Vector2(445, 110), 32, 32, "run", GoblinAnimations);
        AddActor("ene_goblin_cave_01", "enemies", new Vector2(495, 110), 32, 32, "attack", GoblinAnimations);
        AddActor("ene_goblin_cave_01", "enemies", new Vector2(545, 110), 32, 32, "hurt", GoblinAnimations);
        AddLabel("idle", 394, 76, 8, new Color("#D6DEDC"), 40);
        AddLabel("run", 446, 76, 8, new Color("#D6DEDC"), 40);
        AddLabel("attack", 492, 76, 8, new Color("#D6DEDC"), 48);
        AddLabel("hurt", 546, 76, 8, new Color("#D6DEDC"), 40);
        AddLabel("death: missing", 393, 147, 8, new Color("#F0BC75"), 118);

        AddLabel("TERRAIN ATLAS  ·  16×16 WANG CELLS", 10, 171, 8, new Color("#BBD3CE"), 250);
        AddAtlasPreview("tile_grass_verdant_01", 8, 188, "GRASS / DIRT");
        AddAtlasPreview("tile_stone_verdant_01", 82, 188, "STONE");
        AddStatic("terrain/tile_platform_wood_01.png", new Vector2(158, 194), "WOOD", 160, 184);
        AddStatic("equipment/wep_sword_iron_01__seed.png", new Vector2(212, 190), "SWORD", 199, 184);
        AddStatic("equipment/tool_pickaxe_iron_01.png", new Vector2(252, 202), "PICK", 240, 184);
        AddStatic("equipment/tool_buildhammer_basic_01.png", new Vector2(284, 202), "HAMMER", 272, 184);
        AddStatic("props/prop_tree_verdant_01__seed.png", new Vector2(332, 188), "TREE", 347, 184);
        AddStatic("props/prop_rock_cluster_verdant_01.png", new Vector2(404, 258), "ROCK", 402, 246);
        AddStatic("props/prop_torch_01.png", new Vector2(440, 258), "TORCH", 436, 246);
        AddStatic("props/prop_workbench_t1_01__seed.png", new Vector2(482, 258), "WORKBENCH", 473, 246);

        AddLabel("HUD ELEMENTS", 10, 296, 8, new Color("#82CDD0"), 100);
        AddLabel("HEALTH", 10, 310, 7, new Color("#F1E7DB"), 55);
        AddLabel("STAMINA", 108, 310, 7, new Color("#F1E7DB"), 60);
        AddLabel("FOCUS", 206, 310, 7, new Color("#F1E7DB"), 48);
        AddLabel("HOTBAR", 300, 310, 7, new Color("#AAB6B8"), 58);
        AddLabel("INVENTORY", 337, 310, 7, new Color("#AAB6B8"), 70);
        AddLabel("TARGET", 465, 282, 7, new Color("#AAB6B8"), 55);
        AddStatic("ui/ui_bar_health.png", new Vector2(10, 324), "", 0, 0);
        AddStatic("ui/ui_bar_stamina.png", new Vector2(108, 324), "", 0, 0);
        AddStatic("ui/ui_bar_focus.png", new Vector2(206, 324), "", 0, 0);
        AddStatic("ui/ui_hotbar_slot.png", new Vector2(310, 324), "", 0, 0);
        AddStatic("ui/ui_inventory_slot.png", new Vector2(346, 324), "", 0, 0);
        AddStatic("ui/ui_target_frame.png", new Vector2(424, 294), "", 0, 0);
    }

    /// <summary>
    /// The character is added to the tree before its appearance and preview clip are applied.
    /// Weapon controls both the boolean flag and the weapon choice passed to CharacterAppearance.
    /// </summary>
    private void AddLayeredPlayer(int x, string clip, bool weapon)
    {
        var player = new LayeredCharacter { Position = new Vector2(x, 142), FollowMotion = false, PreviewLoop = true };
        AddChild(player);
        player.ApplyAppearance(new CharacterAppearance(true, true, false,
            weapon, false, false,
            weapon ? CharacterWeapon.Sword : CharacterWeapon.None));
        player.PlayPreview(clip, 0);
    }

    private AnimatedSprite2D AddActor(string assetId, string category, Vector2 topLeft, int cellWidth, int cellHeight,
        string animation, (string Name, double Fps, bool Loop)[] states)
    {
        // Centered false makes Position the sprite's top-left corner instead of its center.
        var sprite = new AnimatedSprite2D
        {
            Name = $"{assetId}_{animation}",
            Position = topLeft,
            Centered = false,
            SpriteFrames = GetFrames(assetId, category, cellWidth, cellHeight, states)
        };
        AddChild(sprite);
        sprite.Play(animation);
        return sprite;
    }

    private SpriteFrames GetFrames(string assetId, string category, int cellWidth, int cellHeight,
        (string Name, double Fps, bool Loop)[] states)
    {
        if (_frameCache.TryGetValue(assetId, out SpriteFrames? cached))
            return cached;
        var frames = new SpriteFrames();
        // A new SpriteFrames starts with a "default" animation. Clearing it leaves only the states
        // loaded below.
        frames.ClearAll();
        foreach ((string name, double fps, bool loop) in states)
        {
            string path = $"res://assets/quavenia/{category}/{assetId}__{name}.png";
            Texture2D? strip = GD.Load<Texture2D>(path);
            if (strip is null) { GD.PushError($"Missing animation strip: {path}"); continue; }
            // A strip is a single row of equal cells. For example, a 128×32 strip with 32px cells
            // gives 4 frames. A 130px-wide strip fails the remainder check, a 20px one gives count
            // 0, and a wrong height is rejected too.
            int count = strip.GetWidth() / cellWidth;
            if (count < 1 || strip.GetWidth() % cellWidth != 0 || strip.GetHeight() != cellHeight)
            {
                GD.PushError($"Invalid animation strip dimensions for {path}: {strip.GetWidth()}×{strip.GetHeight()}.");
                continue;
            }
            // The animation is added only after the strip passes validation, so a bad file never
            // leaves an empty animation under that name.
            frames.AddAnimation(name);
            frames.SetAnimationSpeed(name, fps);
            frames.SetAnimationLoop(name, loop);
            for (int i = 0; i < count; i++)
            {
                // FilterClip keeps texture filtering from sampling pixels of the neighbouring cell
                // at region edges.
                var atlas = new AtlasTexture
                {
                    Atlas = strip,
                    Region = new Rect2I(i * cellWidth, 0, cellWidth, cellHeight),
                    FilterClip = true
                };
                frames.AddFrame(name, atlas);
            }
        }
        // The result is cached even when every strip failed, so later calls for this id reuse the
        // empty frames and do not retry loading.
        _frameCache[assetId] = frames;
        return frames;
    }

    private void AddAtlasPreview(string assetId, int x, int y, string label)
    {
        // The label is placed 66px below the atlas top, just under the atlas image.
        var atlas = GD.Load<Texture2D>($"res://assets/quavenia/terrain/{assetId}__atlas.png");
        if (atlas is null) { GD.PushError($"Missing Wang atlas for {assetId}."); return; }
        var sprite = new Sprite2D
        {
            Name = $"{assetId}_atlas_preview",
            Texture = atlas,
            Position = new Vector2(x, y),
            Centered = false
        };
        AddChild(sprite);
        AddLabel(label, x, y + 66, 7, new Color("#D6DEDC"), 72);
    }

    private void AddStatic(string relativePath, Vector2 topLeft, string label, int labelX, int labelY)
    {
        var texture = GD.Load<Texture2D>($"res://assets/quavenia/{relativePath}");
        // A missing texture skips both the sprite and its label.
        if (texture is null) { GD.PushError($"Missing ART-001 static asset: {relativePath}"); return; }
        var sprite = new Sprite2D
        {
            Name = Path.GetFileNameWithoutExtension(relativePath),
            Texture = texture,
            Position = topLeft,
            Centered = false
        };
        AddChild(sprite);
        // HUD pieces pass an empty label with 0,0 coordinates, so nothing is drawn for them.
        if (!string.IsNullOrWhiteSpace(label))
            AddLabel(label, labelX, labelY, 7, new Color("#D6DEDC"), 100);
    }

    private void AddLabel(string text, int x, int y, int fontSize, Color color, int width)
    {
        // Height is fixed at 16px while the width comes from the caller. Ignore keeps labels from
        // taking mouse input.
        var label = new Label
        {
            Text = text,
            Position = new Vector2(x, y),
            Size = new Vector2(width, 16),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        AddChild(label);
    }

    /// <summary>
    /// Started without awaiting from _Ready. Async void means an exception here is not returned to
    /// the caller.
    /// </summary>
    private async void CaptureNextFrame()
    {
        // Two process frames let the freshly added nodes and animations update. Waiting for
        // FramePostDraw then ensures the viewport texture holds a completed frame before it is
        // read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image image = GetViewport().GetTexture().GetImage();
        // The target is two directories above the project root. GlobalizePath turns it into an OS
        // path that System.IO can use, and the folder is created if it does not exist.
        string target = ProjectSettings.GlobalizePath("res://../../art/evidence/character_v2/art_test_scene.png");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Error error = image.SavePng(target);
        GD.Print($"[ArtTestScene] screenshot {image.GetWidth()}×{image.GetHeight()} → {target} ({error})");
        // Exits with 0 only when SavePng returned Ok, otherwise with 1, so a script can check the
        // capture result.
        GetTree().Quit(error == Error.Ok ? 0 : 1);
    }
}
