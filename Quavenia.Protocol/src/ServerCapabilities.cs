namespace Quavenia.Protocol;

/// <summary>What a server offers beyond the negotiated version; the version alone gates every feature so far.</summary>
public sealed record ServerCapabilities();
