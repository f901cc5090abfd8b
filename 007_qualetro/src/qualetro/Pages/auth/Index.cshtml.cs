/*
 * Backs the admin dashboard. The GET builds one row per spam statistics item for the rendered
 * page, and the other handlers answer the page's scripts with JSON to refresh or reset connection
 * and spam statistics. Connection statistics are read straight from the in-memory ConnStats
 * values, and spam counters through the async getters of each item. Spam handlers look an item up
 * by name in the SpamStats dictionary, so an unknown name throws inside the try, is logged and
 * comes back as success false.
 */
using qualetro.data;
using qualetro.services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace qualetro.Pages.auth;

/// <summary>
/// The dashboard: server information, connection statistics per protocol and spam statistics per
/// service, each statistic with update and reset.
/// </summary>
[Authorize(Roles = "Admin")]
[IgnoreAntiforgeryToken]
public class IndexModel(ILogger<IndexModel> logger, IServerInfo serverInfo, IConnectionStats connectionStats, IServerStats serverStats) : PageModel
{
    /// <summary>
    /// One spam statistics item flattened for display, with its last reset already formatted as
    /// text.
    /// </summary>
    public record SpamStatsRow(string Name, int Processed, int Passed, int Rejected, int Quarantined, int Reported, int Error, string LastReset);

    public IServerInfo ServerInfo => serverInfo;
    public IEnumerable<ConnStatsItem> ConnectionStats => connectionStats.ConnStats.Values;
    public List<SpamStatsRow> SpamStats { get; } = [];

    /// <summary>
    /// Uses the same yyyy-MM-dd HH:mm:ss format as the lockout table's expiry dates.
    /// </summary>
    public static string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss");

    public async Task OnGetAsync()
    {
        // Rows are filled one item after another, awaiting each item's counters in turn. The list
        // starts empty on each request because a page model is created per request.
        foreach (var item in serverStats.SpamStats.Values)
        {
            SpamStats.Add(await GetSpamStatsRowAsync(item));
        }
    }

    /// <summary>
    /// Reads the current values without resetting them, and the protocol goes out by its enum name.
    /// </summary>
    public JsonResult OnGetConnectionStats()
    {
        return new JsonResult(new
        {
            success = true,
            stats = ConnectionStats.Select(s => new { protocol = s.Protocol.ToString(), total = s.TotalConnections, successful = s.SuccessfulConnections, lastReset = FormatDate(s.LastReset) })
        });
    }

    public async Task<JsonResult> OnPostResetConnectionStatsAsync()
    {
        try
        {
            logger.LogInformation("Resetting connection statistics.");
            await connectionStats.ResetAsync();
            return new JsonResult(new { success = true, message = "Connection statistics have been reset." });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error resetting connection statistics.");
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    public async Task<JsonResult> OnGetSpamStatsAsync(string name)
    {
        try
        {
            // The dictionary indexer throws on an unknown name, which the catch turns into success
            // false with the exception message.
            return new JsonResult(new { success = true, stats = await GetSpamStatsRowAsync(serverStats.SpamStats[name]) });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error reading spam statistics of {Name}.", name);
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    public async Task<JsonResult> OnPostResetSpamStatsAsync(string name)
    {
        try
        {
            logger.LogInformation("Resetting spam statistics of {Name}.", name);
            await serverStats.SpamStats[name].ResetAsync();
            return new JsonResult(new { success = true, message = $"Spam statistics of {name} have been reset." });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error resetting spam statistics of {Name}.", name);
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Awaits the seven getters one at a time, in the order of the record's fields.
    /// </summary>
    private static async Task<SpamStatsRow> GetSpamStatsRowAsync(SpamStatsItem item) =>
        new(item.Name, await item.GetProcessedAsync(), await item.GetPassedAsync(), await item.GetRejectedAsync(),
            await item.GetQuarantinedAsync(), await item.GetReportedAsync(), await item.GetErrorAsync(),
            FormatDate(await item.GetLastResetDateTimeAsync()));
}
