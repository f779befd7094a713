/*
 * Decides the server's answer to a client hello and wraps the codec calls for the handshake
 * messages. EvaluateClientHello checks the payload in this order: null, UTF-8 size, JSON parse,
 * then major version. The first failure becomes a rejecting ServerHello, and a payload that passes
 * every check gets an accepting one. CurrentVersion is major 1 with minor BossProtocolMinor (27),
 * the highest of the listed minor constants.
 */
using System.Text;
using System.Text.Json;
using Quavenia.Domain;

namespace Quavenia.Protocol;

/// <summary>Pure protocol decisions.</summary>
public static class HandshakeProtocol
{
    public const string ServerBuildId = "quavenia-dev-0.1.0";
    public const int MovementPredictionProtocolMinor = 3;
    public const int RemoteMovementSnapshotProtocolMinor = 4;
    public const int ChunkedWorldProtocolMinor = 5;
    public const int HomesteadProtocolMinor = 6;
    public const int HeldItemProtocolMinor = 9;
    public const int CombatProtocolMinor = 11;
    public const int LiquidProtocolMinor = 15;
    public const int ResumeProtocolMinor = 16;
    public const int RegionTransferProtocolMinor = 17;
    public const int RegionPassageProtocolMinor = 18;
    public const int PartyProtocolMinor = 19;
    public const int MineProtocolMinor = 20;
    public const int RewardProtocolMinor = 21;
    public const int KitProtocolMinor = 22;
    public const int CharacterProtocolMinor = 23;
    public const int EconomyProtocolMinor = 24;
    public const int RealmProtocolMinor = 25;
    public const int LifecycleProtocolMinor = 26;
    public const int BossProtocolMinor = 27;
    public static ProtocolVersion CurrentVersion { get; } = new(1, BossProtocolMinor);

    public static HandshakeDecision EvaluateClientHello(
        string payload,
        string serverBuildId,
        SessionId serverIssuedSessionId)
    {
        // A null payload yields no parsed ClientHello, so the decision carries null for it.
        if (payload is null)
            return new(null, ServerHello.Reject(serverBuildId, "malformed_payload"));
        // Measuring UTF-8 bytes before parsing lets an oversized payload get the distinct
        // "payload_too_large" reason instead of "malformed_payload".
        if (Encoding.UTF8.GetByteCount(payload) > ProtocolCodec.MaximumHandshakeBytes)
            return new(null, ServerHello.Reject(serverBuildId, "payload_too_large"));

        ClientHello hello;
        try
        {
            // Both exception types caught below map to the same reason; any other exception type
            // from the codec reaches the caller.
            hello = ProtocolCodec.Deserialize<ClientHello>(payload, ProtocolCodec.MaximumHandshakeBytes);
        }
        catch (JsonException)
        {
            return new(null, ServerHello.Reject(serverBuildId, "malformed_payload"));
        }
        catch (ArgumentException)
        {
            return new(null, ServerHello.Reject(serverBuildId, "malformed_payload"));
        }

        // The parsed hello is returned even on rejection, so the caller still sees what the client
        // sent.
        if (hello.ProtocolVersion.Major != CurrentVersion.Major)
            return new(hello, ServerHello.Reject(serverBuildId, "protocol_unsupported"));

        // Negotiates down to the lower minor: a client at 1.20 gets 1.20, and a client at 1.30
        // gets 1.27.
        var selected = new ProtocolVersion(
            CurrentVersion.Major,
            Math.Min(hello.ProtocolVersion.Minor, CurrentVersion.Minor));
        return new(hello, ServerHello.Accept(serverBuildId, selected, serverIssuedSessionId));
    }

    public static string SerializeClientHello(ClientHello hello) => ProtocolCodec.Serialize(hello);
    public static string SerializeServerHello(ServerHello hello) => ProtocolCodec.Serialize(hello);
    /// <summary>
    /// Unlike EvaluateClientHello, this catches nothing, so codec failures reach the caller.
    /// </summary>
    public static ServerHello DeserializeServerHello(string json) =>
        ProtocolCodec.Deserialize<ServerHello>(json, ProtocolCodec.MaximumHandshakeBytes);
    public static string SerializeSessionReady(SessionReady ready) => ProtocolCodec.Serialize(ready);

    /// <summary>
    /// Uses the session-ready size limit rather than the handshake limit.
    /// </summary>
    public static SessionReady DeserializeSessionReady(string json) =>
        ProtocolCodec.Deserialize<SessionReady>(json, ProtocolCodec.MaximumSessionReadyBytes);
}
