namespace Quavenia.World;

/// <summary>Every drop a client is shown; drops left out are gone.</summary>
public sealed record WorldDropSnapshot(IReadOnlyList<WorldDropView> Drops);
