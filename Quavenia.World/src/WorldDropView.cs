namespace Quavenia.World;

/// <summary>What a client is shown of one drop: identity, item, quantity and position in pixels.</summary>
public sealed record WorldDropView(Guid Id, string Item, int Quantity, float X, float Y);
