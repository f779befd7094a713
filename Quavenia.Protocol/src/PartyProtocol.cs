/*
 * Holds party size limits and a version gate that throws ArgumentException for a null version, a
 * different major, or a minor below the party minimum.
 */
namespace Quavenia.Protocol;

public static class PartyProtocol
{
    public const int MinimumMinor = HandshakeProtocol.PartyProtocolMinor;

    public static void RequireParty(ProtocolVersion version)
    {
        if (version is null || version.Major != HandshakeProtocol.CurrentVersion.Major ||
            version.Minor < MinimumMinor)
        {
            throw new ArgumentException("Party messages require protocol 1.19 or later.");
        }
    }
    public const int MaximumMembers = 5;
    public const int MaximumInvitations = 8;
    public const int MaximumNameLength = 64;
}
