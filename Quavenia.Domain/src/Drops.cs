namespace Quavenia.Domain;

// Floor-clear cadence and item effectiveness.
// Pure decisions only; the host owns timers, persistence and notification.

public sealed record PickupResult(Guid DropId, bool Accepted, string? RejectionCode, string Status, string? Reason);


/// <summary>The floor clear for a given instant. <paramref name="Ran"/> is false when all three floors were
/// already vacant at that moment (the agent is not queried, and the next sweep logs 'already vacant').</summary>
public sealed record FloorClearResult(DateTimeOffset ClearAt, bool Ran, int Cleared, int KeptProtected);

/// <summary>The hour-boundary cadence: floor 1 clears every hour at the most recent whole-hour boundary; floor
/// 2 the hour after; floor 3 the hour after that; then floor 1 again.</summary>
public static class FloorClearSchedule
{
    /// <summary>The self-service warning window before a clear, asserted by the client.</summary>
    public const int WarningSeconds = 60;

    /// <summary>
    /// The next whole UTC hour after now; 14:59:30 gives 15:00.
    /// </summary>
    public static DateTimeOffset NextClear(DateTimeOffset now)
    {
        // Truncating in UTC keeps boundaries on whole UTC hours; a +05:30 offset truncated locally
        // would land on half hours.
        var utc = now.ToUniversalTime();
        // Always strictly after now: exactly 14:00:00 yields 15:00, not 14:00.
        return new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, TimeSpan.Zero).AddHours(1);
    }

    /// <summary>The most recent whole-hour boundary — the Floor 1 clear instant.</summary>
    public static DateTimeOffset LatestClear(DateTimeOffset now) => NextClear(now).AddHours(-1);

    /// <summary>Seconds until the next clear, rounded up, or null past the 60-second warning window.</summary>
    public static int? WarningSecondsLeft(DateTimeOffset now)
    {
        // Rounding up keeps fractions inside the window: 59.5 s left shows 60, while 60.1 s rounds
        // to 61 and returns null.
        var remaining = (int)Math.Ceiling((NextClear(now) - now).TotalSeconds);
        return remaining > 0 && remaining <= WarningSeconds ? remaining : null;
    }
}

/// <summary>The effect on one known, in-range item — always computed against the PER-RARITY curve; the
/// agent's designated curve never affects it. EffectPermille may exceed 1000 (the 200% peak).</summary>
public sealed record ItemEffect(string ItemId, string RarityId, string Discipline, int RequirementLevel,
    int WielderLevel, int EffectPermille, ProficiencyStatus Status,
    IReadOnlyDictionary<string, int> BaseStats, IReadOnlyDictionary<string, int> EffectiveStats);
