/*
 * Keeps a 51-cell inventory array: cells 0–49 hold items, the first 10 of them the hotbar, and
 * cell 50 holds the cursor item. Reconcile rebuilds the array from authoritative counts and
 * instances, keeping previous positions where it can and using Free for leftovers. QuickMove and
 * Click change the array in place, and only cells with an empty InstanceId stack.
 */
namespace Quavenia.World;

public static class InventoryLayout
{
    const int HotbarSize = 10;
    const int InventorySlots = 50;
    const int Capacity = InventorySlots + 1;

    /// <summary>
    /// Previous cells count only up to the authoritative totals: with stacks {stone:10} and stone 6
    /// at cell 3 and 6 at cell 7, the cells keep 6 and 4. Unplaced counts join the first stackable
    /// cell of that item or a free cell, in ordinal item order. Unplaced instances follow in Guid
    /// order, so the result is deterministic.
    /// </summary>
    public static InventoryCell[] Reconcile(InventoryCell[] previous, IReadOnlyDictionary<string, int> stacks, IReadOnlyDictionary<Guid, string> instances)
    {
        var slots = new InventoryCell[Capacity];
        var expected = new Dictionary<string, int>(stacks);
        var seen = new HashSet<Guid>();
        for (var index = 0; index < Math.Min(Capacity, previous.Length); index++)
        {
            var cell = previous[index];
            if (cell is null) continue;
            if (cell.InstanceId != Guid.Empty)
            {
                // An instance missing from the authoritative set is dropped, and seen.Add drops a
                // repeated id.
                if (instances.TryGetValue(cell.InstanceId, out var item) && seen.Add(cell.InstanceId))
                    slots[index] = new(item, 1, cell.InstanceId);
                continue;
            }
            // A negative quantity counts as zero, and an item absent from stacks allows zero, so
            // such a cell is dropped.
            var quantity = Math.Min(Math.Max(0, cell.Quantity), expected.GetValueOrDefault(cell.Item));
            if (quantity <= 0) continue;
            slots[index] = new(cell.Item, quantity);
            expected[cell.Item] -= quantity;
        }
        foreach (var (item, quantity) in expected.Where(p => p.Value > 0).OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var existing = Array.FindIndex(slots, c => c?.Item == item && c.InstanceId == Guid.Empty);
            if (existing >= 0) slots[existing] = slots[existing] with { Quantity = slots[existing].Quantity + quantity };
            else slots[Free(slots)] = new(item, quantity);
        }
        foreach (var (id, item) in instances.Where(p => !seen.Contains(p.Key)).OrderBy(p => p.Key)) slots[Free(slots)] = new(item, 1, id);
        return slots;
    }

    /// <summary>
    /// Returns the first empty cell below the cursor cell. If there is none, it merges the first
    /// pair of stackable cells holding the same item into the left one and returns the freed right
    /// one, throwing inventory_full when no such pair exists.
    /// </summary>
    static int Free(InventoryCell?[] slots)
    {
        var free = Array.FindIndex(slots, 0, InventorySlots, c => c is null);
        if (free >= 0) return free;
        for (var left = 0; left < InventorySlots; left++)
        for (var right = left + 1; right < InventorySlots; right++)
        {
            var a = slots[left];
            var b = slots[right];
            if (a?.InstanceId == Guid.Empty && b?.InstanceId == Guid.Empty && a.Item == b.Item)
            {
                slots[left] = a with { Quantity = a.Quantity + b.Quantity };
                slots[right] = null;
                return right;
            }
        }
        throw new InvalidOperationException("inventory_full");
    }

    public static void QuickMove(InventoryCell?[] slots, int index)
    {
        if (index < 0 || index >= InventorySlots) throw new ArgumentException("slot_invalid");
        var from = slots[index];
        if (from is null) return;
        // Quick actions are context sensitive: moving from the hotbar fills normal
        // inventory slots, while moving from inventory fills the hotbar.
        var start = index < HotbarSize ? HotbarSize : 0;
        var end = index < HotbarSize ? InventorySlots : HotbarSize;
        // Stackable matches are tried before empty cells, so an instance item only moves into an
        // empty cell.
        for (var i = start; i < end; i++) if (slots[i]?.Item == from.Item && slots[i]!.InstanceId == Guid.Empty && from.InstanceId == Guid.Empty) { slots[i] = @from with { Quantity = slots[i]!.Quantity + from.Quantity }; slots[index] = null; return; }
        for (var i = start; i < end; i++) if (slots[i] is null) { slots[i] = from; slots[index] = null; return; }
        throw new ArgumentException("destination_full");
    }

    public static void Click(InventoryCell?[] slots, int index, bool single)
    {
        if (slots.Length != Capacity || index < 0 || index >= InventorySlots)
            throw new ArgumentException("slot_invalid");
        var slot = slots[index];
        var cursor = slots[InventorySlots];
        if (cursor is null)
        {
            if (slot is null) return;
            // A single pickup takes half, rounded up: 7 leaves 3 in the slot and puts 4 on the
            // cursor, and 1 empties the slot.
            var quantity = single ? (slot.Quantity + 1) / 2 : slot.Quantity;
            slots[InventorySlots] = slot with { Quantity = quantity };
            slots[index] = slot.Quantity == quantity ? null : slot with { Quantity = slot.Quantity - quantity };
            return;
        }
        // Different items or any instance swap places on a full click, and a single click on them
        // does nothing.
        if (slot is null || (slot.Item == cursor.Item && slot.InstanceId == cursor.InstanceId && slot.InstanceId == Guid.Empty))
        {
            var quantity = single ? 1 : cursor.Quantity;
            slots[index] = cursor with { Quantity = (slot?.Quantity ?? 0) + quantity };
            slots[InventorySlots] = cursor.Quantity == quantity ? null : cursor with { Quantity = cursor.Quantity - quantity };
        }
        else if (!single)
        {
            slots[index] = cursor;
            slots[InventorySlots] = slot;
        }
    }
}
