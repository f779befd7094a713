namespace Quavenia.Domain;

// A repeat of ProviderOutcome; ProviderResult.cs holds the copy that is built.
#if false
/// <summary>
/// This enum starts at 1, so a zero value matches no outcome.
/// </summary>
public enum ProviderOutcome : byte { Verified = 1, Rejected = 2, Unavailable = 3 }
#endif

public interface IIdentityProvider { string Name { get; } ProviderResult Verify(string credential); }
