/*
 * Checks and reports client addresses against AbuseIPDB. At construction the blacklist saved in
 * the data folder is loaded, if present. UpdateAbuseDb replaces it from the API at most once per
 * UpdateFrequency days, using a last-update date kept through IHelpers. InAbuseIPDB is a purely
 * local set lookup, counted as passed or rejected. ReportAddress posts one report and counts it.
 * Both API calls go through SendAsync, which adds the key and unwraps the "data" element.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using qualetro.data;

namespace qualetro.abuseipdb
{
    /// <summary>
    /// Client of the AbuseIPDB v2 web API at the address of the "AbuseIPDB:BaseAddress" setting (default
    /// https://api.abuseipdb.com), with the Key of IAbuseIPDbSettings. The blacklist is kept in
    /// abuseipdb.json in the data folder, so it outlives a restart. Checks and reports are counted in the
    /// "AbuseIPDb" spam statistics entry. Disabled, every call does nothing.
    /// </summary>
    public class AbuseIPDBHandler : IAbuseIPDBHandler
    {
        private readonly ILogger<IAbuseIPDBHandler> logger;
        private readonly IAbuseIPDbSettings abSettings;
        private readonly IHelpers helpers;
        private readonly HttpClient httpClient;
        /// <summary>
        /// The statistics entry is looked up once here; all counters below go to it.
        /// </summary>
        private readonly SpamStatsItem spamStatsItem;
        private readonly Uri baseAddress;
        private readonly string fileName;
        /// <summary>
        /// Lookups are exact, case-sensitive string matches, so an address must be in the same text
        /// form as the API returns it.
        /// </summary>
        private HashSet<string> blacklist = [];

        public AbuseIPDBHandler(ILogger<IAbuseIPDBHandler> logger, IConfiguration config, IAbuseIPDbSettings abSettings, IHelpers helpers,
            IServerStats serverStats, HttpClient httpClient)
        {
            this.logger = logger;
            this.abSettings = abSettings;
            this.helpers = helpers;
            this.httpClient = httpClient;
            spamStatsItem = serverStats.SpamStats["AbuseIPDb"];
            baseAddress = new Uri(config.GetValue<string>("AbuseIPDB:BaseAddress") ?? "https://api.abuseipdb.com");
            fileName = Path.Combine(config.GetValue<string?>("Storage:Data") ?? "data/", "abuseipdb.json");
            // The file is read only here. With no file, the set stays empty until the first
            // successful update.
            if (File.Exists(fileName))
                blacklist = JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(fileName))!;
        }

        public async Task UpdateAbuseDb()
        {
            if (!abSettings.Enable)
                return;
            try
            {
                // TotalDays is fractional. With UpdateFrequency 1 and a last update 20 hours ago,
                // 0.83 < 1 and nothing is fetched.
                if ((DateTime.Now - await helpers.GetAbuseDbLastUpdateDateAsync()).TotalDays < abSettings.UpdateFrequency)
                    return;
                var data = await SendAsync(HttpMethod.Get, $"blacklist?confidenceMinimum={abSettings.MinConfidenceScore}", null);
                // The data element is an array of objects, each with an ipAddress. The new set
                // replaces the old one whole and drops duplicates.
                blacklist = data.EnumerateArray().Select(item => item.GetProperty("ipAddress").GetString()!).ToHashSet();
                // The file is written before the date is saved, so a failed write leaves the old
                // date, and the next call fetches again.
                File.WriteAllText(fileName, JsonSerializer.Serialize(blacklist));
                await helpers.SetAbuseDbLastUpdateDateAsync(DateTime.Now);
                logger.LogInformation("AbuseIPDB blacklist updated: {count} addresses", blacklist.Count);
            }
            catch (Exception ex)
            {
                // On any failure the previous blacklist stays in use.
                logger.LogError("AbuseIPDB blacklist update failed: {message}", ex.Message);
            }
        }

        public async Task<bool> InAbuseIPDB(string ip)
        {
            if (!abSettings.Enable)
                return false;
            // Every check while enabled counts once, either as rejected or as passed.
            bool listed = blacklist.Contains(ip);
            if (listed)
                await spamStatsItem.IncrementRejectedAsync();
            else
                await spamStatsItem.IncrementPassedAsync();
            return listed;
        }

        public async Task<ReportResponse?> ReportAddress(string ip, string categories, string comment)
        {
            if (!abSettings.Enable)
                return null;
            try
            {
                // The report is sent as a form-encoded body with the fields ip, categories and
                // comment.
                var data = await SendAsync(HttpMethod.Post, "report",
                    new FormUrlEncodedContent(new Dictionary<string, string> { ["ip"] = ip, ["categories"] = categories, ["comment"] = comment }));
                // Counted as reported only after the API answered with success.
                await spamStatsItem.IncrementReportedAsync();
                // Web options match the API's camelCase property names case-insensitively.
                return data.Deserialize<ReportResponse>(JsonSerializerOptions.Web);
            }
            catch (Exception ex)
            {
                logger.LogError("Reporting {ipAddress} to AbuseIPDB failed: {message}", ip, ex.Message);
                await spamStatsItem.IncrementErrorAsync();
                return null;
            }
        }

        /// <summary>
        /// Sends a request to /api/v2/{path} and returns the "data" element of the JSON answer.
        /// </summary>
        private async Task<JsonElement> SendAsync(HttpMethod method, string path, HttpContent? content)
        {
            // The leading slash makes the path absolute, so only the scheme, host and port of the
            // base address are kept.
            using var request = new HttpRequestMessage(method, new Uri(baseAddress, "/api/v2/" + path)) { Content = content };
            request.Headers.Add("Key", abSettings.Key);
            request.Headers.Add("Accept", "application/json");
            using var response = await httpClient.SendAsync(request);
            // A non-success status throws here, before the body is read, and the caller's catch
            // handles it.
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Clone copies the element out of the JsonDocument, which is disposed when this method
            // returns; without it the result would refer to released memory.
            return json.RootElement.GetProperty("data").Clone();
        }
    }
}
