/*
 * Holds the size limits for mine messages and two checks. Require rejects versions that cannot
 * carry these messages, and IsId validates identifiers.
 */
using System;
using System.Linq;
using Quavenia.Domain;

namespace Quavenia.Protocol;

public static class MineProtocol
{
    public const int MinimumMinor = 22;
    public const int MaximumPlayers = 5;
    public const int MaximumGoblins = 4;
    public const int MaximumHits = 64;
    public const int MaximumBytes = 16384;

    public static void Require(ProtocolVersion version)
    {
        // A null version, a major other than the handshake's current major, or a minor below 22
        // throws. With the current major, minor 21 fails and minor 22 passes.
        if (version is null || version.Major != HandshakeProtocol.CurrentVersion.Major || version.Minor < MinimumMinor) throw new ArgumentException("Mine messages require protocol 1.22 or later.");
    }
    /// <summary>
    /// Accepts 1 to 64 characters of a-z, 0-9 or underscore; null or empty returns false.
    /// </summary>
    internal static bool IsId(string id) => id is not null && id.Length is > 0 and <= 64 && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
}
