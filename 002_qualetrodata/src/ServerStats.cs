/*
 * Builds one SpamStatsItem per spam-check source, each keyed by the same name it is given. All of
 * them share the "DbConn" connection string or the default data file.
 */
using Microsoft.Extensions.Configuration;

namespace qualetro.data;

public class ServerStats : IServerStats
{
    public Dictionary<string, SpamStatsItem> SpamStats { get; set; }

    public ServerStats(IConfiguration config)
    {
        string connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";

        // The dictionary uses the default comparer, so lookups are case-sensitive and must match
        // spellings such as "AbuseIPDb" exactly.
        SpamStats = new Dictionary<string, SpamStatsItem>
        {
            { "AutoLockout", new SpamStatsItem("AutoLockout", connString) },
            { "AbuseIPDb", new SpamStatsItem("AbuseIPDb", connString) },
            { "SpamAssassin", new SpamStatsItem("SpamAssassin", connString) },
            { "OpenAI", new SpamStatsItem("OpenAI", connString) },
            { "Gemini", new SpamStatsItem("Gemini", connString) },
            { "DMARC", new SpamStatsItem("DMARC", connString) }
        };

    }
}
