/*
 * Runs the SPF check for a connecting address. CheckSpfStatus chooses the domain and maps an
 * IPv4-mapped IPv6 peer back to IPv4. It then calls CheckHost, which reads the domain's single
 * v=spf1 record and tests its terms from left to right. The qualifier of the first matching term
 * decides the result, and Neutral is returned when no term matches. include terms recurse into
 * CheckHost with a growing depth. a and mx terms resolve host addresses through HostMatches, and
 * InNetwork compares them bit by bit under a prefix. Exceptions are not caught below
 * CheckSpfStatus, which turns them into TempError or PermError.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using DnsClient;
using Microsoft.Extensions.Logging;
using qualetro.data;
using qualetro.net;
using qualetro.utils;

namespace qualetro.spf
{
    /// <summary>
    /// Evaluates a domain's "v=spf1" TXT record for the connecting address: the mechanisms all, ip4, ip6,
    /// a, mx and include with their qualifiers (+ - ~ ?). DNS goes through IDnsResolver. Runs only when
    /// IOptions.CheckSpf is on.
    /// </summary>
    public class SpfHandler : ISpfHandler
    {
        // qualifier, mechanism, domain or address, IPv4 (or ip4/ip6) prefix, IPv6 prefix of a and mx ("a:host/24//64").
        private static readonly Regex Mechanism = new(@"^([+\-~?]?)(all|include|a|mx|ip4|ip6)(?::([^/]+))?(?:/(\d+))?(?://(\d+))?$", RegexOptions.IgnoreCase);
        private readonly ILogger<ISpfHandler> logger;
        private readonly IOptions options;
        private readonly IDnsResolver dnsResolver;

        public SpfHandler(ILogger<ISpfHandler> logger, IOptions options, IDnsResolver dnsResolver)
        {
            this.logger = logger;
            this.options = options;
            this.dnsResolver = dnsResolver;
        }

        public SPFResult CheckSpfStatus(string peerIp, string senderDomain, string mailFrom, ref string authResultsPart)
        {
            authResultsPart = "spf=none (no checking performed)";
            if (!options.CheckSpf)
                return SPFResult.None;

            // PickDomain's result is used when it is not empty; otherwise senderDomain is used. If
            // both are empty the result is None.
            string domain = mailFrom.PickDomain();
            if (domain == "")
                domain = senderDomain;
            SPFResult result;
            try
            {
                // Text that is not an IP address throws here and ends as PermError.
                var ip = IPAddress.Parse(peerIp);
                // A dual-mode listener reports IPv4 peers as ::ffff:a.b.c.d.
                result = domain == "" ? SPFResult.None : CheckHost(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip, domain, 0);
            }
            catch (Exception ex)
            {
                logger.LogError("SPF check failed: {message}", ex.Message);
                // Only a DnsResponseException counts as temporary. Every other exception, such as
                // a bad address in an ip4 term or an unparsable prefix, is a PermError.
                result = ex is DnsResponseException ? SPFResult.TempError : SPFResult.PermError;
            }

            // The header names the domain that was actually checked, not necessarily the MAIL FROM
            // text.
            authResultsPart = $"spf={result.ToString().ToLower()} smtp.mailfrom={domain}";
            logger.LogInformation("SPF check for {ipAddress} and {domain}: {result}", peerIp, domain, result);
            return result;
        }

        /// <summary>
        /// depth grows by one for each nested include; the first call passes 0.
        /// </summary>
        private SPFResult CheckHost(IPAddress ip, string domain, int depth)
        {
            // Guards against include loops.
            if (depth > 10)
                return SPFResult.PermError;
            // The record must be exactly "v=spf1" or begin with "v=spf1 ", so "v=spf10" is not
            // taken.
            var records = dnsResolver.GetTXTRecords(domain)
                .Where(r => r.Equals("v=spf1", StringComparison.OrdinalIgnoreCase) || r.StartsWith("v=spf1 ", StringComparison.OrdinalIgnoreCase)).ToList();
            // No record gives None; two or more give PermError.
            if (records.Count != 1)
                return records.Count == 0 ? SPFResult.None : SPFResult.PermError;

            // Skip(1) drops the version tag; the remaining terms are separated by spaces.
            foreach (string term in records[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                var m = Mechanism.Match(term);
                // Terms the pattern does not match, such as name=value modifiers, are passed over.
                if (!m.Success)
                    continue;
                string name = m.Groups[2].Value.ToLower();
                // Without ":target" the term applies to the current domain, so a bare "mx" checks
                // that domain's own MX hosts.
                string target = m.Groups[3].Success ? m.Groups[3].Value : domain;
                int prefix4 = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : name == "ip6" ? 128 : 32;
                int prefix6 = m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 128;
                if (name == "include")
                {
                    var included = CheckHost(ip, target, depth + 1);
                    // An included domain with no SPF record becomes PermError. TempError and
                    // PermError pass straight up.
                    if (included is SPFResult.None or SPFResult.TempError or SPFResult.PermError)
                        return included == SPFResult.None ? SPFResult.PermError : included;
                    // An include matches only when the included domain gives Pass; then this
                    // term's own qualifier decides, so "-include:x" with x passing gives Fail.
                    if (included != SPFResult.Pass)
                        continue;
                }
                else if (!(name switch
                {
                    "all" => true,
                    "ip4" or "ip6" => InNetwork(ip, IPAddress.Parse(target), prefix4),
                    "a" => HostMatches(ip, target, prefix4, prefix6),
                    _ => dnsResolver.GetMXRecords(target).Any(mx => HostMatches(ip, mx.Exchange.Value, prefix4, prefix6))
                }))
                    continue;

                // No qualifier, or "+", means Pass.
                return m.Groups[1].Value switch
                {
                    "-" => SPFResult.Fail,
                    "~" => SPFResult.SoftFail,
                    "?" => SPFResult.Neutral,
                    _ => SPFResult.Pass
                };
            }

            return SPFResult.Neutral;
        }

        /// <summary>
        /// A null host entry counts as having no addresses. Each address is compared using the
        /// prefix for its own family.
        /// </summary>
        private bool HostMatches(IPAddress ip, string host, int prefix4, int prefix6) =>
            (dnsResolver.GetHostEntry(host)?.AddressList ?? []).Any(a => InNetwork(ip, a, a.AddressFamily == AddressFamily.InterNetwork ? prefix4 : prefix6));

        /// <summary>
        /// With prefix 20, bytes 0 and 1 must be equal, byte 2 is compared under mask 0xF0, and the
        /// loop then stops. Prefix 0 matches any address of the same family.
        /// </summary>
        private static bool InNetwork(IPAddress ip, IPAddress network, int prefix)
        {
            // An IPv4 address never matches an IPv6 network, or the other way round.
            if (ip.AddressFamily != network.AddressFamily)
                return false;
            byte[] a = ip.GetAddressBytes(), b = network.GetAddressBytes();
            for (int i = 0; i < a.Length && prefix > 0; i++, prefix -= 8)
            {
                // 0xFF << (8 - prefix) keeps the top prefix bits; for 4 that is 0xF0, and & 0xFF
                // drops the bits shifted past the byte.
                int mask = prefix >= 8 ? 0xFF : (0xFF << (8 - prefix)) & 0xFF;
                if ((a[i] & mask) != (b[i] & mask))
                    return false;
            }
            return true;
        }
    }
}
