using System;
using System.Collections.Generic;
using System.Linq;
using Quavenia.Protocol;
using Quavenia.Simulation.Group;

namespace Quavenia.Client;

/// <summary>
/// What the rewards panel holds: how the last run ended, the runs whose reward is still to claim, each run's rewards (the
/// claim result's lines once claimed) and the one claim in flight per run. Pure data in, so it is testable without Godot.
/// </summary>
public sealed class RewardPanelModel
{
    /// <summary>The status of a reward that has not been claimed yet; a claim result replaces it with the server's own.</summary>
    public const string Unclaimed = "pending";

    /// <summary>How a run ended: its outcome (a <see cref="MineOutcome"/>) and whether the player earned a reward in it.</summary>
    public sealed record RunResult(Guid RunId, byte Outcome, bool Eligible);

    private readonly Dictionary<Guid, RewardRow[]> _rows = new();
    private readonly HashSet<Guid> _unclaimed = new();

    /// <summary>The claims awaiting their result, keyed per run; the run id is the operation a result answers.</summary>
    public PendingCommands Pending { get; } = new();
    public RunResult? LastResult { get; private set; }
    public string Banner { get; private set; } = "";
    public bool BannerIsError { get; private set; }

    public IReadOnlyList<Guid> RunsWithPending => _unclaimed.ToArray();
    public bool HasPending => _unclaimed.Count > 0;

    public IReadOnlyList<RewardRow> Rows(Guid run) => _rows.TryGetValue(run, out var rows) ? rows : [];

    public string ResultHeadline => LastResult is null ? ""
        : LastResult.Outcome == (byte)MineOutcome.Completed ? "Victory: the Stone Guardian is defeated." : "Defeat: the party has fallen.";

    /// <summary>What the result means for the player. An eligible run with no rewards yet says they are on their way.</summary>
    public string ResultDetail => LastResult is null ? ""
        : !LastResult.Eligible ? "You did not do enough in this run to earn a reward."
        : Rows(LastResult.RunId).Count(r => r.Status == Unclaimed) is var waiting and > 0 ? $"{waiting} reward(s) ready to claim."
        : _unclaimed.Contains(LastResult.RunId) ? "Your rewards are on their way." : "Your rewards are claimed.";

    private static string Key(Guid run) => $"claim:{run:N}";

    /// <summary>Whether the claim button may send: the run's reward is unclaimed and no claim for the run is in flight.</summary>
    public bool CanClaim(Guid run, long now) => _unclaimed.Contains(run) && !Pending.IsPending(Key(run), now);

    /// <summary>Records a finished run and the rewards it earned; a later result for the same run replaces them. An eligible run waits for its claim.</summary>
    public void Finish(RunResult result, IReadOnlyList<RewardRow> rewards)
    {
        LastResult = result;
        if (rewards.Count > 0) _rows[result.RunId] = rewards.ToArray();
        if (result.Eligible) _unclaimed.Add(result.RunId);
        Banner = "";
        BannerIsError = false;
    }

    /// <summary>Marks the run's claim as sent. False when it may not be sent now, so the caller sends nothing.</summary>
    public bool BeginClaim(Guid run, long now) => CanClaim(run, now) && Pending.TryBegin(Key(run), run, now);

    /// <summary>The server's answer to a claim: an accepted one makes its lines the run's rows and ends the run's claim; a refusal or a held reward is said in words.</summary>
    public void Resolve(RewardClaimResultMessage result)
    {
        Pending.Resolve(result.RunId);
        if (!result.Accepted)
        {
            Banner = ServiceText.Explain(result.RejectionCode!);
            BannerIsError = true;
            return;
        }
        _unclaimed.Remove(result.RunId);
        _rows[result.RunId] = result.Lines.Select(l => new RewardRow(result.RunId, l.RewardId, l.RewardId, 1, l.Status)).ToArray();
        var held = result.Lines.Where(l => l.Reason is not null).Select(l => ServiceText.Explain(l.Reason!)).Distinct().ToArray();
        Banner = held.Length == 0 ? "Rewards claimed." : "Some rewards were held back: " + string.Join(" ", held);
        BannerIsError = held.Length > 0;
    }
}
