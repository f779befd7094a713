/*
 * Immutable records with value equality that describe hut snapshots, inventory cells, operation
 * outcomes, responses pairing a HutState with a HutResult, recipes and tree species rules.
 */
using Quavenia.Domain;

namespace Quavenia.World;

public sealed record InventoryCell(string Item, int Quantity, Guid InstanceId = default);
public sealed record HutState(long Revision, long InventoryRevision, HutEntity[] Entities, InventoryCell[] Slots);
public sealed record HutResult(Guid OperationId, bool Accepted, string? Rejection, bool Replay = false);
public sealed record HutResponse(HutState State, HutResult Result, string? Error = null);
/// <summary>
/// Ingredients maps string keys to counts, and Station is "hand" when the caller leaves it out.
/// </summary>
public sealed record HutRecipe(string Item, int Quantity, IReadOnlyDictionary<string,int> Ingredients, string Station = "hand");
public sealed record TreeSpeciesRules(int Spacing, int MinimumHeight, int MaximumHeight, string Wood, TerrainTileKind[] Roots);
