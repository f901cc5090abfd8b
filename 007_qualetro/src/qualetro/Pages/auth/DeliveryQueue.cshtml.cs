namespace qualetro.Pages.auth;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using qualetro.services;
using qualetro.data;

[Authorize(Roles = "Administrator,Provider")]
public sealed class DeliveryQueueModel(
    ILogger<DeliveryQueueModel> logger
) : PageModel
{
    private readonly ILogger<DeliveryQueueModel> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// The defaults match the page's initial sort, created descending.
    /// </summary>
    public async Task<IActionResult> OnGetRetrieveDeliveryQueueAsync(
        int page = 1,
        string sortColumn = "created",
        string sortDirection = "desc",
        int pageSize = qualetro.services.Constants.MaximumPageSize
    )
    {
        try
        {
            // Any direction other than "ASC", in any letter case, sorts descending.
            sortDirection = sortDirection.ToUpperInvariant();
            var pageIndex = Math.Max(1, page);
            // The count and the page fetch are separate queries. Since the queue changes while
            // deliveries run, totals can briefly disagree with the rows returned.
            int totalRecords = await DB.DeliveryQueue.Count();
            // An empty queue reports page 0 of 0. The client then shows its "queue is empty" row.
            if (totalRecords == 0)
            {
                return new JsonResult(new
                {
                    success = true,
                    pageRecords = new List<object>(),
                    currentPage = 0,
                    totalPages = 0,
                    totalRecords = 0
                });
            }
            // For example, 45 records with a page size of 20 give Ceiling(2.25) = 3 pages.
            var totalPages = (int)Math.Ceiling((double)totalRecords / pageSize);
            // A page past the end gives an empty list with currentPage set to the requested page,
            // not an error.
            int offset = (pageIndex - 1) * pageSize;
            var baseQuery = DB.DeliveryQueue.Select();
            // The column is lower-cased so the page's camelCase keys such as "targetDomain" and
            // "nextAttemptTime" match. An unknown column falls back to created, and null dates
            // there are mapped to the SQL minimum so they sort as oldest.
            var orderedQuery = sortColumn.ToLowerInvariant() switch
            {
                "recno" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.recNo)
                    : baseQuery.OrderByDescending(item => item.recNo),
                "from" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.from)
                    : baseQuery.OrderByDescending(item => item.from),
                "to" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.to)
                    : baseQuery.OrderByDescending(item => item.to),
                "created" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.created)
                    : baseQuery.OrderByDescending(item => item.created),
                "nextattempttime" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.nextAttemptTime)
                    : baseQuery.OrderByDescending(item => item.nextAttemptTime),
                "targetdomain" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.targetDomain)
                    : baseQuery.OrderByDescending(item => item.targetDomain),
                "attempts" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.attempts)
                    : baseQuery.OrderByDescending(item => item.attempts),
                _ => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.created ?? ApplicationDbContext.SqlDateTimeMinValue)
                    : baseQuery.OrderByDescending(item => item.created ?? ApplicationDbContext.SqlDateTimeMinValue)
            };
            var deliveryQueueRecords = await orderedQuery
                .Skip(offset)
                .Take(pageSize)
                .Select(item => new
                {
                    item.recNo,
                    item.from,
                    item.to,
                    item.ok,
                    created = item.created,
                    item.fCreated,
                    item.nextAttemptTime,
                    item.fNextAttemptTime,
                    item.targetDomain,
                    item.status,
                    item.lastAttemptTime,
                    item.fLastAttemptTime,
                    item.attempts,
                    item.processing
                })
                .ToListAsync();
            return new JsonResult(new
            {
                success = true,
                pageRecords = deliveryQueueRecords,
                currentPage = pageIndex,
                totalPages,
                totalRecords
            });
        }
        catch (Exception ex)
        {
            // Full details go only to the log. The client gets a generic message.
            var message = $"An error occurred while retrieving the delivery queue.\n{ex.Message}\n{ex.StackTrace}";
            _logger.LogError(ex, "{Message}", message);
            return new JsonResult(new { success = false, message = "An error occurred. Please try again." });
        }
    }

    public async Task<IActionResult> OnGetViewHistoryAsync(
        long recNo
    )
    {
        try
        {
            // The placeholder means the client always receives a string to display.
            string history = await DB.DeliveryQueue.GetHistory(recNo) ?? "(no history found)";
            return new JsonResult(new
            {
                success = true,
                history
            });
        }
        catch (Exception ex)
        {
            var message = $"An error occurred while retrieving delivery history. RecNo: {recNo}\n{ex.Message}\n{ex.StackTrace}";
            _logger.LogError(ex, "{Message}", message);
            return new JsonResult(new { success = false, message = "An error occurred while retrieving history. Please try again." });
        }
    }

    public async Task<IActionResult> OnGetViewItemAsync(
        long recNo
    )
    {
        try
        {
            var item = await DB.DeliveryQueue.GetMimeMessageById(recNo);
            if (item == null) return new JsonResult(new { success = false, message = "The specified delivery queue item was not found." });
            // The HTML body is shown in a sandboxed iframe on the client. MimeKit returns null
            // here for messages with no HTML part.
            return new JsonResult(new
            {
                success = true,
                from = item.message.From.ToString(),
                to = item.message.To.ToString(),
                cc = item.message.Cc.ToString(),
                subject = item.message.Subject,
                date = item.message.Date.ToString(),
                body = item.message.GetHtmlBody(),
                attachmentcount = item.message.Attachments.Count()
            });
        }
        catch (Exception ex)
        {
            var message = $"An error occurred while viewing the delivery queue item. RecNo: {recNo}\n{ex.Message}\n{ex.StackTrace}";
            _logger.LogError(ex, "{Message}", message);
            return new JsonResult(new { success = false, message = "An error occurred while viewing the item. Please try again." });
        }
    }

    public async Task<IActionResult> OnPostDeleteSelectedAsync()
    {
        try
        {
            using var reader = new StreamReader(Request.Body);
            var json = await reader.ReadToEndAsync();
            // Default System.Text.Json options match property names case-sensitively, so the JSON
            // keys must be spelled exactly as the request type declares them.
            var data = System.Text.Json.JsonSerializer.Deserialize<DeleteSelectedRequest>(json);
            if (data == null) return new JsonResult(new { success = false, message = "Invalid request payload." });
            var recNos = data.recNos;
            // An empty selection is refused here so the delete helper is never called with nothing
            // to do.
            if (recNos == null || recNos.Count == 0) return new JsonResult(new { success = false, message = "No delivery queue entries selected for deletion." });
            var result = await DB.DeliveryQueue.DeleteMultipleEntriesAsync(recNos);
            return new JsonResult(new { success = result.Item1, message = result.Item2 });
        }
        catch (Exception ex)
        {
            var message = $"An error occurred while deleting selected delivery queue entries.\n{ex.Message}\n{ex.StackTrace}";
            _logger.LogError(ex, "{Message}", message);
            return new JsonResult(new { success = false, message = "An error occurred while deleting entries. Please try again." });
        }
    }

    public async Task<IActionResult> OnPostUpdateDateAsync()
    {
        try
        {
            using var reader = new StreamReader(Request.Body);
            var json = await reader.ReadToEndAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<UpdateDateRequest>(json);
            // Rejects a missing or negative record number and any date that does not parse, before
            // the database is touched.
            if (data == null ||
                !data.recNo.HasValue || data.recNo < 0 || data.recNo > long.MaxValue ||
                string.IsNullOrWhiteSpace(data.newDate) ||
                !DateTime.TryParse(data.newDate, out var parsedDate)) return new JsonResult(new { success = false, message = "Invalid request parameters." });
            var recNo = data.recNo.Value;
            // The client sends an ISO string in UTC. TryParse turns it into local time and
            // ToFileTimeUtc converts it back, so the stored instant matches what was picked. The
            // value counts 100-nanosecond units since 1601 UTC, so one second is 10,000,000.
            var date = parsedDate.ToFileTimeUtc();
            await DB.DeliveryQueue.UpdateDate(recNo, date);
            return new JsonResult(new { success = true, message = "The next attempt date has been updated successfully." });
        }
        catch (Exception ex)
        {
            var message = $"An error occurred while updating the nextAttemptTime for delivery queue item.\n{ex.Message}\n{ex.StackTrace}";
            _logger.LogError(ex, "{Message}", message);
            return new JsonResult(new { success = false, message = "An error occurred while updating the date. Please try again." });
        }
    }
}
