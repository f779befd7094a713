/*
 * Defines the handshake messages: the client's opening hello with optional auth and resume tokens,
 * the server's accept-or-reject reply, and the resume outcome carrying a refreshed token. Each
 * record validates in its JsonConstructor, so System.Text.Json deserialization throws
 * ArgumentException rather than yielding an inconsistent message. ServerHello's two factories
 * build the field combinations its constructor expects.
 */
using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;

/// <summary>Client version, build, and random nonce sent immediately after connecting.</summary>
public sealed record ClientHello
{
    [JsonConstructor]
    public ClientHello(ProtocolVersion protocolVersion, string clientBuildId, Guid clientNonce,
        string? resumeToken = null, string? authToken = null)
    {
        // Both tokens are optional and are checked only when present.
        if (authToken is not null && !SessionTokens.LooksLikeToken(authToken))
        {
            throw new ArgumentException("Auth token is malformed.", nameof(authToken));
        }
        // The Domain prefix is needed because this record's own ResumeToken property would
        // otherwise shadow the domain type of the same name.
        if (resumeToken is not null && !Domain.ResumeToken.IsWellFormed(resumeToken))
        {
            throw new ArgumentException("Resume token is malformed.", nameof(resumeToken));
        }
        ArgumentNullException.ThrowIfNull(protocolVersion);
        // Length counts UTF-16 characters, so a 64-character ID passes and 65 throws. An
        // all-whitespace ID is rejected like an empty one.
        if (string.IsNullOrWhiteSpace(clientBuildId) || clientBuildId.Length > 64)
        {
            throw new ArgumentException("Client build ID must contain 1 to 64 characters.", nameof(clientBuildId));
        }
        // Guid.Empty is refused, so every hello carries a nonzero nonce.
        if (clientNonce == Guid.Empty)
        {
            throw new ArgumentException("Client nonce cannot be empty.", nameof(clientNonce));
        }
        ProtocolVersion = protocolVersion;
        ClientBuildId = clientBuildId;
        ClientNonce = clientNonce;
        ResumeToken = resumeToken;
        AuthToken = authToken;
    }
    public ProtocolVersion ProtocolVersion { get; }
    public string ClientBuildId { get; }
    public Guid ClientNonce { get; }
    public string? ResumeToken { get; }
    public string? AuthToken { get; }
}

/// <summary>Outcome of a v1.16 resume attempt plus the refreshed per-character token this
/// connection now holds.</summary>
public sealed record SessionResumeMessage
{
    [JsonConstructor]
    public SessionResumeMessage(ProtocolVersion protocolVersion, string token,
        long expiresAtUnixSeconds, bool resumed)
    {
        ArgumentNullException.ThrowIfNull(protocolVersion);
        // Resume results are accepted only when the minor version is at least the resume minor and
        // the token passes ResumeToken.IsWellFormed. An expiry of 0 or a negative timestamp is
        // refused.
        if (protocolVersion.Minor < HandshakeProtocol.ResumeProtocolMinor || !ResumeToken.IsWellFormed(token) || expiresAtUnixSeconds <= 0)
        {
            throw new ArgumentException("Session resume fields are invalid.");
        }
        ProtocolVersion = protocolVersion;
        Token = token;
        ExpiresAtUnixSeconds = expiresAtUnixSeconds;
        Resumed = resumed;
    }
    public ProtocolVersion ProtocolVersion { get; }
    public string Token { get; }
    public long ExpiresAtUnixSeconds { get; }
    public bool Resumed { get; }
}

/// <summary>Server acceptance or rejection of a client version.</summary>
public sealed record ServerHello
{
    [JsonConstructor]
    public ServerHello(bool accepted, string serverBuildId, ProtocolVersion? selectedProtocol,
        string? sessionId, string? rejectionCode)
    {
        if (string.IsNullOrWhiteSpace(serverBuildId) || serverBuildId.Length > 64)
        {
            throw new ArgumentException("Server build ID must contain 1 to 64 characters.", nameof(serverBuildId));
        }
        // An accepted reply needs a protocol, a session ID that Domain.SessionId.TryParse accepts,
        // and no rejection code. A rejected reply needs a non-blank code and neither protocol nor
        // session.
        if (accepted)
        {
            if (selectedProtocol is null || !Domain.SessionId.TryParse(sessionId, out _) || rejectionCode is not null)
            {
                throw new ArgumentException("Accepted ServerHello requires a version and valid server-issued session ID.");
            }
        }
        else if (selectedProtocol is not null || sessionId is not null || string.IsNullOrWhiteSpace(rejectionCode))
        {
            throw new ArgumentException("Rejected ServerHello requires a rejection code and no session.");
        }
        Accepted = accepted;
        ServerBuildId = serverBuildId;
        SelectedProtocol = selectedProtocol;
        SessionId = sessionId;
        RejectionCode = rejectionCode;
    }
    public bool Accepted { get; }
    public string ServerBuildId { get; }
    public ProtocolVersion? SelectedProtocol { get; }
    public string? SessionId { get; }
    public string? RejectionCode { get; }

    /// <summary>
    /// A blank rejectionCode makes the constructor throw, so callers must supply a code.
    /// </summary>
    public static ServerHello Reject(string serverBuildId, string rejectionCode) =>
        new(false, serverBuildId, null, null, rejectionCode);

    /// <summary>
    /// The session ID is stored as its string form, which the constructor re-parses with TryParse.
    /// </summary>
    public static ServerHello Accept(string serverBuildId, ProtocolVersion selectedProtocol, Domain.SessionId sessionId) =>
        new(true, serverBuildId, selectedProtocol, sessionId.ToString(), null);
}
