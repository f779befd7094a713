/*
 * Builds a Godot scene for previewing layered characters: three large heroes sit on top, and below
 * them a grid of small heroes loops one clip each. The clip selector, buttons and keys change
 * clip, facing, pause state and frame for the three large heroes. Armour toggles and weapon keys
 * change only the middle one, held in _subject. When the user arguments include
 * --character-verify, _Ready ends by starting Verify. Verify renders every pose and equipment
 * combination of _subject, checks the pixels, writes PNGs and a JSON report, then quits with code
 * 0 on success or 1 on any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace Quavenia.Client;

public partial class CharacterReview : Node2D
{
    /// <summary>
    /// Holds only the three large heroes; the per-clip grid heroes are never added, so pause,
    /// facing, stepping and clip selection never reach them.
    /// </summary>
    private readonly List<LayeredCharacter> _heroes = new();
    private Label _status;
    /// <summary>
    /// Name of the clip the large heroes play; arrow-key stepping looks up its frame count through
    /// ByName, so it must be a valid clip name.
    /// </summary>
    private string _selected = "idle";
    private LayeredCharacter _subject;
    private bool _verification;

    public string SelectedClip => _selected;
    public int PreviewFrame => _subject?.Clock.Frame ?? 0;
    public bool PreviewPaused => _subject?.Paused ?? false;
    /// <summary>
    /// Packs the subject's armour flags into bits Helmet=1, Chest=2, Legs=4, Boots=8; for example
    /// helmet plus legs gives 1|4 = 5, and no subject gives 0.
    /// </summary>
    public int PreviewEquipmentMask => _subject is null ? 0 : (_subject.Appearance.Helmet ? 1 : 0) | (_subject.Appearance.Chest ? 2 : 0) | (_subject.Appearance.Legs ? 4 : 0) | (_subject.Appearance.Boots ? 8 : 0);
    public string PreviewWeapon => _subject?.Appearance.Weapon.ToString() ?? "None";
    public int PreviewFacing => _subject?.FacingOverride ?? 0;

    public override void _Ready()
    {
        TextureFilter = TextureFilterEnum.Nearest;
        // GetCmdlineUserArgs returns only the arguments after the -- separator, so the flag must
        // be passed there.
        _verification = OS.GetCmdlineUserArgs().Contains("--character-verify");
        Label("QUAVENIA / CHARACTER STUDIO", 16, 10, 16);
        Label("Shared body + interchangeable armour / 13 clips / 64 poses", 16, 32, 10);
        var selector = new OptionButton { Position = new(16, 51), Size = new(155, 24) };
        foreach (var c in LayeredCharacter.AnimationData.Clips) selector.AddItem(c.Name);
        // ItemSelected passes the item index, which matches the clip index because items were
        // added in Clips order.
        selector.ItemSelected += i => SelectClip(LayeredCharacter.AnimationData.Clips[i].Name);
        AddChild(selector);

        _heroes.Add(Hero(100, 188, 2, new CharacterAppearance(true, true, false, false, false, false, CharacterWeapon.None)));
        // The middle hero is both in _heroes and the sole target of the toggles, weapon keys and
        // verification.
        _subject = Hero(315, 188, 2, new CharacterAppearance(true, true, false, true, false, false, CharacterWeapon.None));
        _heroes.Add(_subject);
        _heroes.Add(Hero(525, 188, 2, new CharacterAppearance(true, true, true, true, true, true, CharacterWeapon.Sword)));
        Label("STARTER", 76, 193, 10); Label("EQUIPMENT PREVIEW", 257, 193, 10); Label("IRON + SWORD", 481, 193, 10);

        Toggle("Head", 185, a => a with { Helmet = !a.Helmet });
        Toggle("Chest", 260, a => a with { Chest = !a.Chest });
        Toggle("Legs", 340, a => a with { Legs = !a.Legs });
        Toggle("Boots", 412, a => a with { Boots = !a.Boots });
        var flip = new Button { Text = "Face", Position = new(493, 51), Size = new(55, 24) };
        // Each hero flips on its own: a negative override becomes 1, zero or positive becomes -1,
        // so heroes with mixed facings stay mixed.
        flip.Pressed += () => { foreach (var h in _heroes) h.FacingOverride = h.FacingOverride < 0 ? 1 : -1; };
        AddChild(flip);
        var pause = new Button { Text = "Pause", Position = new(558, 51), Size = new(64, 24) };
        pause.Pressed += () => { foreach (var h in _heroes) h.Paused = !h.Paused; };
        AddChild(pause);
        _status = Label("Space pause / arrows step / 1–3 weapon / F2 close preview in game", 16, 216, 10);

        for (var i = 0; i < LayeredCharacter.AnimationData.Clips.Length; i++)
        {
            var clip = LayeredCharacter.AnimationData.Clips[i];
            // Seven clips per row; clip 8 lands at column 1, row 1, drawn at (126, 341).
            var c = i % 7; var row = i / 7;
            // Sword clips hold a sword, tool_swing a pickaxe, and all others are empty-handed;
            // SelectClip and Verify apply the same rule.
            var w = clip.Name.StartsWith("sword") ? CharacterWeapon.Sword : clip.Name == "tool_swing" ? CharacterWeapon.Pickaxe : CharacterWeapon.None;
            var h = Hero(35 + c * 91, 279 + row * 62, 1, new CharacterAppearance(true, true, false, false, false, false, w));
            // The label drops "sword_" and "_01" from the clip name to fit the 91-pixel cell.
            h.PlayPreview(clip.Name, 0); h.PreviewLoop = true; Label(clip.Name.Replace("sword_","").Replace("_01",""), 8 + c * 91, 280 + row * 62, 8);
        }

        SelectClip("idle");
        QueueRedraw();
        if (_verification) Verify();
    }

    private void Toggle(string name, int x, System.Func<CharacterAppearance, CharacterAppearance> change)
    {
        var b = new Button { Text = name, Position = new(x, 51), Size = new(65, 24) };
        // Reads the subject's current appearance and applies a copy with one flag flipped, so the
        // other flags and the weapon are kept.
        b.Pressed += () => _subject.ApplyAppearance(change(_subject.Appearance));
        AddChild(b);
    }
    private LayeredCharacter Hero(int x, int y, int scale, CharacterAppearance a)
    {
        // Heroes start with FollowMotion off; Verify turns it on for the subject only for the
        // moving-action check.
        var h = new LayeredCharacter { Position = new(x, y), Scale = new(scale, scale), FollowMotion = false, PreviewLoop = true };
        AddChild(h); h.ApplyAppearance(a); return h;
    }
    private Label Label(string text, int x, int y, int size)
    {
        var l = new Label { Text = text, Position = new(x, y), MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontSizeOverride("font_size", size); l.AddThemeColorOverride("font_color", new Color("cfdbd8")); AddChild(l); return l;
    }
    private void SelectClip(string name)
    {
        _selected = name;
        foreach (var h in _heroes) h.PlayPreview(name, 0);
        var w = name.StartsWith("sword") ? CharacterWeapon.Sword : name == "tool_swing" ? CharacterWeapon.Pickaxe : CharacterWeapon.None;
        // Only the subject's weapon follows the clip; the other two heroes keep the weapons they
        // were built with.
        _subject.ApplyAppearance(_subject.Appearance with { Weapon = w });
    }
    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Ignores key releases and repeat echoes, so a held key acts once.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
        // Space toggles each hero's pause on its own. Arrows pause all large heroes and step one
        // frame within the selected clip, wrapping around; adding n-1 modulo n steps back, so with
        // 8 frames, frame 0 goes to 7. Keys 1, 2 and 3 give the subject a sword, pickaxe or axe.
        if (k.Keycode == Key.Space) foreach (var h in _heroes) h.Paused = !h.Paused;
        else if (k.Keycode is Key.Left or Key.Right)
            foreach (var h in _heroes) { h.Paused = true; var n = LayeredCharacter.AnimationData.ByName[_selected].Frames.Length; h.Clock.SeekFrame((h.Clock.Frame + (k.Keycode == Key.Right ? 1 : n - 1)) % n); }
        else if (k.Keycode is >= Key.Key1 and <= Key.Key3) _subject.ApplyAppearance(_subject.Appearance with { Weapon = k.Keycode == Key.Key1 ? CharacterWeapon.Sword : k.Keycode == Key.Key2 ? CharacterWeapon.Pickaxe : CharacterWeapon.Axe });
    }
    public override void _Draw()
    {
        // Fills the 640x360 background, then a band from y 82 to 191 behind the large heroes, then
        // two horizontal rules at y 190 and 237.
        DrawRect(new Rect2(0, 0, 640, 360), new Color("17232b"));
        DrawRect(new Rect2(0, 82, 640, 109), new Color("24383c"));
        DrawLine(new Vector2(0, 190), new Vector2(640, 190), new Color("78967b"));
        DrawLine(new Vector2(0, 237), new Vector2(640, 237), new Color("3b6264"));
    }
    /// <summary>
    /// Waits two process frames; Verify awaits this after each pose or appearance change before
    /// reading the subject's viewport pixels.
    /// </summary>
    private async Task Frame() { await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); }
    private async void Verify()
    {
        try
        {
            var dir = ProjectSettings.GlobalizePath("res://../../art/evidence/character_v2");
            Directory.CreateDirectory(dir);
            await Frame();
            foreach (var h in _heroes) h.Paused = true; // poses, not a paused walk
            // checks collects the report entries, runHashes the distinct run frames, and tested
            // counts every pose rendered.
            var checks = new List<object>(); var runHashes = new HashSet<string>(); var tested = 0;
            foreach (var c in LayeredCharacter.AnimationData.Clips)
                for (var f = 0; f < c.Frames.Length; f++)
                {
                    // Each pose is set directly by frame index, and the subject is reset to its
                    // preview outfit with the clip's weapon before capture.
                    _subject.PlayPreview(c.Name, f);
                    _subject.ApplyAppearance(new CharacterAppearance(true, true, false, true, false, false, c.Name.StartsWith("sword") ? CharacterWeapon.Sword : c.Name == "tool_swing" ? CharacterWeapon.Pickaxe : CharacterWeapon.None));
                    await Frame();
                    var image = _subject.PixelViewport.GetTexture().GetImage();
                    var used = image.GetUsedRect();
                    // The bytes are read as four per pixel with alpha at offset 3; any alpha other
                    // than 0 or 255 fails the run.
                    var bytes = image.GetData();
                    // Binary alpha: no soft matte.
                    for (var i = 3; i < bytes.Length; i += 4) if (bytes[i] != 0 && bytes[i] != 255) throw new InvalidOperationException("Non-binary alpha in rendered character.");
                    // The pose must cover at least 8 by 8 pixels and keep a margin on every side;
                    // touching x or y 0, or reaching 96 or 80, counts as clipped.
                    if (used.Size.X < 8 || used.Size.Y < 8 || used.Position.X <= 0 || used.Position.Y <= 0 || used.End.X >= 96 || used.End.Y >= 80) throw new InvalidOperationException($"Blank/clipped pose {c.Name}/{f}: {used}");
                    // Identical run frames collapse in the set, so its count is the number of
                    // visually different run poses.
                    if (c.Name == "run") runHashes.Add(Convert.ToHexString(SHA256.HashData(image.GetData())));
                    // Saves the middle frame of each clip as <clip>.png, e.g. frame 4 of an
                    // 8-frame clip.
                    if (f == c.Frames.Length / 2) image.SavePng(Path.Combine(dir, c.Name + ".png"));
                    tested++;
                }
            if (runHashes.Count < 6) throw new InvalidOperationException("Run poses are not visibly distinct.");
            // The same idle body must accept all arm/chest/leg/boot combinations
            // without changing its animation clock or requiring renamed variants.
            var equipmentHashes = new HashSet<string>();
            _subject.PlayPreview("idle", 0);
            // Mask bits 1, 2, 4 and 8 feed the third to sixth appearance arguments, so all 16
            // armour combinations are rendered on idle frame 0.
            for (var mask = 0; mask < 16; mask++)
            {
                // The frame is recorded before the appearance change and compared right after it,
                // before any frame passes.
                var before = _subject.Clock.Frame;
                _subject.ApplyAppearance(new CharacterAppearance(true, true, (mask & 1) != 0, (mask & 2) != 0, (mask & 4) != 0, (mask & 8) != 0, CharacterWeapon.None));
                if (_subject.Clock.Frame != before) throw new InvalidOperationException("Equipment reset the animation clock.");
                await Frame();
                equipmentHashes.Add(Convert.ToHexString(SHA256.HashData(_subject.PixelViewport.GetTexture().GetImage().GetData())));
            }
            // Every combination must render differently; any two equal images shrink the set below
            // 16.
            if (equipmentHashes.Count != 16) throw new InvalidOperationException($"Expected 16 distinct equipment combinations, got {equipmentHashes.Count}.");
            _subject.ApplyAppearance(new CharacterAppearance(true, true, false, false, false, false, CharacterWeapon.None));
            // Renders a catalog item through EquipVisual on a bare body, then requires a
            // byte-for-byte match with the same body built through the chest flag.
            _subject.EquipVisual("chest", "arm_chest_iron_01");
            await Frame();
            var catalogHash = Convert.ToHexString(SHA256.HashData(_subject.PixelViewport.GetTexture().GetImage().GetData()));
            _subject.ApplyAppearance(new CharacterAppearance(true, true, false, true, false, false, CharacterWeapon.None));
            await Frame();
            if (catalogHash != Convert.ToHexString(SHA256.HashData(_subject.PixelViewport.GetTexture().GetImage().GetData()))) throw new InvalidOperationException("Data-driven item does not match reference overlay.");
            // EquipVisual must reject a tool in the head slot with ArgumentException; if it
            // returns normally, the thrown InvalidOperationException escapes this catch and fails
            // the run.
            try { _subject.EquipVisual("head", "tool_pickaxe_iron_01"); throw new InvalidOperationException("Wrong-slot equipment accepted."); } catch (ArgumentException) {}
            // An action while moving must keep the locomotion legs.
            _subject.FollowMotion = true;
            // With motion set and an action started, the lower body must sit on a different pose
            // than the action clock.
            _subject.SetMotion(160f, 0, true);
            _subject.PlayAction("tool_swing", CharacterWeapon.Pickaxe, 0);
            if (_subject.LowerBodyPose == _subject.Clock.Pose) throw new InvalidOperationException("Moving action did not retain locomotion legs.");
            // The report flags are written as true because reaching this line means every earlier
            // check passed.
            checks.Add(new { frames = tested, uniqueRunPoses = runHashes.Count, equipmentCombinations = equipmentHashes.Count, noClip = true, binaryAlpha = true, render = true, dataDrivenEquipment = true, noMotionLoss = true });

            // Restores the preview outfit, the idle clip and a -1 facing override on the right
            // hero before the full-window screenshot.
            _subject.ApplyAppearance(new CharacterAppearance(true, true, false, true, false, false, CharacterWeapon.None));
            SelectClip("idle");
            _heroes[2].FacingOverride = -1;
            await Frame();
            var save = GetViewport().GetTexture().GetImage().SavePng(Path.Combine(dir, "character_studio.png"));
            if (save != Error.Ok) throw new IOException("Screenshot save failed: " + save);
            File.WriteAllText(Path.Combine(dir, "verification.json"), JsonSerializer.Serialize(new { passed = true, checks }, new JsonSerializerOptions { WriteIndented = true }));
            GD.Print($"[CharacterReview] PASS: {tested} poses, {equipmentHashes.Count} independent outfit combinations; {dir}");
            // Exit code 0 signals success; the catch below reports any failure through
            // GD.PushError and exits with code 1.
            GetTree().Quit(0);
        }
        catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); }
    }
}
