using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>Player-facing wording for the placement and claim service rejections (decision: Service Request Rejections,
/// surface: Service Panel). Kept here rather than in ClientScreen so the mapping is the same wherever a protocol code is shown,
/// and so an unknown code degrades to something readable instead of the raw enum name.</summary>
public static class ServiceText
{
    /// <summary>
    /// Codes not listed here fall through to the interaction wording, so one call covers every
    /// rejection the client shows.
    /// </summary>
    public static string Explain(string code) => code switch
    {
        RejectionCodes.ContainerPermissionDenied => "The owner hasn't allowed you to do that with this chest.",
        RejectionCodes.ContainerNotFound => "That chest is no longer there, or you can't see it.",
        RejectionCodes.ContainerFull => "The chest is full.",
        RejectionCodes.ContainerStackNotFound => "That stack isn't in the chest any more.",
        RejectionCodes.InventoryStackNotFound => "You don't have that item any more.",
        RejectionCodes.ContainerOwnerRequired => "Only the chest's owner can change who may use it.",
        RejectionCodes.ClaimOwnerRequired => "Only the claim's owner can change roles.",
        RejectionCodes.ClaimNotFound => "That claim no longer exists.",
        RejectionCodes.ClaimRevisionConflict or RejectionCodes.PermissionRevisionConflict => "The claim changed. Showing the latest — try again.",
        RejectionCodes.ContainerRevisionConflict => "The chest changed. Try again.",
        RejectionCodes.InventoryRevisionConflict => "Your inventory changed. Try again.",
        RejectionCodes.StationPermissionDenied => "The claim owner hasn't allowed you to use this station.",
        RejectionCodes.DurabilityFull => "That item is already at full durability.",
        RejectionCodes.ItemNotOwned => "You don't own that item any more.",
        RejectionCodes.PersistenceRequired => "Storage and claims need the durable server.",
        RejectionCodes.TargetCharacterNotFound => "That player isn't known here.",
        _ => InteractionHints.Explain(code),
    };
}
