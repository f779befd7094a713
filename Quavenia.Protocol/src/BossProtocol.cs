/*
 * Holds the size and count limits and fixed name tables for boss messages, plus a check that a
 * protocol version can carry them.
 */
using System.Collections.ObjectModel;
namespace Quavenia.Protocol;
public static class BossProtocol
{
    public const int MaximumBytes = 4096;
    public const int MaximumBosses = 8;

    public static void Require(ProtocolVersion version)
    {
        // Passes only for a non-null version with the current major and at least the boss minor,
        // so a different major fails even with a higher minor.
        if (version is not null
            && version.Major == HandshakeProtocol.CurrentVersion.Major
            && version.Minor >= HandshakeProtocol.BossProtocolMinor)
        {
            return;
        }
        throw new ArgumentException("Boss messages require protocol 1.27 or later.");
    }

    public static readonly IReadOnlyList<string> States = new ReadOnlyCollection<string>(["Idle", "Engaged", "Telegraph", "Active", "Recover", "Dead"]);
    /// <summary>
    /// The first entry is an empty string, so the named shapes sit at indices 1 to 5.
    /// </summary>
    public static readonly IReadOnlyList<string> Shapes = new ReadOnlyCollection<string>(["", "circle", "band", "sweep", "surge", "rain"]);
}
