/*
 * Admin-only page for the AbuseIPDB settings. The view reads the injected settings object. The
 * UpdateSettings POST handler copies the form values onto that object, calls UpdateAsync, and
 * answers with JSON.
 */
using qualetro.data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace qualetro.Pages.auth;

/// <summary>
/// The AbuseIPDB settings; the view posts its form without an antiforgery token.
/// </summary>
[Authorize(Roles = "Admin")]
[IgnoreAntiforgeryToken]
public class AbuseIPDbModel(IAbuseIPDbSettings abuseIPDbSettings, ILogger<AbuseIPDbModel> logger) : PageModel
{
    /// <summary>
    /// Exposed so the view can show the current values.
    /// </summary>
    public IAbuseIPDbSettings AbuseIPDbSettings => abuseIPDbSettings;

    // The view writes this string straight into the checkbox.
    public string AbEnable => abuseIPDbSettings.Enable ? "checked" : "";

    /// <summary>
    /// Razor Pages selects this method when the form posts with handler=UpdateSettings.
    /// </summary>
    public async Task<IActionResult> OnPostUpdateSettingsAsync(string abEnable, string key, int updateFrequency, int minConfidenceScore)
    {
        try
        {
            logger.LogInformation("Updating AbuseIPDb settings.");
            // An unchecked checkbox is not posted, so abEnable is null and Enable becomes false.
            abuseIPDbSettings.Enable = abEnable == "on";
            abuseIPDbSettings.Key = key;
            abuseIPDbSettings.UpdateFrequency = updateFrequency;
            abuseIPDbSettings.MinConfidenceScore = minConfidenceScore;
            await abuseIPDbSettings.UpdateAsync();
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating AbuseIPDb settings.");
            // The exception text goes back to the browser in the JSON message.
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }
}
