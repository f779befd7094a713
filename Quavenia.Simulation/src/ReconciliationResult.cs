/*
 * Records a reconciliation's outcome: input counts and the pre-correction position error.
 */
namespace Quavenia.Simulation;

public sealed record ReconciliationResult(
    bool Applied,
    string RejectionCode,
    int AcknowledgedInputCount,
    int ReplayedInputCount,
    int PendingInputCount,
    long ErrorXBeforeCorrectionMicroPixels,
    long ErrorYBeforeCorrectionMicroPixels)
{
    /// <summary>
    /// A rejection keeps just the reason and pending count; every other count and error is zero.
    /// </summary>
    public static ReconciliationResult Reject(string reason, int pendingCount) => new(false, reason, 0, 0, pendingCount, 0, 0);
}
