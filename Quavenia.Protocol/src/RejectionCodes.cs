/*
 * Holds the snake_case rejection strings as compile-time constants, grouped roughly by container,
 * inventory, claim, permission, station and item conditions.
 */
namespace Quavenia.Protocol;

/// <summary>The rejection codes that container, claim and workshop results carry, as the client matches them.</summary>
public static class RejectionCodes
{
    /// <summary>
    /// Each value is copied into any assembly that references it, so changing one needs those
    /// callers rebuilt, and any text compared against the old string stops matching.
    /// </summary>
    public const string ContainerPermissionDenied = "container_permission_denied";
    public const string ContainerNotFound = "container_not_found";
    public const string ContainerFull = "container_full";
    public const string ContainerStackNotFound = "container_stack_not_found";
    public const string InventoryStackNotFound = "inventory_stack_not_found";
    public const string ContainerOwnerRequired = "container_owner_required";
    public const string ClaimOwnerRequired = "claim_owner_required";
    public const string ClaimNotFound = "claim_not_found";
    /// <summary>
    /// The four revision-conflict codes differ only in their prefix, which tells claim, permission,
    /// container and inventory conflicts apart.
    /// </summary>
    public const string ClaimRevisionConflict = "claim_revision_conflict";
    public const string PermissionRevisionConflict = "permission_revision_conflict";
    public const string ContainerRevisionConflict = "container_revision_conflict";
    public const string InventoryRevisionConflict = "inventory_revision_conflict";
    public const string StationPermissionDenied = "station_permission_denied";
    public const string DurabilityFull = "durability_full";
    public const string ItemNotOwned = "item_not_owned";
    public const string PersistenceRequired = "persistence_required";
    public const string TargetCharacterNotFound = "target_character_not_found";
}
