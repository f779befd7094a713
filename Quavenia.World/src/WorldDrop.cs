/*
 * Holds a dropped item's fixed identity, quantity and pickup tick alongside position, velocity and
 * resting/magnetized flags that only this assembly can change; View snapshots the identity and
 * current position.
 */
namespace Quavenia.World;

/// <summary>
/// Mutable drop physics state plus an immutable view.
/// </summary>
public sealed class WorldDrop
{
    public WorldDrop(
        Guid id,
        string item,
        int quantity,
        float x,
        float y,
        long pickupAfterTick)
    {
        Id = id;
        Item = item;
        Quantity = quantity;
        X = x;
        Y = y;
        PickupAfterTick = pickupAfterTick;
    }

    public Guid Id { get; }
    public string Item { get; }
    public int Quantity { get; }
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float VelocityX { get; internal set; }
    public float VelocityY { get; internal set; }
    public bool Resting { get; internal set; }
    public bool Magnetized { get; internal set; }
    public long PickupAfterTick { get; }
    public bool RestPositionDirty { get; set; }
    /// <summary>
    /// Builds a new view on each read, so it captures X and Y at that moment and leaves out
    /// velocity and the flags.
    /// </summary>
    public WorldDropView View =>
        new(Id, Item, Quantity, X, Y);
}
