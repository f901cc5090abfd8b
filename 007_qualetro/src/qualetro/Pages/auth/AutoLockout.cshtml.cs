/*
 * Admin-only page model that shows and edits the auto-lockout settings. The post handler copies
 * the form values onto the injected settings object, then awaits its UpdateAsync, and answers with
 * a JSON success flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

using qualetro.data;

namespace qualetro.Pages.auth;
[Authorize(Roles ="Admin")]
[ValidateAntiForgeryToken]

public class AutoLockoutModel(IAutoLockoutSettings autoLockoutSettings, ILogger<AutoLockoutModel> logger) : PageModel {
    public IAutoLockoutSettings AutoLockout => autoLockoutSettings;

    // The view writes this string straight into the checkbox.
    public string AutoLockoutEnabled => autoLockoutSettings.Enable ? "checked" : "";

    public async Task<IActionResult> OnPostUpdateSettingsAsync(string autoLockoutEnabled, int errorCount, int timePeriod, int lockoutFor) {
        try {
            logger.LogInformation("Updating Autolockout settings.");
            // A ticked checkbox posts "on". An unticked one posts nothing, so the string is null
            // and Enable becomes false.
            autoLockoutSettings.Enable = autoLockoutEnabled == "on";
            autoLockoutSettings.ErrorCount = errorCount;
            autoLockoutSettings.TimePeriod = timePeriod;
            autoLockoutSettings.LockOutFor = lockoutFor;
            // All four properties are assigned before UpdateAsync runs.
            await autoLockoutSettings.UpdateAsync();
            return new JsonResult(new { success = true });
        }
        catch (Exception ex) {
            logger.LogError(ex, "Error updating Autolockout settings.");
            // Any failure comes back as JSON with the exception message instead of an error page.
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }
}
