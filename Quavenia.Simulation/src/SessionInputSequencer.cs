/*
 * Result records report whether an input was accepted, carrying a rejection code only when it is
 * refused, and a tick record pairs a server tick with an acknowledged input sequence and a
 * movement step.
 */
using Quavenia.Protocol;

namespace Quavenia.Simulation;

public sealed record InputSubmissionResult(bool Accepted, string? RejectionCode)
{
    public static InputSubmissionResult Accept() => new(true, null);

    public static InputSubmissionResult Reject(string reason) => new(false, reason);
}

public sealed record PredictedInputResult(bool Accepted, InputCommand? Command, string? RejectionCode)
{
    /// <summary>
    /// These factories set Command only on acceptance and RejectionCode only on rejection, so
    /// callers can branch on Accepted alone.
    /// </summary>
    public static PredictedInputResult Accept(InputCommand command) => new(true, command, null);

    public static PredictedInputResult Reject(string reason) => new(false, null, reason);
}

public sealed record MovementSessionTick(
    long ServerTick,
    long AcknowledgedInputSequence,
    MovementStepResult Movement);
