/*
 * Serves the admin-only JSON endpoints behind a page that lists and manages the outgoing mail
 * delivery queue. Retrieval loads every display item from the mail handler, sorts them in memory
 * by a chosen column and direction, then cuts out one page. The other handlers show an item's
 * history, open its stored message file to summarize headers, body and attachment count, delete a
 * batch of record numbers, and reschedule an item's next attempt time. The two POST handlers read
 * the raw request body into the small request classes at the end. Every handler catches
 * exceptions, logs the details and returns success=false with a generic message, so the client
 * always gets JSON back.
 */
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
using System.Net;
using System.Text.Json.Serialization;
using qualetro.services;
using qualetro.data;
using qualetro.mime;

/// <summary>
/// Razor Pages picks these handlers by name from the handler query value, so
/// OnGetRetrieveDeliveryQueueAsync answers a GET with handler=RetrieveDeliveryQueue, and so on for
/// the others.
/// </summary>
[Authorize(Roles = "Admin")]
[IgnoreAntiforgeryToken]
public sealed class DeliveryQueueModel(
    ILogger<DeliveryQueueModel> logger, IMailHandler mailHandler, IOptions options
) : PageModel
{
    /// <summary>
    /// Only the logger is null-checked and copied to a field; mailHandler and options are used
    /// directly as captured primary-constructor parameters.
    /// </summary>
    private readonly ILogger<DeliveryQueueModel> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Paging is 1-based and clamped only from below: a page past the end skips every item and
    /// returns an empty pageRecords while still echoing that page number.
    /// </summary>
    public async Task<IActionResult> OnGetRetrieveDeliveryQueueAsync(
        [FromQuery] int page = 1,
        string sortColumn = "created",
        string sortDirection = "desc"
    )
    {
        try
        {
            int pageSize = options.DeliveryQueuePageSize;
            // Upper-casing lets "asc" or "Asc" match; any other value, including a typo, sorts
            // descending.
            sortDirection = sortDirection.ToUpperInvariant();
            var pageIndex = Math.Max(1, page);
            var items = await mailHandler.GetDisplayDeliveryItemsAsync();
            int totalRecords = items.Count;
            // An empty queue reports currentPage 0 instead of the requested page, so the client
            // can tell "nothing queued" apart from an empty page.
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
            // Example with a page size of 20: 45 items gives 45/20 = 2.25, rounded up to 3 pages.
            var totalPages = (int)Math.Ceiling((double)totalRecords / pageSize);
            // Continuing the example, page 3 gives offset 40, so Skip(40).Take(20) returns the
            // last 5 items.
            int offset = (pageIndex - 1) * pageSize;
            var baseQuery = items;
            // The column is lower-cased so the page's camelCase keys such as "targetDomain" and
            // "nextAttemptTime" match. An unknown column falls back to created.
            var orderedQuery = sortColumn.ToLowerInvariant() switch
            {
                "recno" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.RecNo)
                    : baseQuery.OrderByDescending(item => item.RecNo),
                "from" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.From)
                    : baseQuery.OrderByDescending(item => item.From),
                "to" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.To)
                    : baseQuery.OrderByDescending(item => item.To),
                "created" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.Created)
                    : baseQuery.OrderByDescending(item => item.Created),
                "nextattempttime" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.NextAttemptTime)
                    : baseQuery.OrderByDescending(item => item.NextAttemptTime),
                "targetdomain" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.TargetDomain)
                    : baseQuery.OrderByDescending(item => item.TargetDomain),
                "attempts" => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.Attempts)
                    : baseQuery.OrderByDescending(item => item.Attempts),
                _ => sortDirection == "ASC"
                    ? baseQuery.OrderBy(item => item.Created)
                    : baseQuery.OrderByDescending(item => item.Created)
            };
            // Dates are turned into fixed 24-hour "yyyy-MM-dd HH:mm:ss" strings here, so the
            // client shows them exactly as formatted. The anonymous type's member names become the
            // JSON keys.
            var deliveryQueueRecords = orderedQuery
                .Skip(offset)
                .Take(pageSize)
                .Select(item => new
                {
                    item.RecNo,
                    item.From,
                    item.To,
                    FCreated = item.Created.ToString("yyyy-MM-dd HH:mm:ss"),
                    FNextAttemptTime = item.NextAttemptTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    item.TargetDomain,
                    item.Attempts,
                    item.Processing
                })
                .ToList();
            // currentPage is the clamped pageIndex, so a request for page 0 or a negative page
            // comes back as page 1.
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
            // The full exception text and stack trace go only to the log; the client gets a fixed
            // message.
            var message = $"An error occurred while retrieving the delivery queue.\n{ex.Message}\n{ex.StackTrace}";
            _logger.LogError(ex, "{Message}", message);
            return new JsonResult(new { success = false, message = "An error occurred. Please try again." });
        }
    }

    public async Task<IActionResult> OnGetViewHistoryAsync(
        int recNo
    )
    {
        try
        {
            // The property pattern matches only a non-null, non-empty string, so both null and ""
            // fall back to the placeholder text.
            string history = await mailHandler.GetDeliveryHistoryAsync(recNo) is { Length: > 0 } text ? text : "(no history found)";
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
        int recNo
    )
    {
        try
        {
            // The handler maps the record number to the path of the stored message file.
            var fileName = await mailHandler.GetDeliveryItemFileName(recNo);
            // A missing file is reported as a normal failure response, not thrown into the catch
            // below.
            if (!System.IO.File.Exists(fileName)) return new JsonResult(new { success = false, message = "The specified delivery queue item was not found." });
            var message = new MimeMessage(fileName);
            // Counts recursively through the MIME tree. Each part marked as an attachment adds 1,
            // plus whatever its sub-parts add. Example: a root with a text part and two attachment
            // parts gives 0 + 0 + 1 + 1 = 2.
            static int CountAttachments(MimeItem item) => (item.ContentDisposition == Disposition.Attachment ? 1 : 0) + item.SubItems.Sum(CountAttachments);
            // The HTML body is shown in a sandboxed iframe on the client; a message with no HTML
            // part shows its plain text.
            return new JsonResult(new
            {
                success = true,
                from = message.From.Email,
                to = string.Join(", ", message.To.Select(address => address.Email)),
                cc = string.Join(", ", message.CC.Select(address => address.Email)),
                subject = message.Subject,
                date = message.Date.ToString(),
                body = message.GetTextHtmlPart() ?? $"<pre>{WebUtility.HtmlEncode(message.GetTextPlainPart())}</pre>",
                attachmentcount = CountAttachments(message.Content)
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
            // There is no bound parameter, so the JSON body is read and deserialized by hand.
            using var reader = new StreamReader(Request.Body);
            var json = await reader.ReadToEndAsync();
            // A body of literal null deserializes to null and is handled below. Malformed JSON
            // throws and ends in the catch block.
            var data = System.Text.Json.JsonSerializer.Deserialize<DeleteSelectedRequest>(json);
            if (data == null) return new JsonResult(new { success = false, message = "Invalid request payload." });
            var recNos = data.recNos;
            if (recNos == null || recNos.Count == 0) return new JsonResult(new { success = false, message = "No delivery queue entries selected for deletion." });
            // Deletes run one at a time. An exception stops the loop and goes to the catch, so the
            // remaining numbers are not attempted.
            foreach (var recNo in recNos)
            {
                await mailHandler.DeleteDeliveryItemAsync(recNo);
            }
            return new JsonResult(new { success = true, message = $"{recNos.Count} delivery queue entries have been deleted." });
        }
        catch (Exception ex)
        {
            var message = $"An error occurred while deleting selected delivery queue entries.\n{ex.Message}\n{ex.StackTrace}";
            _logger.LogError(ex, "{Message}", message);
            return new JsonResult(new { success = false, message = "An error occurred while deleting entries. Please try again." });
        }
    }

    /// <summary>
    /// Expects a JSON body with recNo and newDate, read the same way as in the delete handler.
    /// </summary>
    public async Task<IActionResult> OnPostUpdateDateAsync()
    {
        try
        {
            using var reader = new StreamReader(Request.Body);
            var json = await reader.ReadToEndAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<UpdateDateRequest>(json);
            // Rejects a missing body, an absent or negative recNo, a blank newDate, or a date
            // string that DateTime.TryParse cannot read, all with the same message.
            if (data == null ||
                !data.recNo.HasValue || data.recNo < 0 || data.recNo > long.MaxValue ||
                string.IsNullOrWhiteSpace(data.newDate) ||
                !DateTime.TryParse(data.newDate, out var parsedDate)) return new JsonResult(new { success = false, message = "Invalid request parameters." });
            var recNo = data.recNo.Value;
            // The client sends an ISO string in UTC. TryParse turns it into local time, the time
            // the queue stores, so the stored instant matches what was picked.
            await mailHandler.UpdateNextAttemptTimeAsync((int)recNo, parsedDate);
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

/// <summary>
/// The page sends record numbers as JSON strings.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class DeleteSelectedRequest
{
    /// <summary>
    /// Deserialization here uses default options, so the key must be exactly "recNos". Plain
    /// numbers are accepted as well as strings, and a missing key leaves the list null, which the
    /// delete handler rejects.
    /// </summary>
    public List<int> recNos { get; set; }
}

/// <summary>
/// recNo is nullable so that an absent key can be told apart from 0. As with the delete request, it
/// may arrive as a number or a numeric string.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class UpdateDateRequest
{
    public long? recNo { get; set; }
    /// <summary>
    /// Kept as raw text; the update handler parses it and rejects anything unparsable.
    /// </summary>
    public string newDate { get; set; }
}
