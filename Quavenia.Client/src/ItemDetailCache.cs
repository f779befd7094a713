using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>
/// The client's knowledge of item identities. Bags and equipment messages
/// carry only instance ids; the authority answers a detail request with the
/// full record, and the cache is what every later view reads.
/// </summary>
public sealed class ItemDetailCache
{
    private readonly Dictionary<Guid, ItemDetailMessage> _details = [];

    public int Count => _details.Count;

    public void Update(ItemDetailsMessage message)
    {
        foreach (var detail in message.Items)
        {
            // Later records replace earlier ones for the same instance, so the newest detail wins.
            _details[detail.InstanceId] = detail;
        }
    }

    /// <summary>
    /// Equipment states embed the worn items' details, so worn gear is known
    /// the moment the equipment panel first opens.
    /// </summary>
    public void Update(EquipmentStateMessage state)
    {
        foreach (var worn in state.Worn)
        {
            // Worn items come with full details, so they are cached without a separate request.
            _details[worn.Item.InstanceId] = worn.Item;
        }
    }

    public ItemDetailMessage? Find(Guid instance) =>
        _details.GetValueOrDefault(instance);

    /// <summary>
    /// Instances the caller shows but does not know yet, bounded so one
    /// request stays small. Empty when everything is covered.
    /// </summary>
    public IReadOnlyList<Guid> Missing(IEnumerable<Guid> wanted) =>
        wanted.Where(i => i != Guid.Empty && !_details.ContainsKey(i))
            .Distinct()
            .Take(40)
            .ToArray();

    /// <summary>Forget an item that no longer exists.</summary>
    public void Forget(Guid instance) => _details.Remove(instance);
}
