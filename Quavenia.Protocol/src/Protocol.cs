using System.Text.Json;
using System.Text.Json.Serialization;
using Quavenia.Domain;
using Quavenia.Inventory;
using Quavenia.World;

namespace Quavenia.Protocol;

public sealed record BossStateMessage
{
    public ProtocolVersion ProtocolVersion { get; }
    public long ServerTick { get; }
    public IReadOnlyList<BossView> Bosses { get; }

    /// <summary>
    /// Deserialization runs through this constructor, so invalid boss data in JSON throws instead
    /// of producing a message.
    /// </summary>
    [JsonConstructor]
    public BossStateMessage(ProtocolVersion protocolVersion, long serverTick, IReadOnlyList<BossView> bosses)
    {
        BossProtocol.Require(protocolVersion);
        // Empty Attack and MusicCue are accepted, but a non-empty one must be a token. One failing
        // boss rejects the whole message.
        if (serverTick < 0 || bosses is null || bosses.Count > BossProtocol.MaximumBosses || bosses.Any(b => !IsToken(b.TargetId, 64) || !IsToken(b.BossId) || string.IsNullOrWhiteSpace(b.Name) || b.Name.Length > 40 || b.Kind is not ("mini" or "cataclysm") || !BossProtocol.States.Contains(b.State) || !BossProtocol.Shapes.Contains(b.Shape) || !IsToken(b.Phase) || b.Attack.Length > 0 && !IsToken(b.Attack) || b.TelegraphTicks is < 0 or > 300 || b.ActiveTicks is < 0 or > 60 || b.HealthPercent is < 0 or > 100 || b.Facing is not (-1 or 1) || b.RainPoints.Count > 8 || b.Radius is < 0 or > 1000 || b.Reach is < 0 or > 1000 || b.CameraZoomPercent is < 40 or > 100 || b.SectionCount is < 1 or > 24 || !IsToken(b.Sky) || b.MusicCue.Length > 0 && !IsToken(b.MusicCue))) throw new ArgumentException("Boss state fields are invalid.");
        ProtocolVersion = protocolVersion;
        ServerTick = serverTick;
        Bosses = bosses;
    }

    /// <summary>
    /// A token is 1 to max lowercase ASCII letters, digits or underscores. Max defaults to 48, and
    /// TargetId gets 64.
    /// </summary>
    internal static bool IsToken(string? s, int max = 48) => s is not null && s.Length is > 0 && s.Length <= max && s.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
}
// A repeat of the two records in ItemDetailMessages.cs, which is the copy that is built.
#if false
public sealed record ItemStatMessage(string Name, int Base, int Effective);
public sealed record RelicModifierMessage(string Id, int Value, int Min, int Max);
#endif
