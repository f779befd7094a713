namespace Quavenia.Domain;

/// <summary>
/// A server-issued session id. It travels as 32 hex digits; <see cref="TryParse"/> reads back
/// exactly what <see cref="ToString"/> writes.
/// </summary>
public sealed record SessionId(Guid Value)
{
    /// <summary>Null, blank, malformed text and the empty id are refused.</summary>
    public static bool TryParse(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SessionId? sessionId)
    {
        sessionId = null;
        if (!Guid.TryParseExact(text, "N", out var value) || value == Guid.Empty) return false;
        sessionId = new SessionId(value);
        return true;
    }

    public override string ToString() => Value.ToString("N");
}
