/*
 * Draws a layered pixel-art human by cutting rectangles out of a shared parts atlas, or out of an
 * item's own texture when an equipped item supplies that piece. _Ready must run before _Draw,
 * because it loads the atlas and the named regions from parts.json into static fields that every
 * painter shares. Each _Draw reads the pose, lower-body pose and appearance from Character and
 * paints the pieces back to front. Arm and Leg work out the joint positions, and Equipment chooses
 * between item art and the atlas part named as its fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Quavenia.Simulation;

namespace Quavenia.Client;

public partial class CharacterPainter : Node2D
{
    /// <summary>
    /// These are shared by all painters and loaded only by the first _Ready to run; later instances
    /// reuse them.
    /// </summary>
    private static Texture2D _atlas;
    private static Dictionary<string, Rect2> _regions;
    /// <summary>
    /// _Draw stores the appearance here so Equipment can check the current item slots without it
    /// being passed through every call.
    /// </summary>
    private CharacterAppearance _appearance = new(true, true, false, false, false, false, CharacterWeapon.None);
    private Transform2D _body;

    public LayeredCharacter Character { get; set; }

    public override void _Ready()
    {
        TextureFilter = TextureFilterEnum.Nearest;
        _atlas ??= GD.Load<Texture2D>("res://assets/quavenia/characters/chr_human_base_a/v2/chr_human_parts_a.png");
        if (_regions == null)
        {
            using var document = JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://assets/quavenia/characters/chr_human_base_a/v2/parts.json"));
            _regions = new Dictionary<string, Rect2>(StringComparer.Ordinal);
            foreach (JsonProperty property in document.RootElement.GetProperty("parts").EnumerateObject())
            {
                int[] values = [.. property.Value.EnumerateArray().Select(v => v.GetInt32())];
                // Each region must be exactly [x, y, width, height], with a positive size and
                // lying wholly inside the atlas. For a 256-wide atlas, [250, 0, 8, 8] fails
                // because 250 + 8 > 256, and one bad entry aborts the whole load.
                if (values.Length != 4 || values[0] < 0 || values[1] < 0 || values[2] <= 0 || values[3] <= 0
                    || values[0] + values[2] > _atlas.GetWidth() || values[1] + values[3] > _atlas.GetHeight())
                    throw new System.IO.InvalidDataException("Invalid character atlas region: " + property.Name);
                // Add throws if the same part name is added twice.
                _regions.Add(property.Name, new Rect2(values[0], values[1], values[2], values[3]));
            }
        }
        // Each painter gets its own material instance using the pixel character shader.
        Material = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://assets/quavenia/characters/chr_human_base_a/v2/pixel_character.gdshader")
        };
    }

    public override void _Draw()
    {
        CharacterPose pose = Character.Clock.Pose;
        CharacterAppearance appearance = _appearance = Character.RenderAppearance;
        CharacterPose lower = Character.LowerBodyPose;
        // Body space has its origin at (48, 64) on the node, moved vertically by RootY and rotated
        // by Roll. Legs, waist and feet are placed in this frame, so they do not follow the
        // torso's lean.
        _body = new Transform2D(Mathf.DegToRad(pose.Roll), new Vector2(48, 64 + pose.RootY));
        var hip = new Vector2(0, lower.HipY);
        // The torso pivots about the hip by Lean, so the arms, head and weapon all inherit the
        // lean.
        Transform2D torso = _body * new Transform2D(Mathf.DegToRad(pose.Lean), hip);
        // Draw order sets the layering: the far arm and both legs come first, then waist, torso
        // and head, and the near arm and weapon last so they overlap the body.
        Arm(torso, new Vector2(-4, -10), pose.ArmFar, pose.ElbowFar, false, appearance);
        Leg(hip + new Vector2(-2, 0), new Vector2(lower.FarFoot[0], lower.FarFoot[1]), false, appearance);
        Leg(hip + new Vector2(2, 0), new Vector2(lower.NearFoot[0], lower.NearFoot[1]), true, appearance);
        // Art from a legs-slot item wins; otherwise the iron part, then the cloth part, then the
        // bare pelvis is used, in a 10 by 5 rect centered on the hip.
        Equipment(appearance.Legs ? "iron_waist" : appearance.Clothes ? "trouser_waist" : "pelvis", "legs", "waist", _body, new Rect2(hip.X - 5, hip.Y - 2, 10, 5));
        Equipment(appearance.Chest ? "iron_chest" : appearance.Clothes ? "tunic" : "torso", "chest", "torso", torso, new Rect2(-6, -13, 12, 7 + 7));
        Transform2D head = torso * new Transform2D(Mathf.DegToRad(pose.HeadTilt), new Vector2(1, -12));
        Part("head", head, new Rect2(-6, -14, 12, 15));
        // Hair is skipped whenever the helmet flag or any head-slot item is present, and the
        // helmet is drawn in exactly those cases, so only one of the two appears.
        if (appearance.Hair && !appearance.Helmet && !appearance.Items.ContainsKey("head"))
            Equipment("hair", "hair", "hair", head, new Rect2(-9, -18, 17, 17));
        if (appearance.Helmet || appearance.Items.ContainsKey("head"))
            Equipment("helmet", "head", "head", head, new Rect2(-7, -16, 15, 17));
        // The near arm is drawn after the head so it sits in front, and its hand position in torso
        // space anchors the weapon.
        Vector2 hand = Arm(torso, new Vector2(4, -10), pose.ArmNear, pose.ElbowNear, true, appearance);
        if (appearance.Weapon != CharacterWeapon.None || appearance.Items.ContainsKey("main_hand"))
        {
            // The lowercased enum name is the atlas key used when no main-hand item provides
            // weapon art.
            string weapon = appearance.Weapon.ToString().ToLowerInvariant();
            Transform2D weaponTransform = torso * new Transform2D(Mathf.DegToRad(pose.WeaponAngle), hand);
            // The pickaxe is 18 pixels wide and any other weapon 10, unless a main-hand item sets
            // its own WeaponWidth.
            float width = appearance.Weapon == CharacterWeapon.Pickaxe ? 18 : appearance.Weapon == CharacterWeapon.Sword ? 10 : 10;
            if (appearance.Items.TryGetValue("main_hand", out string weaponId))
                width = CharacterEquipmentCatalog.Get(weaponId).WeaponWidth;
            // The rect is centered horizontally on the hand and spans 22 pixels above the grip and
            // 4 below it.
            Equipment(weapon, "main_hand", "weapon", weaponTransform, new Rect2(-width / 2, -22, width, 26));
        }
        // Resetting the canvas transform keeps later drawing on this node out of the last part's
        // frame.
        DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>
    /// The arm has two 6-pixel bones. The elbow is the shoulder plus (0, 6) rotated by upper, and
    /// the hand adds (0, 6) rotated by upper + elbow, so elbow is a relative bend; with upper at 90
    /// the elbow lies 6 pixels toward -X. Far-side limbs are tinted 80% gray so they read as behind
    /// the body.
    /// </summary>
    private Vector2 Arm(Transform2D torso, Vector2 shoulder, float upper, float elbow, bool near, CharacterAppearance a)
    {
        float angle = Mathf.DegToRad(upper), forearm = Mathf.DegToRad(upper + elbow);
        Vector2 elbowPos = shoulder + new Vector2(0, 6).Rotated(angle);
        Vector2 hand = elbowPos + new Vector2(0, 6).Rotated(forearm);
        Color tint = near ? Colors.White : new Color(0.8f, 0.8f, 0.8f);
        Part("upper_arm", torso * new Transform2D(angle, shoulder), new Rect2(-2, -1, 4, 8), tint);
        // A sleeve is drawn over the upper arm for clothes, an iron chest or any chest item, using
        // the chest item's sleeve region when it has one.
        if (a.Clothes || a.Chest || a.Items.ContainsKey("chest"))
            Equipment(a.Chest ? "iron_sleeve" : "sleeve", "chest", "sleeve", torso * new Transform2D(angle, shoulder), new Rect2(-3, -2, 6, 5), tint);
        Part("forearm", torso * new Transform2D(forearm, elbowPos), new Rect2(-2, -1, 4, 8), tint);
        return hand;
    }

    /// <summary>
    /// Solves a two-bone limb from hip to ankle in body space, with the ankle 2 pixels above the
    /// foot point.
    /// </summary>
    private void Leg(Vector2 hip, Vector2 foot, bool near, CharacterAppearance a)
    {
        Vector2 anklePos = foot + new Vector2(0, -2), delta = anklePos - hip;
        // The distance is capped at 18 and kept above zero so Normalized has a direction. The
        // segment is at least 5.8 and always longer than half the distance, so the square root
        // below stays positive.
        float distance = Mathf.Clamp(delta.Length(), 0.01f, 18f);
        float segmentLength = Math.Max(5.8f, distance / 2 + 0.1f);
        Vector2 axis = delta.Normalized(), side = new Vector2(axis.Y, -axis.X);
        // The knee lies on the perpendicular through the midpoint. With the ankle 10 pixels
        // straight below the hip, the segment is 5.8 and the offset is sqrt(33.64 - 25) ≈ 2.94,
        // and side (1, 0) pushes the knee 2.94 pixels toward +X.
        Vector2 knee = hip + axis * (distance / 2) + side * Mathf.Sqrt(segmentLength * segmentLength - distance * distance / 4);
        Color tint = near ? Colors.White : new Color(0.8f, 0.8f, 0.8f);
        // Subtracting a quarter turn maps a bone pointing straight down (angle π/2) to zero
        // rotation, because the part rects extend along +Y.
        float thighRotation = (knee - hip).Angle() - Mathf.Pi / 2, shinRotation = (anklePos - knee).Angle() - Mathf.Pi / 2;
        Equipment(a.Legs ? "iron_thigh" : a.Clothes ? "trouser_thigh" : "thigh", "legs", "thigh", _body * new Transform2D(thighRotation, hip), new Rect2(-2, -1, 5, segmentLength + 2), tint);
        // Shin art comes from the boots item when it defines a shin region, otherwise from the
        // legs item.
        string shinFallback = a.Items.TryGetValue("boots", out string bootId) && CharacterEquipmentCatalog.Get(bootId).Components.ContainsKey("shin") ? "boots" : "legs";
        Equipment(a.Boots ? "iron_shin" : a.Clothes ? "trouser_shin" : "shin", shinFallback, "shin", _body * new Transform2D(shinRotation, knee), new Rect2(-2, -1, 4, segmentLength + 2), tint);
        // The foot is not rotated: it is a 7 by 4 rect starting 2 pixels left of the ankle and 2
        // above it.
        Equipment(a.Clothes || a.Boots ? "boot" : "foot", "boots", "foot", _body, new Rect2(anklePos.X - 2, anklePos.Y - 1 * 2, 24 - 17, 5 - 1), tint);
    }
    /// <summary>
    /// Draws the slot item's region for this component from that item's own texture. If the slot is
    /// empty or the item lacks the component, it falls back to the named atlas part.
    /// </summary>
    private void Equipment(string fallback, string slot, string component, Transform2D transform, Rect2 rect, Color? tint = null)
    {
        if (_appearance.Items.TryGetValue(slot, out string visualId))
        {
            CharacterVisualItem visual = CharacterEquipmentCatalog.Get(visualId);
            if (visual.Components.TryGetValue(component, out Rect2 region))
            {
                DrawSetTransformMatrix(transform);
                DrawTextureRectRegion(CharacterEquipmentCatalog.Texture(visual), rect, region, tint ?? Colors.White, false, true);
                return;
            }
        }
        Part(fallback, transform, rect, tint);
    }

    /// <summary>
    /// The id must be a region name from parts.json, otherwise the dictionary lookup throws
    /// KeyNotFoundException.
    /// </summary>
    private void Part(string id, Transform2D transform, Rect2 rect, Color? tint = null)
    {
        DrawSetTransformMatrix(transform);
        DrawTextureRectRegion(_atlas, rect, _regions[id], tint ?? Colors.White, false, true);
    }
}
