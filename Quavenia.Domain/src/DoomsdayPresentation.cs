namespace Quavenia.Domain;

/// <summary>
/// What each moment of the Doomsday arc looks and sounds like, named in the player's
/// own language. Pure: the Browser client renders it, and the mapping is testable
/// without a renderer. The banner text is server-authoritative because it depends on
/// the realm name and the live countdown.
/// </summary>
public static class DoomsdayPresentation
{
    /// <summary>
    /// Exactly one beat per state: Beat uses Single, so a missing or duplicated state throws.
    /// Aborted reuses the "clear" tone with no cue, differing only in headline.
    /// </summary>
    public static readonly IReadOnlyList<DoomsdayBeat> Beats =
    [
        new(DoomsdayState.Scheduled, "clear", "", false, ""),
        new(DoomsdayState.Warning, "dimming", "cue_warning", false, "{realm} will fall"),
        new(DoomsdayState.Evacuation, "dusk_red", "cue_evacuation", true,
            "{realm} is falling: the evacuation gateway is open"),
        new(DoomsdayState.CataclysmAwake, "storm", "cue_cataclysm", true, "The Cataclysm of {realm} has awakened"),
        new(DoomsdayState.Unravelling, "unravel", "cue_unravel", true, "{realm} is unravelling"),
        new(DoomsdayState.Wiped, "white_out", "cue_wipe", true, "{realm} is gone"),
        new(DoomsdayState.Reborn, "dawn", "cue_rebirth", false, "{realm} is reborn"),
        new(DoomsdayState.Aborted, "clear", "", false, "The fall of {realm} was called off")
    ];

    /// <summary>
    /// Throws InvalidOperationException when the state has no entry in Beats.
    /// </summary>
    public static DoomsdayBeat Beat(DoomsdayState state) => Beats.Single(b => b.State == state);

    public static string Countdown(long seconds)
    {
        if (seconds <= 0)
        {
            return "now";
        }

        // Whole hours, truncated: 7199 seconds falls through to "in 1 hour", 10799 gives "in 2
        // hours".
        if (seconds >= 7200)
        {
            return $"in {seconds / 3600} hours";
        }

        if (seconds >= 3600)
        {
            return "in 1 hour";
        }

        // Truncated minutes, e.g. 3599 gives "in 59 minutes"; the 60 and 3600 branches keep "1
        // minute" and "1 hour" singular.
        if (seconds >= 120)
        {
            return $"in {seconds / 60} minutes";
        }

        return seconds >= 60 ? "in 1 minute" : $"in {seconds} seconds";
    }

    public static string Banner(DoomsdayState state, string realmName, long secondsToReset)
    {
        DoomsdayBeat beat = Beat(state);
        // Scheduled has an empty headline, so no banner is shown.
        if (beat.Headline.Length == 0)
        {
            return "";
        }

        string headline = beat.Headline.Replace("{realm}", realmName);
        // Only the four pre-wipe beats carry a countdown; Wiped, Reborn and Aborted headlines
        // stand alone.
        return state is DoomsdayState.Warning or DoomsdayState.Evacuation or DoomsdayState.CataclysmAwake or DoomsdayState.Unravelling
            ? $"{headline} {Countdown(secondsToReset)}"
            : headline;
    }

    public static string FallNote(string realmName) =>
        $"{realmName} fell while you were away. You woke at the hub; everything you carried came with you.";
}
