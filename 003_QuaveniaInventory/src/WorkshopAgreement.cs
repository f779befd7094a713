namespace Quavenia.Inventory;

/// <summary>The server-authored picture a client asks to change.</summary>
public sealed record WorkshopState(
    long Revision,
    Dictionary<string, int> Materials,
    WorkshopItem[] Items,
    Dictionary<string, int> Xp,
    WorkshopStation[] Stations);

/// <summary>The answer to a non-binding preview: what the game must show before anyone binds.</summary>
public sealed record WorkshopPreview(bool Accepted, string Rejection, long Revision, CraftPlan Plan);

/// <summary>The outcome of one workshop action. <see cref="Replay"/> is true when an already-recorded outcome answered it.</summary>
public sealed record WorkshopResult(Guid OperationId, bool Accepted, string Rejection, Guid EntityId, long Revision, bool Replay = false);

/// <summary>A station on the map.</summary>
public sealed record WorkshopStation(Guid StationId, string Kind, long X, long Y);
