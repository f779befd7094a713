/*
 * Gates realm messages on the negotiated version and defines the realm size limit, the identifier
 * rule and the fixed set of realm state strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quavenia.World;

namespace Quavenia.Protocol
{
    // Realm messages require a negotiated protocol of 1.25 or later.
    public static class RealmProtocol
    {
        public const int MinimumMinor = HandshakeProtocol.RealmProtocolMinor;

        public const int MaximumBytes = 8 * 1024;

        public static void Require(ProtocolVersion version)
        {
            // A null version, a different major or a minor below the realm minimum is refused. For
            // example, minor 24 fails when the minimum is 25.
            if (version == null || version.Major != HandshakeProtocol.CurrentVersion.Major
                || version.Minor < MinimumMinor)
                throw new ArgumentException("Realm messages require protocol 1.25 or later.");
        }

        internal static bool IsId(string id)
        {
            // Identifiers are 1–32 characters of lowercase ASCII letters, digits or underscore, so
            // "Realm_1" fails on its capital R.
            return id != null && id.Length > 0 && id.Length <= 32 &&
                   id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
        }

        public static readonly IReadOnlyList<string> States = ["open", "full", "down", "here"];
    }
}
