/*
 * Checks a server bind address and returns it as a dotted IPv4 string, with loopback as the
 * default when none is given. Loopback always passes, public addresses need a public launch with
 * sign-in required, and anything else must be a private-range address with private testing
 * enabled.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Quavenia.Protocol
{
    public static class PrivateServerBinding
    {
        public static string Resolve(string? address, bool privateTestingEnabled,
            bool publicLaunch = false, bool authenticationRequired = false)
        {
            if (string.IsNullOrWhiteSpace(address)) return "127.0.0.1";
            if (!IPAddress.TryParse(address, out IPAddress? parsed) ||
                parsed.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("Server bind must be a literal IPv4 address.");

            byte[] b = parsed.GetAddressBytes();
            // Any 127.x.x.x address is accepted whatever the flags are.
            if (b[0] == 127) return parsed.ToString();
            if (publicLaunch)
            {
                if (!authenticationRequired)
                    throw new ArgumentException("A public server must require sign-in (QUAVENIA_AUTH_MODE=required).");
                return parsed.ToString();
            }
            bool privateNetwork = b[0] == 10 ||
                (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                (b[0] == 192 && b[1] == 168);
            if (!privateTestingEnabled || !privateNetwork)
                throw new ArgumentException(
                    "Non-loopback binding requires private testing and an RFC1918 address. Public and wildcard binding are refused.");
            return parsed.ToString();
        }
    }
}
