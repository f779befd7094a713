using System.Text.Json;

namespace Quavenia.Domain;

/// <summary>Music mixer targets for a single player.</summary>
public sealed class MusicMixer
{
    public MusicMix Mix => new(
        (int)Math.Round(_exploration),
        (int)Math.Round(_combat),
        (int)Math.Round(_boss));

    /// <summary>
    /// A fresh mixer starts on full exploration with the other cues silent.
    /// </summary>
    private double _exploration = 1_000;
    private double _combat;
    private double _boss;

    public const int CombatProximityPixels = 240;
    public const int FadeInPermillePerSecond = 700;
    public const int FadeOutPermillePerSecond = 350;

    public static MusicMix Target(MusicInputs input)
    {
        if (input.Dead) return new MusicMix(200, 0, 0);
        if (input.BossEngaged) return new MusicMix(0, 300, 1_000);
        // A hostile at exactly 240 pixels or nearer counts as combat.
        return input.RecentlyInCombat || !(input.NearestHostilePixels > CombatProximityPixels)
            ? new MusicMix(300, 1_000, 0)
            : new MusicMix(1_000, 0, 0);
    }

    public MusicMix Update(MusicInputs input, double seconds)
    {
        // A negative or NaN delta freezes the fade instead of running it backwards.
        if (seconds < 0 || double.IsNaN(seconds)) seconds = 0;
        // Capping each frame at one second limits a single step to 700 on the way up and 350 on
        // the way down.
        seconds = Math.Min(seconds, 1);
        var target = Target(input);
        _exploration = Approach(_exploration, target.Exploration, seconds);
        _combat = Approach(_combat, target.Combat, seconds);
        _boss = Approach(_boss, target.Boss, seconds);
        return Mix;
    }

    // A state change settles within its fade budget even across a long alt-tab: a single
    // frame can never move a cue by more than the per-second rate times the capped delta.
    private static double Approach(double current, int target, double seconds)
    {
        // Fades in are twice as fast as fades out: silence to full takes about 1.43 seconds, while
        // 1,000 down to 300 takes 2 seconds.
        var rate = target > current ? FadeInPermillePerSecond : FadeOutPermillePerSecond;
        var step = rate * seconds;
        return target > current ? Math.Min(target, current + step) : Math.Max(target, current - step);
    }
}

public static class RiftRules
{
    public const int MinimumIntervalMinutes = 45;
    public const int MaximumIntervalMinutes = 120;
    public const int OpenMinutes = 20;
    public const int Capacity = 10;

    /// <summary>
    /// The gap to the next rift, deterministic in the deployment identity and sequence.
    /// </summary>
    public static TimeSpan Interval(string deployment, int sequence)
    {
        // The same deployment and sequence always produce the same gap, so every server computes
        // the same schedule.
        var draw = new DrawStream($"wb-rift|{deployment}|{sequence}");
        // 76 possible draws cover 45 through 120 minutes inclusive when the bound is exclusive.
        return TimeSpan.FromMinutes(MinimumIntervalMinutes + draw.Next(MaximumIntervalMinutes - MinimumIntervalMinutes + 1));
    }

    public static string RegionOf(int sequence) => $"rift_{sequence}";

    /// <summary>Map and spawn seed for this rift.</summary>
    public static ulong SeedOf(string deployment, int sequence) => BitConverter.ToUInt64(
        System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"wb-rift-seed|{deployment}|{sequence}")), 0);

    public static string? EntryRefusal(RiftState state, int players, DateTimeOffset now, DateTimeOffset closesAt) =>
        state != RiftState.Open ? "rift_not_open"
        : players >= Capacity ? "rift_full"
        : closesAt - now <= TimeSpan.FromMinutes(1) ? "rift_closing"
        : null;
}
