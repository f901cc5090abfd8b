namespace qualetro.abuseipdb
{
    public interface IAbuseIPDBHandler
    {
        /// <summary>
        /// Fetches the blacklist again when it is older than UpdateFrequency days.
        /// </summary>
        Task UpdateAbuseDb();

        /// <summary>
        /// True if the address is in the kept blacklist.
        /// </summary>
        Task<bool> InAbuseIPDB(string ip);

        /// <summary>
        /// Reports an address (categories as AbuseIPDB numbers them, e.g. "11" email spam); null on failure.
        /// </summary>
        Task<ReportResponse?> ReportAddress(string ip, string categories, string comment);
    }
}
