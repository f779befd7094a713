/*
 * Carries the state of a realm hazard. The JSON constructor checks every field and throws
 * ArgumentException on any bad value, so each instance, whether built in code or deserialized,
 * satisfies those limits.
 */
using System.Text.Json.Serialization;
using Quavenia.World;

namespace Quavenia.Protocol;

public sealed record HazardStateMessage
{
    /// <summary>
    /// The deserializer calls this constructor, so wire input goes through the same checks as local
    /// construction.
    /// </summary>
    [JsonConstructor]
    public HazardStateMessage(
        ProtocolVersion protocolVersion,
        string twist,
        byte phase,
        int secondsLeft,
        long surfaceYMilli,
        IReadOnlyList<long> poolBounds,
        IReadOnlyList<TwisterMessage> twisters)
    {
        // The version check runs before any field check.
        RealmProtocol.Require(protocolVersion);
        // Accepted values: twist is one of the four names (null fails), phase is 0–4, secondsLeft
        // is 0–3600, and surface and pool values have magnitude at most 10,000,000. poolBounds
        // must be non-null with an even count of at most 16, so at most 8 pairs. twisters must be
        // non-null, hold at most 8 entries, and each entry needs a non-negative Id and a bounded
        // XMilli.
        if ((twist is not ("none" or "flash_floods" or "molten_surface" or "tornadoes")
             || phase > 4
             || secondsLeft is < 0 or > 3600
             || Math.Abs(surfaceYMilli) > 10_000_000
             || poolBounds is null || poolBounds.Count > 16 || poolBounds.Count % 2 != 0
             || poolBounds.Any(b => Math.Abs(b) > 10_000_000)
             || twisters is null || twisters.Count > 8
             || twisters.Any(t => t.Id < 0 || Math.Abs(t.XMilli) > 10_000_000)))
            throw new ArgumentException("Hazard state fields are invalid.");

        ProtocolVersion = protocolVersion;
        Twist = twist;
        Phase = phase;
        SecondsLeft = secondsLeft;
        SurfaceYMilli = surfaceYMilli;
        PoolBounds = poolBounds;
        Twisters = twisters;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public string Twist { get; }
    public byte Phase { get; }
    public int SecondsLeft { get; }
    public long SurfaceYMilli { get; }
    public IReadOnlyList<long> PoolBounds { get; }
    public IReadOnlyList<TwisterMessage> Twisters { get; }
}

/// <summary>
/// Has no checks of its own; its fields are checked only inside a HazardStateMessage's list.
/// </summary>
public sealed record TwisterMessage(
    int Id,
    long XMilli,
    bool Forming
);
