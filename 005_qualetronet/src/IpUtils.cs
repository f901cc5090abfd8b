using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace qualetro.net
{
    /// <summary>
    /// IP address helpers
    /// </summary>
    public static class IpUtils
    {
        /// <summary>
        /// Returns unicast addresses of this host's network interfaces; loopback ones are left out, callers list those themselves
        /// </summary>
        /// <returns></returns>
        public static List<string> GetLocalIPAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Where(a => !IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString())
                .ToList();
        }

        /// <summary>
        /// Returns the canonical text of an IP address, e.g. "::0001" gives "::1"; null if the text is not an IP address
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static string NormalizeIp(string ipAddress)
        {
            return IPAddress.TryParse(ipAddress?.Trim(), out IPAddress address) ? address.ToString() : null;
        }
    }
}
