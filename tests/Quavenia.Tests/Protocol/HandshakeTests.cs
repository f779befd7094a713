using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

public class HandshakeTests
{
    [Fact]
    public void P2_HandshakeAcceptsAHelloAndNegotiatesTheMinorDown()
    {
        var session = SessionId.New();
        var payload = HandshakeProtocol.SerializeClientHello(new ClientHello(new ProtocolVersion(1, 30), "client-1", Guid.NewGuid()));

        var decision = HandshakeProtocol.EvaluateClientHello(payload, HandshakeProtocol.ServerBuildId, session);
        var hello = HandshakeProtocol.DeserializeServerHello(HandshakeProtocol.SerializeServerHello(decision.ServerHello));

        Assert.True(hello.Accepted);
        Assert.Equal(HandshakeProtocol.CurrentVersion, hello.SelectedProtocol);
        Assert.True(SessionId.TryParse(hello.SessionId, out var echoed));
        Assert.Equal(session, echoed);
    }
}
