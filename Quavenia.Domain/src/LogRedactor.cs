using System.Text.RegularExpressions;

namespace Quavenia.Domain;

/// <summary>
/// Masks what a log line must not carry: session tokens, sign-in codes and state, secrets and e-mail addresses. It works on
/// the serialized line, so a value nested anywhere in it is covered.
/// </summary>
public static class LogRedactor
{
    public const string Mask = "[redacted]";

    // A JSON string property whose name says it holds a credential or personal data.
    private static readonly Regex Secret = new(
        "(\"(?:[A-Za-z]*(?:token|secret|password|ticket)|code|state|email|authorization)\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
    // A bare run shaped like a session token (SessionTokens.TokenLength base64url characters), wherever it stands.
    private static readonly Regex TokenShape = new(@"(?<![A-Za-z0-9_-])[A-Za-z0-9_-]{43}(?![A-Za-z0-9_-])", RegexOptions.Compiled);

    public static string Redact(string line) =>
        TokenShape.Replace(Email.Replace(Secret.Replace(line, "$1\"" + Mask + "\""), Mask), Mask);
}
