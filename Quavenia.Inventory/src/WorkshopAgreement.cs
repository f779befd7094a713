using Quavenia.Domain;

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

/// <summary>One workshop action a client asks for. <see cref="PreviewHash"/> carries the plan hash a preview returned, so
/// an execute binds only what was shown; the other fields stay empty where the action has no use for them.</summary>
public sealed record WorkshopCommand(Guid OperationId, string Action, long ExpectedRevision = 0, string Recipe = "", string Profile = "",
    string Component = "", string PreviewHash = "", Guid InstanceId = default, Guid StationId = default);

/// <summary>One owned workshop item: what was made, how worn it is, and the slot it is worn in ("" while carried).</summary>
public sealed record WorkshopItem(Guid InstanceId, WorkshopOutput Output, int Durability, string EquippedSlot = "");

/// <summary>What a craft made: the item, the profile it was made in, the slot it fits, its combat numbers and its durability when new.</summary>
public sealed record WorkshopOutput(string DefinitionId, string Profile, string Slot, int Damage, int SpeedMilli, int MaximumDurability);
