namespace Quavenia.Domain;

/// <summary>One stack line of a trade offer: a definition at a content version, and how many.</summary>
public sealed record TradeStackOffer(string DefinitionId, int ContentVersion, int Quantity);
