/*
 * Compares and normalizes IP address strings. The IPv6 loopback "::1" and any string containing
 * the IPv4 loopback count as the same local address.
 */
using System.Net;
using System.Net.Sockets;

namespace Braritro.Shared.Extensions
{
    public static class IPAddressExtensions
    {
        public static bool IsLocalIp(this string ip)
        {
            if (!string.IsNullOrEmpty(ip))
            {
                if (ip == "::1")
                    return true;
                if (ip.Contains("127.0.0.1"))
                    return true;
            }
            return false;
        }

        public static bool IsIpEquals(string? ip1, string? ip2)
        {
            if (ip1 == null || ip2 == null)
                return false;

            if (ip1 == ip2)
                return true;

            if (ip1.IsLocalIp() && ip2.IsLocalIp())
                return true;

            return false;
        }

        public static string NormalizeIpAddress(this string ipAddress)
        {
            // Normalize IN6/IPv6 address to our ip address...
            if (ipAddress.StartsWith("::ffff:"))
            {
                ipAddress = ipAddress[7..];
            }
            // Normalize IN6 localhost to other common format...
            if (ipAddress == "::1")
            {
                ipAddress = "127.0.0.1";
            }

            return ipAddress;
        }

        public static string GetIpAddress(this IPAddress ip)
        {
            return ip.ToString().NormalizeIpAddress();
        }
    }
}
