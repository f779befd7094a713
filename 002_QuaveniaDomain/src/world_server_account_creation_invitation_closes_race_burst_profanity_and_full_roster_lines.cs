namespace Quavenia.Domain;

/// <summary>
/// This enum starts at 1, so a zero value matches no outcome.
/// </summary>
public enum ProviderOutcome : byte { Verified = 1, Rejected = 2, Unavailable = 3 }

public interface IIdentityProvider { string Name { get; } ProviderResult Verify(string credential); }
