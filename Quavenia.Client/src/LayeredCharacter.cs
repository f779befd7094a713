/*
 * Draws a layered humanoid at low resolution and drives its animation. _Ready builds a 96x80
 * off-screen viewport that holds the painter. The painter reads this node through its Character
 * property, and a sprite shows the viewport's texture. Two clocks run over one shared animation
 * set: Clock plays whatever is shown (locomotion, a one-shot action or a preview clip), while
 * _motionClock only follows SetMotion, so locomotion keeps ticking under actions. Each frame,
 * _Process advances both clocks, ends timed actions, picks the facing and requests a repaint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quavenia.Client;

public partial class LayeredCharacter : Node2D
{
    public const string ResourceRoot = "res://assets/quavenia/characters/chr_human_base_a/v2/";
    /// <summary>
    /// Parsed on first access and then shared by every instance, so animations.json is read only
    /// once.
    /// </summary>
    private static CharacterAnimationData? _sharedData;
    public static CharacterAnimationData AnimationData =>
        _sharedData ??= CharacterAnimationData.Parse(
            Godot.FileAccess.GetFileAsString(ResourceRoot + "animations.json"));
    public CharacterAppearance Appearance { get; private set; } =
        new(true, true, false, false, false, false, CharacterWeapon.None);
    public CharacterAnimationClock? Clock { get; private set; }
    /// <summary>
    /// Tracks locomotion only; LowerBodyPose switches to it while one of its listed action clips
    /// plays airborne or with horizontal speed above 3.
    /// </summary>
    private CharacterAnimationClock? _motionClock;
    /// <summary>
    /// Set only by PlayAction; while it is non-null, RenderAppearance shows this weapon and drops
    /// the main_hand item.
    /// </summary>
    private CharacterWeapon? _actionWeapon;
    /// <summary>
    /// Holds -1, 0 or 1; 0 leaves facing to FacingOverride or the clocks.
    /// </summary>
    private int _actionFacing;
    /// <summary>Appearance shown right now: actor's worn armor, but the swung weapon during a weapon action.</summary>
    public CharacterAppearance RenderAppearance =>
        _actionWeapon is not { } weapon ? Appearance
        : Appearance with
        {
            Weapon = weapon,
            Items = Appearance.Items.Where(p => p.Key != "main_hand")
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
        };
    /// <summary>Arms repeat their locomotion while off-surface; tool/interact clips are grounded.</summary>
    public CharacterPose LowerBodyPose =>
        _action is not ("tool_swing" or "interact" or "sword_light_01" or "sword_heavy_01")
            || Grounded && MathF.Abs(MotionVelocity.X) <= 3f
        ? Clock!.Pose : _motionClock!.Pose;
    /// <summary>Freezes pixels and animation clocks without changing source state.</summary>
    public bool Paused { get; set; }
    public bool PreviewLoop { get; set; }
    public bool FollowMotion { get; set; } = true;
    /// <summary>Script override; 0 faces motion while preserving a motion-free actor's last facing.</summary>
    public int FacingOverride { get; set; }
    public Vector2 MotionVelocity { get; private set; }
    public bool Grounded { get; private set; } = true;
    public SubViewport? PixelViewport { get; private set; }
    private CharacterPainter? _painter;
    private Sprite2D? _display;
    /// <summary>
    /// Name of the running one-shot clip, or null when Clock follows locomotion or a preview;
    /// _actionTime counts its seconds.
    /// </summary>
    private string? _action;
    private double _actionTime;

    public override void _Ready()
    {
        TextureFilter = TextureFilterEnum.Nearest;
        Clock = new(AnimationData);
        _motionClock = new(AnimationData);
        PixelViewport = new()
        {
            Name = "PixelCanvas",
            Size = new(96, 80),
            TransparentBg = true,
            Disable3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Nearest
        };
        AddChild(PixelViewport);
        _painter = new()
        {
            Name = "EquipmentLayers",
            Character = this
        };
        PixelViewport.AddChild(_painter);
        _display = new()
        {
            Name = "CharacterSprite",
            Centered = false,
            Texture = PixelViewport.GetTexture(),
            Position = new(-48f, -64f),
            TextureFilter = TextureFilterEnum.Nearest
        };
        AddChild(_display);
    }

    public void SetMotion(float vx, float vy, bool grounded)
    {
        // Velocity and ground state are stored even before _Ready has created the clocks.
        MotionVelocity = new(vx, vy); Grounded = grounded;
        if (Clock is null) return;
        _motionClock!.SetLocomotion(vx, vy, grounded);
        // During an action, or with FollowMotion off, the visible clock is left alone; when an
        // action ends, _Process catches it up from the stored velocity.
        if (_action is null && FollowMotion) Clock.SetLocomotion(vx, vy, grounded);
    }

    public void ApplyAppearance(CharacterAppearance appearance)
    {
        // Both checks run before Appearance is assigned, so a rejected appearance leaves the
        // current one in place.
        if (!Enum.IsDefined(appearance.Weapon))
            throw new ArgumentException("Unknown visual weapon.");
        foreach (var (slot, asset) in appearance.Items)
            if (CharacterEquipmentCatalog.Get(asset).Slot != slot)
                throw new ArgumentException("Appearance item in wrong slot.");
        // _painter is null before _Ready; the repaint that _Process queues every frame then covers
        // the new appearance.
        Appearance = appearance; _painter?.QueueRedraw();
    }

    /// <summary>Changes one Godot preview slot while preserving every other equipped layer.</summary>
    public void EquipVisual(string slot, string? assetId)
    {
        if (!new[] { "hair", "head", "chest", "legs", "boots", "main_hand" }
            .Contains(slot))
            throw new ArgumentException("Unknown appearance slot.");
        // Works on a copy, so the current Appearance's dictionary is not changed; ApplyAppearance
        // then checks the new asset against its slot.
        var items = new Dictionary<string, string>(
            Appearance.Items, StringComparer.Ordinal);
        if (assetId is null) items.Remove(slot);
        else items[slot] = assetId;
        ApplyAppearance(Appearance with { Items = items });
    }

    public void PlayPreview(string clip, int frame = 0)
    {
        _action = null;
        _actionWeapon = null;
        // FollowMotion stays off after the preview, so later SetMotion calls no longer drive
        // Clock, and facing comes from Clock.
        FollowMotion = false;
        Clock!.Play(clip, true); Clock.SeekFrame(frame); _painter!.QueueRedraw();
    }

    public void PlayAction(string clip, CharacterWeapon? weapon = null,
        int actionFacing = 0)
    {
        Clock!.Play(clip, true);
        _action = clip; _actionTime = 0; _actionWeapon = weapon;
        // Example: a facing of -5 becomes -1.
        _actionFacing = Math.Sign(actionFacing);
    }

    public override void _Process(double delta)
    {
        if (!Paused)
        {
            Clock!.Advance(delta); _motionClock!.Advance(delta);
        }
        if (_action is not null && !Paused)
        {
            _actionTime += delta;
            // The action ends on the first frame whose accumulated _actionTime reaches the clip's
            // duration; paused frames add nothing.
            if (_actionTime >= AnimationData.ByName[_action].Duration)
            {
                _action = null;
                _actionWeapon = null;
                if (FollowMotion)
                    Clock!.SetLocomotion(MotionVelocity.X, MotionVelocity.Y, Grounded);
            }
        }
        // Restarts the shown clip once it has run its full length, so previews loop.
        if (PreviewLoop && !Paused && Clock!.Elapsed >= AnimationData.ByName[Clock.ClipName].Duration)
            Clock.Play(Clock.ClipName, true);
        // Priority: an action's own nonzero facing first, then the sign of a nonzero
        // FacingOverride, else the motion clock's facing when following motion or Clock's
        // otherwise.
        int displayFacing = _action is not null && _actionFacing != 0 ? _actionFacing
            : FacingOverride == 0 ? (FollowMotion ? _motionClock!.Facing : Clock!.Facing)
            : Math.Sign(FacingOverride);
        _display!.Scale = new(displayFacing, 1);
        // A negative X scale mirrors the sprite around its origin, so the offset flips as well.
        // Facing -1 gives scale (-1,1) at (48,-64), which covers the same span from -48 to 48.
        _display.Position = new(-48 * displayFacing, -64f);
        _painter!.QueueRedraw();
    }
}
