/*
 * Defines a DNS lookup contract, each query as a blocking and Task-returning pair, plus an enum of
 * the entry kinds an IP filter can hold.
 */
using qualetro.data;
using DnsClient.Protocol;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace qualetro.net
{
    public interface IDnsResolver
    {
        public IPHostEntry GetHostEntry(string name);
        public Task<IPHostEntry> GetHostEntryAsync(string name);
        public IPHostEntry GetHostEntry(IPAddress ipAddress);
        public Task<IPHostEntry> GetHostEntryAsync(IPAddress ipAddress);
        public List<MxRecord> GetMXRecords(string domainName);
        public Task<List<MxRecord>> GetMXRecordsAsync(string domainName);
        /// <summary>
        /// The nullable return lets a lookup yield no PTR name, so callers must check for null.
        /// </summary>
        public string? GetReversePtrRecord(IPAddress ipAddress);
        public Task<string?> GetReversePtrRecordAsync(IPAddress ipAddress);
        public List<string> GetTXTRecords(string domainName);
        public Task<List<string>> GetTXTRecordsAsync(string domainName);
    }

    public enum IpFilterType
    {
        /// <summary>
        /// As first member, Unknown is the zero value and thus the default of an unset field.
        /// </summary>
        Unknown,
        IPv4,
        IPv6,
        CIDR,
        DomainName
    }
}
