namespace Quavenia.Domain;

/// <summary>Step names in the cross-cell handoff wire format.</summary>
public static class TransferSteps
{
    public const string Freeze = "freeze";
    public const string Commit = "commit";
    public const string Abort = "abort";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Freeze" is rejected, and a null step is rejected
    /// too.
    /// </summary>
    public static bool IsValid(string step) => step is Freeze or Commit or Abort;
}
