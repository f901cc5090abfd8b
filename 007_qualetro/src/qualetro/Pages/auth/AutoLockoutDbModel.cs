/*
 * Serves the admin list of locked-out addresses as JSON. The GET handler fetches every lockout
 * record, then sorts and pages it in memory. The POST handler deletes the records whose numbers
 * the page sends. Both handlers catch any exception, log it, and answer with success false and the
 * exception message instead of an error status, so failures reach the page's script as ordinary
 * JSON.
 */
using qualetro.data;
using qualetro.services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace qualetro.Pages.auth;

/// <summary>
/// The model of the generated page Pages_auth_AutoLockoutDb: the locked out addresses, sorted and paged
/// on the server, and their deletion. The page posts JSON without an antiforgery token.
/// </summary>
[Authorize(Roles = "Admin")]
[IgnoreAntiforgeryToken]
public class AutoLockoutDbModel(ILogger<AutoLockoutDbModel> logger, IAutoLockout autoLockout, IOptions options) : PageModel
{
    public async Task<IActionResult> OnGetRetrieveAutoLockoutRecordsAsync([FromQuery] int page = 1, string sortColumn = "ipAddress", string sortDirection = "desc")
    {
        try
        {
            var records = await autoLockout.GetLockedOutIpAddressesAsync();
            // Any sortDirection other than asc, in any case, sorts descending, and any sortColumn
            // other than lockExpires sorts by address.
            bool ascending = sortDirection.Equals("asc", StringComparison.OrdinalIgnoreCase);
            var ordered = sortColumn == "lockExpires"
                ? (ascending ? records.OrderBy(r => r.LockExpires) : records.OrderByDescending(r => r.LockExpires))
                : (ascending ? records.OrderBy(r => r.IPAddress) : records.OrderByDescending(r => r.IPAddress));
            int pageSize = options.AutoLockoutPageSize;
            return new JsonResult(new
            {
                success = true,
                pageRecords = ordered.Skip((Math.Max(1, page) - 1) * pageSize).Take(pageSize)
                    .Select(r => new { recNo = r.RecNo, ipAddress = r.IPAddress, fLockExpires = r.LockExpires.ToString("yyyy-MM-dd HH:mm:ss") }),
                totalPages = (int)Math.Ceiling((double)records.Count / pageSize),
                totalRecords = records.Count
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error retrieving locked out IP addresses.");
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    public async Task<IActionResult> OnPostDeleteIpAddressesAsync([FromBody] DeleteSelectedRequest request)
    {
        try
        {
            // The numbers are logged before deletion, so the log shows what was asked for even
            // when the deletion throws.
            logger.LogInformation("Deleting locked out IP addresses {RecNos}", string.Join(", ", request.recNos));
            await autoLockout.DeleteLockedOutIpAddressesAsync(request.recNos);
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error deleting locked out IP addresses.");
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }
}
