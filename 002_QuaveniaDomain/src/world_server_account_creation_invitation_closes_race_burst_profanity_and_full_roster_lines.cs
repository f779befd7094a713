namespace Quavenia.Domain;

public interface IIdentityProvider { string Name { get; } ProviderResult Verify(string credential); }
