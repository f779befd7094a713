/*
 * Checks the client start path. The port comes from the environment and, with the default host,
 * forms the sign-in URL. A message router wraps outgoing messages in an envelope holding
 * messageType and a string payload. It sends incoming envelopes to handlers registered by type
 * name or by message class. A handshake hello sent by one router is evaluated, and the reply is
 * dispatched back to it.
 */
using System.Text.Json;
using Quavenia.Client;
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Client;

public sealed class C1_ClientStartTests
{
    /// <summary>
    /// Looks up each name in the given pairs; a missing name yields the default tuple, whose Value
    /// is null, just as an unset variable would.
    /// </summary>
    private static ClientSettings Parse(string[] args, params (string Name, string Value)[] environment) =>
        ClientSettings.Parse(args, name => environment.FirstOrDefault(e => e.Name == name).Value);

    [Fact]
    public void C1_Start_HandshakesAndRoutesEachEnvelopeByItsType()
    {
        var settings = Parse([], ("QUAVENIA_PORT", "31337"));
        Assert.Equal((ClientSettings.DefaultHost, 31337, $"http://{ClientSettings.DefaultHost}:31337"), (settings.Host, settings.Port, settings.SignInUrl));

        var client = new MessageRouter();
        var server = new MessageRouter();
        ServerHello? hello = null;
        client.On("server_hello", payload => hello = HandshakeProtocol.DeserializeServerHello(payload));
        var sent = JsonDocument.Parse(client.Wrap(new ClientHello(HandshakeProtocol.CurrentVersion, "client", Guid.NewGuid())));
        Assert.Equal("client_hello", sent.RootElement.GetProperty("messageType").GetString());
        // The payload is a JSON string nested inside the envelope, so it is read with GetString
        // before the handshake evaluates it.
        var decision = HandshakeProtocol.EvaluateClientHello(sent.RootElement.GetProperty("payload").GetString()!, "server", new SessionId(Guid.NewGuid()));
        Assert.True(client.Dispatch(server.Wrap("server_hello", HandshakeProtocol.SerializeServerHello(decision.ServerHello))));
        Assert.True(hello!.Accepted);

        var results = new List<Guid>();
        client.On<AttackResultMessage>(r => results.Add(r.OperationId));
        // Next gives a task that the next message of this type completes, and it works alongside
        // the handler registered with On.
        var next = client.Next<AttackResultMessage>();
        var operation = Guid.NewGuid();
        Assert.True(client.Dispatch(server.Wrap(new AttackResultMessage(HandshakeProtocol.CurrentVersion, operation, true, "", "light", 1, 0, 10, 3, 2, 4, false))));
        Assert.Equal([operation], results);
        Assert.Equal(operation, next.Result.OperationId);
        // Dispatch returns false when nothing is registered for the envelope's type.
        Assert.False(client.Dispatch(server.Wrap(new MapRequest(HandshakeProtocol.CurrentVersion))));
    }
}
