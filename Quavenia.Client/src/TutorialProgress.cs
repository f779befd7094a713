namespace Quavenia.Client;

using System.Text.Json;

/// <summary>
/// A first-run player's step-by-step learning path: which steps are done,
/// which were passed over, and whether the panel is tucked away.
/// </summary>
public sealed class TutorialProgress
{
    /// <summary>The ordered path one shows the player, in this order.</summary>
    public static IReadOnlyList<TutorialStep> Steps { get; } =
        Enum.GetValues<TutorialStep>();

    private readonly HashSet<TutorialStep> _completed = new();
    private readonly HashSet<TutorialStep> _skipped = new();

    /// <summary>Whether the panel is tucked away rather than shown.</summary>
    public bool Hidden { get; private set; }

    public IReadOnlyCollection<TutorialStep> Completed => _completed;
    public IReadOnlyCollection<TutorialStep> Skipped => _skipped;

    /// <summary>The step to suggest next; null once the path is worked through.</summary>
    public TutorialStep? Current =>
        Steps.Cast<TutorialStep?>().FirstOrDefault(
            s => !_completed.Contains(s!.Value) && !_skipped.Contains(s!.Value));

    /// <summary>True once every step is either done or passed over.</summary>
    public bool Finished => Current is null;

    /// <summary>Whether the player has not tucked the panel away.</summary>
    public bool PanelVisible => !Hidden;

    /// <summary>How many steps are behind the player (done or passed over).</summary>
    public int DoneCount => _completed.Count + _skipped.Count;

    public bool IsDone(TutorialStep step) =>
        _completed.Contains(step) || _skipped.Contains(step);

    /// <summary>
    /// Records a step as done. Returns false if it was already done.
    /// </summary>
    public bool Complete(TutorialStep step)
    {
        // A repeat completion changes nothing and fires no Changed.
        if (_completed.Contains(step)) return false;
        _completed.Add(step);
        // A skipped step that is later done moves to completed, so DoneCount never counts one step
        // twice.
        _skipped.Remove(step);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Passes the current step over, for one who already knows it.</summary>
    public void SkipCurrent()
    {
        // Current excludes completed and skipped steps, so this never adds a duplicate. Once the
        // path is finished it does nothing and fires no event.
        if (Current is not { } step) return;
        _skipped.Add(step);
        Changed?.Invoke();
    }

    public void Hide()
    {
        // Changed fires only on an actual change; Restart fires it even when nothing was set.
        if (Hidden) return;
        Hidden = true;
        Changed?.Invoke();
    }

    public void Reopen()
    {
        if (!Hidden) return;
        Hidden = false;
        Changed?.Invoke();
    }

    public void Toggle()
    {
        // Toggle goes through Hide and Reopen, so it fires Changed exactly once.
        if (Hidden) Reopen();
        else Hide();
    }

    /// <summary>Start the path from the beginning.</summary>
    public void Restart()
    {
        _completed.Clear();
        _skipped.Clear();
        Hidden = false;
        Changed?.Invoke();
    }

    /// <summary>Fires whenever the panel's state changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Parse rejects any other version, so changing this discards all saved progress.
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>The saved progress, as a small string.</summary>
    public string Serialize() =>
        JsonSerializer.Serialize(new Saved(
            FormatVersion,
            _completed.Select(s => s.ToString()).Order().ToArray(),
            _skipped.Select(s => s.ToString()).Order().ToArray(),
            Hidden));

    /// <summary>
    /// Reads saved progress. Progress is never critical data: anything
    /// unreadable or from another format version simply reads as no
    /// progress, and a step that no longer exists is left out.
    /// </summary>
    public static TutorialProgress Parse(string? json)
    {
        var progress = new TutorialProgress();
        if (string.IsNullOrWhiteSpace(json)) return progress;
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(json);
            // A missing Version reads as 0 and is rejected like any other format; JSON "null"
            // yields null here.
            if (saved is null || saved.Version != FormatVersion) return progress;
            foreach (var raw in saved.Completed ?? Array.Empty<string>())
            {
                if (Enum.TryParse<TutorialStep>(raw, out var step))
                    progress._completed.Add(step);
            }
            // Completed names are read first, so a step listed in both arrays ends up only
            // completed, and the two sets stay disjoint.
            foreach (var raw in saved.Skipped ?? Array.Empty<string>())
            {
                if (Enum.TryParse<TutorialStep>(raw, out var step)
                    && !progress._completed.Contains(step))
                    progress._skipped.Add(step);
            }
            progress.Hidden = saved.Hidden;
        }
        catch (JsonException)
        {
            // Unreadable progress reads as no progress.
        }
        return progress;
    }

    private sealed record Saved(
        int Version,
        string[]? Completed,
        string[]? Skipped,
        bool Hidden);
}
