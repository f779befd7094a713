using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Quavenia.Domain;

/// <summary>
/// The regional doomsday. One
/// authored week, not infinite retries: seven daily rolls (six faces a cycle) and one
/// paid boss wave to chance the eighth face, rotating by realm with a visible next
/// slot. Live Lore is immutable per seeded epoch — the same doomsday rules as a wipe.
/// Wednesdays are traders' days (the seventh face); Saturdays beat the stamina cap
/// with hard puzzles. Slot grows when a system is finished — never lengthened without
/// a recorded decision.
/// </summary>
public static class ResetRules
{

    /// <summary>Strain steps: more work accrued this epoch since the first mini-boss
    /// earlies the scheduled instant. A reset may come early only by traceable player action;
    /// no admin can edit the time. Both for the same single cause.</summary>
    public static readonly System.TimeSpan Warning = System.TimeSpan.FromHours(24);
    /// <summary>
    /// Thresholds must stay nested: Unravelling &lt; CataclysmWakes &lt; Evacuation &lt; Warning.
    /// StateAt tests them smallest first.
    /// </summary>
    public static readonly System.TimeSpan Evacuation = System.TimeSpan.FromHours(2);
    public static readonly System.TimeSpan CataclysmWakes = System.TimeSpan.FromMinutes(30);
    public const int MaximumShiftHours = 24;

    /// <summary>
    /// Each step whose count is reached overwrites the last, so StrainSteps must stay in ascending
    /// order. With 3:12, 6:24, counts 0–2 give 0, 3–5 give 12 and 6 or more give 24. The result is
    /// capped at MaximumShiftHours.
    /// </summary>
    public static int ShiftHoursFor(int miniBossDefeats)
    {
        var shift = 0;
        foreach (var (after, hours) in StrainSteps)
            if (miniBossDefeats >= after)
                shift = hours;
        return System.Math.Min(shift, MaximumShiftHours);
    }

    /// <summary>
    /// The coarse calendar grid: the first slot after the given instant, at 00:00 UTC on the
    /// week's Monday plus two days per realm index, repeating weekly.
    /// </summary>
    public static System.DateTimeOffset NextSlot(int realmIndex, System.DateTimeOffset after)
    {
        // Only realm indices 0, 1 and 2 have a grid slot.
        if (realmIndex < 0 || realmIndex > 2)
            throw new System.ArgumentOutOfRangeException(nameof(realmIndex));
        var u = after.ToUniversalTime();
        // Midnight UTC of the Monday starting the week of u. DayOfWeek has Sunday as 0, so (0+6)%7
        // steps back six days and Monday steps back none.
        var monday = new System.DateTimeOffset(u.Year, u.Month, u.Day, 0, 0, 0, System.TimeSpan.Zero)
            .AddDays(-(((int)u.DayOfWeek + 6) % 7));
        // Tries last week, this week, then next week, and returns the first slot strictly after u.
        // An instant exactly on a slot yields the following week. Realm 2 lands on Wednesday, four
        // days after Monday.
        for (var weeks = -1; weeks <= 1; weeks++)
        {
            var candidate = monday.AddDays(weeks * 7 + 2 * realmIndex);
            if (candidate > u)
                return candidate;
        }
        // Fallback two weeks out if no earlier candidate is later than u.
        return monday.AddDays(14 + 2 * realmIndex);
    }

    /// <summary>The next slot this cycle may land on, freshly computed.
    /// The server persists the instant it chose and re-checks any persisted slot against THIS
    /// at startup; without such a function the only way left to "raise" a persisted slot was
    /// to edit it (the mainline incident: [3d,4d) stored a Wednesday on a Tuesday-Saturday
    /// cohort, then [4d,5d) stored the next Wednesday, both unreachable, with two admin-driven
    /// repair attempts in between). Scheduled is only this: each attempt moves by one coarse
    /// slot, so it can NEVER inch off the coarse grid on a repeated nudge. A reset may come
    /// early only by traceable player action.</summary>
    public static System.DateTimeOffset NextSlotForCycle(int realmIndex, System.DateTimeOffset cycleStart)
    {
        // The tick back lets a slot exactly at cycleStart + MinimumCycleAge qualify. NextSlot only
        // accepts slots strictly after its input.
        var firstAllowed = cycleStart + MinimumCycleAge;
        return NextSlot(realmIndex, firstAllowed.AddTicks(-1));
    }

    /// <summary>
    /// Order matters. Strain moves the scheduled instant earlier, the result is clamped to no
    /// earlier than cycle age 3 days, and then it is never later than scheduled. Example: start
    /// Monday, scheduled 7 days later, 6 defeats gives day 6. A shift that would reach day 2 is
    /// held at day 3.
    /// </summary>
    public static System.DateTimeOffset EffectiveReset(
        System.DateTimeOffset cycleStart, System.DateTimeOffset scheduled, int miniBossDefeats)
    {
        // Layer rule: whole cycle first, THEN subtract strain, THEN clamp to >=3d.
        var shifted = scheduled - System.TimeSpan.FromHours(ShiftHoursFor(miniBossDefeats));
        var eligible = cycleStart + MinimumCycleAge;
        var effective = shifted < eligible ? eligible : shifted;
        // If scheduled itself falls before the 3-day floor, scheduled wins.
        return effective > scheduled ? scheduled : effective;
    }

    /// <summary>Leaving the Unravelling for the Wiped row ~20s later is an
    /// animation, not a player read. The Unravelling holds long enough that the trust
    /// eight-second safety birth walk has somewhere to stand before anything vanishes — the
    /// cost that relic frailty would later collect on is percentage-shaped, so sizing by it
    /// would have left a birth hold that clamped to zero exactly where the stake is real.
    /// One dread curve, not three (halls below held it at Evacuation). Balance number:
    /// not penned by a tested contract — raise, never lower; no external wiring
    /// decided, so the fallback is the widest flight the source holds.</summary>
    public static readonly System.TimeSpan Unravelling = System.TimeSpan.FromMinutes(10);

    /// <summary>No effective reset before day 3, full stop — after the
    /// whole-cycle shift, so the doomsday player's shift clamps here rather than genuinely
    /// living 1.5 days, and so an admin-computed cluster clock can never produce a slot the
    /// refusal demolished. Balance number: raise, never lower.</summary>
    public static readonly System.TimeSpan MinimumCycleAge = System.TimeSpan.FromDays(3);

    /// <summary>Finished-cycle archive retention. Balance — 7d.</summary>
    public static readonly System.TimeSpan ArchiveRetention = System.TimeSpan.FromDays(7);

    /// <summary>Once the effective reset passes and no one has logged in this cohort for
    /// passive reset, the next login after passive reset is a transparent New Era redirect to the
    /// newspaper; Enter lands at this relocation.</summary>
    public static readonly WipeRelocation HubSpawn =
        new("first_landing", 0L, -14_000_000L, 0L, -1);

    /// <summary>Balance constants: 3:12, 6:24.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(int After, int Hours)> StrainSteps =
    [
        (3, 12),
        (6, 24),
    ];

    /// <summary>
    /// The allowed graph, no diamonds. A failure state stays readable for
    /// the rest of the run; recovery happens only by cancelling back to Scheduled, and
    /// cancellation is allowed only before the Evacuation begins — the crowd has already
    /// mobilised then. Spare survivors arrive only through the Verisse, after the supercell,
    /// after the last Still Standing epoch, or by abandoning a wiped run — never because the
    /// world was unlucky (an early life pays half, and pays for paying, but it is
    /// never worth nothing). The shelter ends with the reset regardless: a survivor
    /// who would sit it out leaves in time to sweep the ground afterwards.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<DoomsdayState, DoomsdayState[]> Transitions =
        new System.Collections.Generic.Dictionary<DoomsdayState, DoomsdayState[]>
        {
            [DoomsdayState.Scheduled] =
                new[] { DoomsdayState.Warning, DoomsdayState.Evacuation, DoomsdayState.CataclysmAwake, DoomsdayState.Aborted },
            [DoomsdayState.Warning] =
                new[] { DoomsdayState.Evacuation, DoomsdayState.CataclysmAwake, DoomsdayState.Aborted },
            [DoomsdayState.Evacuation] =
                new[] { DoomsdayState.CataclysmAwake, DoomsdayState.Aborted },
            [DoomsdayState.CataclysmAwake] =
                new[] { DoomsdayState.Unravelling, DoomsdayState.Aborted },
            [DoomsdayState.Unravelling] =
                new[] { DoomsdayState.Wiped, DoomsdayState.Aborted },
            [DoomsdayState.Wiped] =
                new[] { DoomsdayState.Reborn, DoomsdayState.Aborted },
            [DoomsdayState.Aborted] = System.Array.Empty<DoomsdayState>(),
            [DoomsdayState.Reborn] = System.Array.Empty<DoomsdayState>(),
        };

    /// <summary>
    /// A state with no entry in Transitions allows nothing.
    /// </summary>
    public static bool IsAllowed(DoomsdayState from, DoomsdayState to) =>
        Transitions.TryGetValue(from, out var outgoing) && outgoing.Contains(to);

    /// <summary>The transition the worker computes from wall time, or null when nothing is
    /// due. It fires the MOST ADVANCED due state and skips the ones in between: a wake that
    /// should fire during a restart must appear directly on startup, not after a stale
    /// Warning Northline. A recovery (a subscriber admin moving the reset) snaps back the
    /// same way — se-Folk do not read "it will be worse in 23 hours. unless it isn't".</summary>
    public static DoomsdayState? Due(DoomsdayState current, System.DateTimeOffset now, System.DateTimeOffset effectiveReset)
    {
        // Aborted, Wiped and Reborn are never advanced from wall time. Leaving Wiped for Reborn
        // happens elsewhere.
        if (current is DoomsdayState.Aborted or DoomsdayState.Wiped or DoomsdayState.Reborn)
            return null;
        var wanted = StateAt(now, effectiveReset);
        // Compares by the enum's numeric values, so the states must be declared in their forward
        // order. The worker only moves forward and never moves back.
        if (wanted <= current)
            return null;
        // Picks the furthest allowed successor not past the wanted state, never Aborted. Returns
        // null if no successor qualifies.
        return Transitions[current]
            .Where(s => s != DoomsdayState.Aborted && s <= wanted)
            .Cast<DoomsdayState?>()
            .OrderByDescending(s => s)
            .FirstOrDefault();
    }

    public static DoomsdayState StateAt(System.DateTimeOffset now, System.DateTimeOffset effectiveReset)
    {
        var distance = effectiveReset - now;
        // A reset already passed still reports Unravelling. StateAt never yields Wiped or Reborn.
        if (distance <= System.TimeSpan.Zero) return DoomsdayState.Unravelling;
        if (distance <= Unravelling) return DoomsdayState.Unravelling;
        if (distance <= CataclysmWakes) return DoomsdayState.CataclysmAwake;
        if (distance <= Evacuation) return DoomsdayState.Evacuation;
        if (distance <= Warning) return DoomsdayState.Warning;
        return DoomsdayState.Scheduled;
    }

    /// <summary>The cluster clock's entropy schedule: seed_i = H(base | i) so the
    /// whole future is replayable, yet i = 1 IS the world the cohort has touched.</summary>
    public static ulong SeedFor(ulong baseSeed, int epoch)
    {
        // Epochs start at 1, and epoch 1 uses the base seed unchanged. Later epochs take the first
        // 8 bytes of SHA-256 over a fixed text prefix, the base seed and the epoch number.
        // BitConverter reads those bytes in the machine's byte order.
        if (epoch < 1) throw new System.ArgumentOutOfRangeException(nameof(epoch));
        if (epoch == 1) return baseSeed;
        var input = System.Text.Encoding.UTF8.GetBytes($"wb-epoch-seed|{baseSeed}|{epoch}");
        return System.BitConverter.ToUInt64(SHA256.HashData(input), 0);
    }
}
