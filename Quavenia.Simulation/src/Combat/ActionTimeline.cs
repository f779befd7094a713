/*
 * Lays windup, active and recovery end to end on a tick count that starts at zero when the action
 * begins. Queries compare an elapsed tick with cumulative boundaries, so each phase covers a
 * half-open range and Complete begins at the total. Speed rescaling scales those boundaries, then
 * turns them back into durations.
 */
using System.Diagnostics.CodeAnalysis;

namespace Quavenia.Simulation.Combat;

// Phase boundaries for an action: windup, active and recovery, with an optional
// cancel point inside recovery. Durations can be rescaled by speed.
[SuppressMessage("Roslynator", "RCS1139:Add summary to documentation comment", Justification = "Timeline values are data-section named fields.")]
public sealed record ActionTimeline(int WindupTicks, int ActiveTicks, int RecoveryTicks, int CancelFromTick)
{
    public int TotalTicks => WindupTicks + ActiveTicks + RecoveryTicks;

    public int ActiveStartTick => WindupTicks;

    public int RecoveryStartTick => WindupTicks + ActiveTicks;

    /// <summary>
    /// A cancel point equal to the total marks an action with no cancel window.
    /// </summary>
    public bool IsCancellable => CancelFromTick < TotalTicks;

    public ActionTimeline Validate(string path)
    {
        if (WindupTicks is < 1 or > 300 || ActiveTicks is < 1 or > 300 || RecoveryTicks is < 1 or > 300)
        {
            throw new ArgumentException($"{path}: every phase needs 1-300 ticks.");
        }

        // The cancel point may sit anywhere from the first recovery tick up to and including the
        // total.
        if (CancelFromTick < RecoveryStartTick || CancelFromTick > TotalTicks)
        {
            throw new ArgumentException($"{path}: cancelFromTick must lie within recovery or equal totalTicks.");
        }

        return this;
    }

    public ActionPhase PhaseAt(int elapsedTicks)
    {
        if (elapsedTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(elapsedTicks));
        }

        if (elapsedTicks < ActiveStartTick)
        {
            return ActionPhase.Windup;
        }

        if (elapsedTicks < RecoveryStartTick)
        {
            return ActionPhase.Active;
        }

        return elapsedTicks < TotalTicks ? ActionPhase.Recovery : ActionPhase.Complete;
    }

    /// <summary>
    /// Cancelling is allowed from the cancel point up to, but not including, the total.
    /// </summary>
    public bool CanCancelAt(int elapsedTicks) => IsCancellable && elapsedTicks >= CancelFromTick && elapsedTicks < TotalTicks;

    public double ActionsPerSecond(int simulationHz) => (double)simulationHz / TotalTicks;

    public ActionTimeline ScaleForSpeed(int speedMilli, int referenceSpeedMilli)
    {
        if (speedMilli is < 250 or > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(speedMilli));
        }

        if (referenceSpeedMilli is < 250 or > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(referenceSpeedMilli));
        }

        // The boundary is multiplied by the reference speed and divided by the actual speed:
        // boundary 10 at reference 1000 and speed 2000 gives 10000 over 2000, which is 5.
        int ScaleBoundary(int boundary) => checked((int)CombatTicks.DivideRoundHalfUp((long)boundary * referenceSpeedMilli, speedMilli));

        int active = Math.Max(1, ScaleBoundary(ActiveStartTick));
        // Each boundary is forced at least one tick past the previous one, so no phase shrinks to
        // zero after rounding.
        int recovery = Math.Max(active + 1, ScaleBoundary(RecoveryStartTick));
        int total = Math.Max(recovery + 1, ScaleBoundary(TotalTicks));
        // A cancellable source stays cancellable, because its cancel point is clamped to between
        // recovery start and one tick before the end.
        int cancel = IsCancellable ? Math.Clamp(ScaleBoundary(CancelFromTick), recovery, total - 1) : total;
        return new ActionTimeline(active, recovery - active, total - recovery, cancel);
    }
}
