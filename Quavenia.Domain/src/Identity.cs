/*
 * Provides login identity providers, session-token helpers and an in-memory failure limiter. The
 * unconfigured provider always answers Unavailable, while the test provider accepts "test:"
 * credentials of 6 to 64 characters. Tokens are random base64url strings, checked by shape and
 * hashed to lowercase SHA-256 hex; subjects are keyed by a peppered HMAC. The limiter keeps a
 * timestamp queue per key and prunes expired entries only when IsLimited is queried.
 */
using System.Security.Cryptography;
using System.Text;

namespace Quavenia.Domain;

public sealed class UnconfiguredProvider : IIdentityProvider
{
    public string Name => "unconfigured";
    public ProviderResult Verify(string credential) => ProviderResult.Unavailable;
}

// The subject is whatever follows the prefix, so distinct
// test credentials log in as distinct accounts.
public sealed class DevelopmentTestProvider : IIdentityProvider
{
    public string Name => "test";
    /// <summary>
    /// "test:" is 5 characters, so the length bound keeps the subject non-empty and at most 59
    /// characters, e.g. "test:alice" verifies as "alice".
    /// </summary>
    public ProviderResult Verify(string credential) =>
        credential.StartsWith("test:", StringComparison.Ordinal) && credential.Length is > 5 and <= 64
            ? ProviderResult.Verified(credential[5..])
            : ProviderResult.Rejected;
}

public static class SessionTokens
{
    public const int TokenLength = 43;                 // base64url of 32 bytes
    public const int MaximumSessionsPerAccount = 5;

    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(12);
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromHours(2);

    /// <summary>
    /// 32 bytes encode to 44 base64 characters with one '=' pad, so trimming and swapping
    /// characters yields the 43-character base64url form.
    /// </summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Checks only length and alphabet, not whether the token was ever issued.
    /// </summary>
    public static bool LooksLikeToken(string? token) =>
        token is { Length: TokenLength } && token.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');

    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    /// <summary>
    /// The pepper is the HMAC key, so the same provider and subject hash differently under another
    /// pepper.
    /// </summary>
    public static string SubjectHash(string pepper, string provider, string subject) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(pepper), Encoding.UTF8.GetBytes(provider + "|" + subject))).ToLowerInvariant();
}

/// Sliding-window limiter used for login attempts. Keys are opaque strings the
/// caller builds, e.g. a fingerprint of provider+credential.
public sealed class AuthRateLimiter
{
    private readonly int _limit;
    private readonly TimeSpan _window;
    private readonly Dictionary<string, Queue<DateTimeOffset>> _failures = new();

    public AuthRateLimiter(int limit, TimeSpan window) { _limit = limit; _window = window; }

    public bool IsLimited(string key, DateTimeOffset now)
    {
        if (!_failures.TryGetValue(key, out var queue)) return false;
        while (queue.Count > 0 && now - queue.Peek() >= _window) queue.Dequeue();
        // Dropping empty queues keeps TrackedKeys to keys with live failures.
        if (queue.Count == 0) _failures.Remove(key);
        return queue.Count >= _limit;
    }

    public void RecordFailure(string key, DateTimeOffset now)
    {
        if (!_failures.TryGetValue(key, out var queue)) _failures[key] = queue = new Queue<DateTimeOffset>();
        queue.Enqueue(now);
        if (queue.Count > _limit * 4) queue.Dequeue();  // bound memory per key
    }

    public int TrackedKeys => _failures.Count;
}
