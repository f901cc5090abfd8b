using qualetro.data;
using DnsClient;
using DnsClient.Protocol;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace qualetro.net
{
    /// <summary>
    /// DNS-server communication class
    /// </summary>
    public class DnsResolver : IDnsResolver
    {
        /// <summary>
        /// All lookups go through this one client, which holds the configured name servers.
        /// </summary>
        private readonly LookupClient client;

        /// <summary>
        /// Google public DNS servers; IPv4 and IPv6
        /// </summary>
        readonly IPAddress[] googleServers = new IPAddress[] {
        IPAddress.Parse("8.8.8.8"),
        IPAddress.Parse("8.8.4.4"),
        IPAddress.Parse("2001:4860:4860::8888"),
        IPAddress.Parse("2001:4860:4860::8844")
    };

        private readonly ILogger<IDnsResolver> logger;

        /// <summary>
        /// Constructor. Initializes IDnsClient
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="options"></param>
        public DnsResolver(ILogger<IDnsResolver> logger, IOptions options)
        {
            this.logger = logger;
            List<IPAddress> addresses = new List<IPAddress>();
            // Every configured entry must parse as an IP address. A bad entry makes the
            // constructor throw, and blank entries are not skipped.
            foreach (string ipAddress in options.DnsServers)
            {
                addresses.Add(IPAddress.Parse(ipAddress.Trim()));
            }
            // The public servers are used only when no server is configured at all, never in
            // addition to configured ones.
            if (addresses.Count == 0)
            {
                foreach (IPAddress ipAddress in googleServers)
                {
                    addresses.Add(ipAddress);
                }
            }
            client = new LookupClient(addresses.ToArray());
            // The list is logged so it is clear which servers answered the lookups.
            this.logger.LogInformation("Using nameservers: {NameServers}", string.Join(',', addresses));
        }

        /// <summary>
        /// Returns MX records for speicif domain name
        /// </summary>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public List<MxRecord> GetMXRecords(string domainName)
        {
            List<MxRecord> list = new List<MxRecord>();
            // When the domain does not exist or has no MX records, an empty list is returned and
            // no exception is thrown here. The caller decides whether to fall back to the domain's
            // own address.
            IDnsQueryResponse response = client.Query(domainName, QueryType.MX, QueryClass.IN);
            foreach (MxRecord record in response.Answers.MxRecords())
            {
                list.Add(record);
            }
            // sort by preference - low ones first
            list.Sort((x, y) => x.Preference.CompareTo(y.Preference));
            return list;
        }

        /// <summary>
        /// Returns MX records for speicif domain name
        /// </summary>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public async Task<List<MxRecord>> GetMXRecordsAsync(string domainName)
        {
            List<MxRecord> list = new List<MxRecord>();
            IDnsQueryResponse response = await client.QueryAsync(domainName, QueryType.MX, QueryClass.IN);
            foreach (MxRecord record in response.Answers.MxRecords())
            {
                list.Add(record);
            }
            // sort by preference - low ones first
            list.Sort((x, y) => x.Preference.CompareTo(y.Preference));
            return list;
        }

        /// <summary>
        /// Returns TXT record (SPF, domain key ...) for specific domain name
        /// </summary>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public List<string> GetTXTRecords(string domainName)
        {
            List<string> records = new List<string>();
            IDnsQueryResponse response = client.Query(domainName, QueryType.TXT, QueryClass.IN);
            foreach (TxtRecord txt in response.Answers.TxtRecords())
            {
                records.Add(string.Concat(txt.Text));
            }
            return records;
        }

        /// <summary>
        /// Returns TXT record (SPF, domain key ...) for specific domain name
        /// </summary>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public async Task<List<string>> GetTXTRecordsAsync(string domainName)
        {
            List<string> records = new List<string>();
            IDnsQueryResponse response = await client.QueryAsync(domainName, QueryType.TXT, QueryClass.IN);
            foreach (TxtRecord txt in response.Answers.TxtRecords())
            {
                records.Add(string.Concat(txt.Text));
            }
            return records;
        }

        /// <summary>
        /// Performs IP reverse lookup to find DNS name
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public string GetReversePtrRecord(IPAddress ipAddress)
        {
            IDnsQueryResponse response = client.QueryReverse(ipAddress);
            // Returns null when there is no PTR answer. When there are several, only the first is
            // returned.
            if (response.Answers.PtrRecords().Any())
            {
                return response.Answers.OfType<PtrRecord>().FirstOrDefault()?.PtrDomainName;
            }
            return null;
        }

        /// <summary>
        /// Performs IP reverse lookup to find DNS name
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public async Task<string> GetReversePtrRecordAsync(IPAddress ipAddress)
        {
            IDnsQueryResponse response = await client.QueryReverseAsync(ipAddress);
            if (response.Answers.PtrRecords().Any())
            {
                return response.Answers.OfType<PtrRecord>().FirstOrDefault()?.PtrDomainName;
            }
            return null;
        }

        /// <summary>
        /// Gets host entry for the specific host name
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public IPHostEntry GetHostEntry(string hostName)
        {
            return client.GetHostEntry(hostName);
        }

        /// <summary>
        /// Gets host entry for the specific host name
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public async Task<IPHostEntry> GetHostEntryAsync(string hostName)
        {
            return await client.GetHostEntryAsync(hostName);
        }

        /// <summary>
        /// Gets host entry for the specific IP address
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public IPHostEntry GetHostEntry(IPAddress ipAddress)
        {
            return client.GetHostEntry(ipAddress);
        }

        /// <summary>
        /// Gets host entry for the specific IP address
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public async Task<IPHostEntry> GetHostEntryAsync(IPAddress ipAddress)
        {
            return await client.GetHostEntryAsync(ipAddress);
        }
    }
}
