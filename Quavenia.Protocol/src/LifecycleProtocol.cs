/*
 * Checks that a protocol version can carry lifecycle messages, and publishes their byte limit.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavenia.Protocol;

/// <summary>Protocol version gate and size bound for v1.26 lifecycle messages.</summary>
public static class LifecycleProtocol
{
    public const int MaximumBytes = 1024;
    public static void Require(ProtocolVersion version)
    {
        // Null, a different major version, or a minor below the lifecycle minor each throw. A
        // newer minor within the current major passes.
        if (version is null || version.Major != HandshakeProtocol.CurrentVersion.Major || version.Minor < HandshakeProtocol.LifecycleProtocolMinor) throw new ArgumentException("Lifecycle messages require protocol 1.26 or later.");
    }
}
