/*
 * Rejects protocol versions too old for economy messages, sets a 16 KiB size limit, and checks the
 * format of economy identifiers.
 */
namespace Quavenia.Protocol;

public static class EconomyProtocol
{
    public const int MinimumMinor = HandshakeProtocol.EconomyProtocolMinor;
    public const int MaximumBytes = 16 * 1024;
    public static void Require(ProtocolVersion version)
    {
        if (version is null || version.Major != HandshakeProtocol.CurrentVersion.Major ||
            version.Minor < MinimumMinor) throw new ArgumentException("Economy messages require protocol 1.24 or later.");
    }
    /// <summary>
    /// Accepts 1 to 64 characters, each a lowercase ASCII letter, digit or underscore; null or
    /// empty fails the pattern.
    /// </summary>
    internal static bool IsId(string id) => id is { Length: > 0 and <= 64 }
        && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
}
