/*
 * Loads human animation clips from snake_case JSON and keeps per-character clip choice and
 * playback time. CharacterAnimationData.Parse checks the schema version, rig id, canvas and
 * origin, validates every clip and pose, indexes clips by name in ByName and requires a fixed set
 * of clip names. CharacterAnimationClock holds the current clip name and elapsed time. Callers
 * choose a clip with SetLocomotion or Play, move time with Advance, and read Frame or Pose, which
 * look the clip up in ByName, so the data needs to have gone through Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace Quavenia.Client;
/// <summary>One authored human pose. Angles are in degrees.</summary>
public sealed class CharacterPose
{
    public float HipY { get; set; }
    public float Lean { get; set; }
    public float HeadTilt { get; set; }
    public float ArmNear { get; set; }
    public float ElbowNear { get; set; }
    public float ArmFar { get; set; }
    public float ElbowFar { get; set; }
    public float Roll { get; set; }
    public float RootY { get; set; }
    public float WeaponAngle { get; set; }
    /// <summary>
    /// Parse requires each foot to hold exactly two values, finite and within ±360.
    /// </summary>
    public float[] NearFoot { get; set; } = Array.Empty<float>();

    public float[] FarFoot { get; set; } = Array.Empty<float>();
}
/// <summary>One named animation clip.</summary>
public sealed class CharacterClip
{
    public string Name { get; set; } = "";

    public CharacterPose[] Frames { get; set; } = Array.Empty<CharacterPose>();

    public double Duration { get; set; }

    public bool Loop { get; set; }
    /// <summary>Non-looping clips hold their last frame.</summary>
    public int FrameAt(double elapsed)
    {
        // NaN, infinite and negative times throw rather than producing a bad index.
        if (!double.IsFinite(elapsed) || elapsed < 0) throw new ArgumentOutOfRangeException(nameof(elapsed));
        // Relies on Duration above zero, which Parse enforces; e.g. 6 frames over 0.6 s at 0.75 s
        // looping gives p 0.15 and frame 1, while non-looping clips clamp to index 5.
        double p = Loop ? elapsed % Duration : Math.Min(elapsed, Duration);
        return Math.Min(Frames.Length - 1, (int)(p / Duration * Frames.Length));
    }
}
/// <summary>Character animation data, validated when parsed.</summary>
public sealed class CharacterAnimationData
{
    public int SchemaVersion { get; set; }

    public string RigId { get; set; } = "";

    public int[] FrameCanvas { get; set; } = Array.Empty<int>();

    public int[] Origin { get; set; } = Array.Empty<int>();

    public CharacterClip[] Clips { get; set; } = Array.Empty<CharacterClip>();
    /// <summary>Rejects data the runtime cannot use.</summary>
    public static CharacterAnimationData Parse(string json)
    {
        // Snake case maps keys such as hip_y and frame_canvas onto the properties; JSON null
        // becomes an ArgumentException.
        var data = JsonSerializer.Deserialize<CharacterAnimationData>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        }) ?? throw new ArgumentException("Character animation data is empty.");
        // Only the exact profile is accepted: version 1, this rig id, a 96 by 80 canvas and origin
        // (48, 64).
        if (data.SchemaVersion != 1 || data.RigId != "human_layers_v2" ||
            !data.FrameCanvas.SequenceEqual(new[] { 96, 80 }) || !data.Origin.SequenceEqual(new[] { 48, 64 }))
            throw new ArgumentException("Incompatible character animation profile.");
        foreach (var clip in data.Clips)
        {
            // TryAdd both registers the clip and rejects a repeated name; each clip needs 1 to 64
            // frames and a finite positive duration.
            if (string.IsNullOrWhiteSpace(clip.Name) || !double.IsFinite(clip.Duration) || clip.Duration <= 0 ||
                clip.Frames.Length is < 1 or > 64 || !data.ByName.TryAdd(clip.Name, clip))
                throw new ArgumentException("Invalid or duplicate character clip.");
            foreach (var frame in clip.Frames)
            {
                var values = new[] { frame.HipY, frame.Lean, frame.HeadTilt, frame.ArmNear, frame.ElbowNear,
                    frame.ArmFar, frame.ElbowFar, frame.Roll, frame.RootY, frame.WeaponAngle };
                // The ±360 limit applies to all ten scalars and four foot values, HipY and RootY
                // included, not only to angles.
                if (frame.NearFoot.Length != 2 || frame.FarFoot.Length != 2 || values.Concat(frame.NearFoot)
                    .Concat(frame.FarFoot).Any(v => !float.IsFinite(v) || Math.Abs(v) > 360))
                    throw new ArgumentException("Invalid character joint pose.");
            }
        }
        // These names cover every clip SetLocomotion can choose, so its ByName lookups cannot miss
        // on parsed data.
        if (new[] { "idle", "walk", "run", "jump", "fall", "land", "dodge", "sword_light_01", "sword_heavy_01",
            "tool_swing", "interact", "hurt", "death" }.Any(name => !data.ByName.ContainsKey(name)))
            throw new ArgumentException("Missing character clip.");
        return data;
    }
    /// <summary>
    /// Excluded from JSON and filled only by Parse.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, CharacterClip> ByName { get; private set; } =
        new(StringComparer.Ordinal);
}
/// <summary>State-to-clip selection and playback time for one character.</summary>
public sealed class CharacterAnimationClock
{
    private readonly CharacterAnimationData _data;

    /// <summary>
    /// Starts idle, facing right and grounded, with elapsed time zero.
    /// </summary>
    public CharacterAnimationClock(CharacterAnimationData data)
    {
        _data = data;
        ClipName = "idle";
        Facing = 1;
        WasGrounded = true;
    }

    public string ClipName { get; private set; }

    public double Elapsed { get; private set; }

    public int Facing { get; private set; }

    public bool WasGrounded { get; private set; }

    /// <summary>Frame of the current clip at the elapsed time.</summary>
    public int Frame => _data.ByName[ClipName].FrameAt(Elapsed);

    public CharacterPose Pose => _data.ByName[ClipName].Frames[Frame];
    /// <summary>Interrupting starts at zero; restart is for explicit cues.</summary>
    public void Play(string name, bool restart = false)
    {
        // Unknown names throw; playing the current clip without restart keeps its elapsed time so
        // loops and landings carry on.
        if (!_data.ByName.ContainsKey(name)) throw new ArgumentException("Unknown character clip.", nameof(name));
        if (name == ClipName && !restart) return;
        ClipName = name; Elapsed = 0;
    }

    public void SeekFrame(int frame)
    {
        var clip = _data.ByName[ClipName];
        if (frame < 0 || frame >= clip.Frames.Length) throw new ArgumentOutOfRangeException(nameof(frame));
        // Adds a hundredth of a frame so truncation in FrameAt lands on the requested frame, e.g.
        // frame 2 of 6 over 0.6 s gives 0.201 s and index 2.
        Elapsed = (frame + 0.01) * clip.Duration / clip.Frames.Length;
    }

    public void Advance(double delta)
    {
        if (!double.IsFinite(delta) || delta < 0) throw new ArgumentOutOfRangeException(nameof(delta));
        Elapsed += delta;
    }
    /// <summary>
    /// Picks the locomotion clip from velocity and grounding; a landing plays
    /// out unless the character moves off quickly.
    /// </summary>
    public void SetLocomotion(double vx, double vy, bool grounded)
    {
        if (!double.IsFinite(vx) || !double.IsFinite(vy)) throw new ArgumentOutOfRangeException(nameof(vx));
        // Speeds of 2 or less in magnitude keep the previous facing, so small drift does not flip
        // the character.
        if (Math.Abs(vx) > 2) Facing = vx < 0 ? -1 : 1;
        // Airborne picks jump when vy is below -8, else fall; the first grounded call after air
        // picks land, which holds until its duration passes or |vx| reaches 10; then above 70
        // runs, above 3 walks, else idle.
        string next = !grounded ? (vy < -8 ? "jump" : "fall")
            : !WasGrounded ? "land"
            : ClipName == "land" && Elapsed < _data.ByName["land"].Duration && Math.Abs(vx) < 10 ? "land"
            : Math.Abs(vx) > 70 ? "run" : Math.Abs(vx) > 3 ? "walk" : "idle";
        // Updated before Play so the next call sees this frame's grounding when deciding on land.
        WasGrounded = grounded;
        Play(next);
    }
}
