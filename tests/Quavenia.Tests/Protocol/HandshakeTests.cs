/*
 * Exercises the handshake from both sides. A client hello is serialized and judged by
 * HandshakeProtocol.EvaluateClientHello against the server build and a session id. The resulting
 * server hello is then read back after its own wire pass. Refusals must name a code and hand out
 * no session, and every feature gate must open exactly at its own minor of major 1.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

public class HandshakeTests
{
    [Fact]
    public void P2_HandshakeAcceptsAHelloAndNegotiatesTheMinorDown()
    {
        var session = new SessionId(Guid.NewGuid());
        // The client offers 1.30. The answer must name HandshakeProtocol.CurrentVersion and echo
        // the given session id as text that SessionId.TryParse reads back.
        var payload = HandshakeProtocol.SerializeClientHello(new ClientHello(new ProtocolVersion(1, 30), "client-1", Guid.NewGuid()));

        var decision = HandshakeProtocol.EvaluateClientHello(payload, HandshakeProtocol.ServerBuildId, session);
        var hello = HandshakeProtocol.DeserializeServerHello(HandshakeProtocol.SerializeServerHello(decision.ServerHello));

        Assert.True(hello.Accepted);
        Assert.Equal(HandshakeProtocol.CurrentVersion, hello.SelectedProtocol);
        Assert.True(SessionId.TryParse(hello.SessionId, out var echoed));
        Assert.Equal(session, echoed);
    }

    [Theory]
    [InlineData("{", "malformed_payload")]
    [InlineData("{\"protocolVersion\":{\"major\":1,\"minor\":20},\"clientBuildId\":\"c\",\"clientNonce\":\"00000000-0000-0000-0000-000000000000\"}", "malformed_payload")]
    [InlineData("{\"protocolVersion\":{\"major\":1,\"minor\":20},\"clientBuildId\":\"c\",\"clientNonce\":\"NONCE\",\"authToken\":\"short\"}", "malformed_payload")]
    [InlineData("{\"protocolVersion\":{\"major\":2,\"minor\":0},\"clientBuildId\":\"c\",\"clientNonce\":\"NONCE\"}", "protocol_unsupported")]
    [InlineData("{\"clientBuildId\":\"PAD\"}", "payload_too_large")]
    public void P2_HandshakeRejectsWithACode(string payload, string code)
    {
        // Placeholders are filled in here so only the field under test is wrong. NONCE becomes a
        // fresh Guid. PAD becomes 600 copies of 'é', two bytes each in UTF-8. The padded payload
        // lacks protocolVersion yet expects payload_too_large, so size is judged before fields.
        payload = payload.Replace("NONCE", Guid.NewGuid().ToString()).Replace("PAD", new string('é', 600));

        var hello = HandshakeProtocol.EvaluateClientHello(payload, HandshakeProtocol.ServerBuildId, new SessionId(Guid.NewGuid())).ServerHello;

        // One tuple checks all three at once: not accepted, the expected code, and no session id.
        Assert.Equal((false, code, null), (hello.Accepted, hello.RejectionCode, hello.SessionId));
    }

    /// <summary>
    /// Chat and map are pinned to the literal minor 25 rather than a named constant.
    /// </summary>
    public static TheoryData<string, int> Gates => new()
    {
        { "economy", HandshakeProtocol.EconomyProtocolMinor }, { "party", HandshakeProtocol.PartyProtocolMinor },
        { "mine", MineProtocol.MinimumMinor }, { "realm", HandshakeProtocol.RealmProtocolMinor }, { "chat", 25 }, { "map", 25 },
        { "lifecycle", HandshakeProtocol.LifecycleProtocolMinor }, { "boss", HandshakeProtocol.BossProtocolMinor },
    };

    static readonly Dictionary<string, Action<ProtocolVersion>> Require = new()
    {
        ["economy"] = EconomyProtocol.Require, ["party"] = PartyProtocol.RequireParty, ["mine"] = MineProtocol.Require, ["realm"] = RealmProtocol.Require,
        ["chat"] = ChatProtocol.Require, ["map"] = MapProtocol.Require, ["lifecycle"] = LifecycleProtocol.Require, ["boss"] = BossProtocol.Require,
    };

    [Theory]
    [MemberData(nameof(Gates))]
    public void P2_FeatureGatesOpenAtTheirMinorOfTheCurrentMajor(string gate, int minor)
    {
        // The gate's own minor must pass. One minor lower must throw, the same minor under major 2
        // must throw, and a null version must throw.
        Require[gate](new ProtocolVersion(1, minor));
        Assert.Throws<ArgumentException>(() => Require[gate](new ProtocolVersion(1, minor - 1)));
        Assert.Throws<ArgumentException>(() => Require[gate](new ProtocolVersion(2, minor)));
        Assert.Throws<ArgumentException>(() => Require[gate](null!));
    }
}
