/*
 * Reports an external verification as verified with a subject, rejected or unavailable, sharing
 * one instance for each outcome that has no subject.
 */
namespace Quavenia.Domain;

/// <summary>
/// Numbering starts at 1, so the default value 0 matches no named outcome.
/// </summary>
public enum ProviderOutcome : byte { Verified = 1, Rejected, Unavailable }
public sealed record ProviderResult(ProviderOutcome Outcome, string? Subject = null)
{
    public static ProviderResult Verified(string subject) => new(ProviderOutcome.Verified, subject);
    public static readonly ProviderResult Rejected = new(ProviderOutcome.Rejected);
    public static readonly ProviderResult Unavailable = new(ProviderOutcome.Unavailable);
}
