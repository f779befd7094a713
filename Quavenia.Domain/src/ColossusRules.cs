namespace Quavenia.Domain;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The Colossus event's rules: which states it may move between,
/// when a run starts and for how long it can last, which seed it
/// plays, and who may enter it.
/// </summary>
public static class ColossusRules
{
    /// <summary>The item that opens the vault inside it.</summary>
    public const string UnlockId = "colossus_vault";

    /// <summary>What the Colossus's arena is.</summary>
    public const string ArenaRegion = "colossus_arena";

    /// <summary>
    /// The most entrants the arena admits; a player already inside is not counted against it.
    /// </summary>
    public const int Capacity = 10;

    /// <summary>
    /// How long it stands at its threshold before the fight may
    /// begin.
    /// </summary>
    public static readonly TimeSpan PrepareWindow =
        TimeSpan.FromMinutes(10);

    /// <summary>How long after one trial the next may begin.</summary>
    public static readonly TimeSpan Cadence = TimeSpan.FromDays(14);

    /// <summary>How long a fight may last at most.</summary>
    public static readonly TimeSpan MaximumFight =
        TimeSpan.FromMinutes(40);

    /// <summary>Where each state leads and from where alone.</summary>
    public static readonly IReadOnlyDictionary<ColossusState, ColossusState[]>
        Transitions =
            new Dictionary<ColossusState, ColossusState[]>
            {
                [ColossusState.Preparing] = new[]
                {
                    ColossusState.Active, ColossusState.Aborted,
                },
                [ColossusState.Active] = new[]
                {
                    ColossusState.Completed, ColossusState.Failed,
                    ColossusState.Aborted, ColossusState.Recovering,
                },
                [ColossusState.Recovering] = new[]
                {
                    ColossusState.Active, ColossusState.Failed,
                    ColossusState.Aborted,
                },
                [ColossusState.Completed] = Array.Empty<ColossusState>(),
                [ColossusState.Failed] = Array.Empty<ColossusState>(),
                [ColossusState.Aborted] = Array.Empty<ColossusState>(),
            };

    /// <summary>May the event change shape this way?</summary>
    public static bool IsAllowed(
        ColossusState from, ColossusState to) =>
        Transitions.TryGetValue(from, out var outs) && outs.Contains(to);

    /// <summary>
    /// The states the world acts on: preparing, active or
    /// recovering.
    /// </summary>
    public static bool IsLive(ColossusState state) =>
        state is ColossusState.Preparing or ColossusState.Active
            or ColossusState.Recovering;

    /// <summary>
    /// When a given trial is meant to begin.  Every replica and every
    /// restart must agree, so the draw is a pure function of the
    /// deployment and the sequence number.
    /// </summary>
    /// <param name="anchor">The moment the schedule counts from.</param>
    public static DateTimeOffset StartOf(
        string deployment, int sequence,
        DateTimeOffset anchor)
    {
        // Seeded from the deployment and sequence alone, so every replica and restart draws the
        // same minutes.
        var rng = new DrawStream(
            $"wb-colossus|{deployment}|{sequence}");
        // Trials sit one cadence apart and each gets up to 2879 minutes of jitter: trial 3 starts
        // 28 days plus 0 to just under 2 days after the anchor. Sequence 1 starts at the anchor
        // plus jitter.
        var offset = Cadence * (sequence - 1)
            + TimeSpan.FromMinutes(rng.Next(2880));
        return anchor + offset;
    }

    /// <summary>
    /// The seed the event generates from, a deterministic function
    /// of which deployment ran it and which number it is, so a
    /// restarted process reproduces the same event.
    /// </summary>
    public static ulong SeedOf(string deployment, int sequence) =>
        BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"wb-colossus-seed|{deployment}|{sequence}")), 0);

    /// <summary>
    /// Whether a player may join the Colossus now (null = yes):
    /// open only while it is preparing or recovering, and never past
    /// capacity.  A player already inside is always let through.
    /// </summary>
    public static string? EntryRefusal(
        ColossusState state, int entrants, bool alreadyIn)
    {
        // Checked first, so a returning player gets back in even while active or at capacity.
        if (alreadyIn) return null;
        // A fight already under way cannot be joined, only rejoined in recovery.
        if (state is not ColossusState.Preparing
            and not ColossusState.Recovering)
            return "event_not_open";
        // At 10 entrants the next newcomer is refused.
        if (entrants >= Capacity) return "arena_full";
        return null;
    }
}
