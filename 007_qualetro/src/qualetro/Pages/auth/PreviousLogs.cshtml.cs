/*
 * Serves an admin-only page that lists log files from the API interface and lets one file be
 * downloaded as plain text. OnGet fills LogFileInfoList for display. OnGetLogContentAsync handles
 * its own request: it checks the requested name against a fresh copy of that list, reads the file,
 * and turns lock, not-found and other errors into separate HTTP responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using qualetro.models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace qualetro.Pages.auth
{
    [Authorize(Roles = "Admin")]
    public class PreviousLogsModel : PageModel
    {
        private readonly ILogger<PreviousLogsModel> _logger;
        private readonly QualetroApiInterface _api;

        public PreviousLogsModel(ILogger<PreviousLogsModel> logger, QualetroApiInterface qualetroApiInterface)
        {
            _logger = logger;
            _api = qualetroApiInterface;
            // Starts as an empty list so the page can render without null checks before OnGet
            // fills it.
            LogFileInfoList = new List<LogFileInfo>();
        }

        [BindProperty]
        public List<LogFileInfo> LogFileInfoList { get; set; }

        public void OnGet()
        {
            _logger.LogInformation("PreviousLogsModel OnGet called");
            LogFileInfoList = _api.GetLogFileInfoList();
        }

        /// <summary>
        /// Razor Pages reaches this through the handler name LogContent, and fileName comes from
        /// the request; the same string is used for the lookup, the read and the download name.
        /// </summary>
        public async Task<IActionResult> OnGetLogContentAsync(string fileName)
        {
            _logger.LogInformation("PreviousLogsModel OnGetLogContentAsync called for file {FileName}:", fileName);
            try
            {
                // Only a file of the log list is read, so a name outside the log folder is not found.
                if (!_api.GetLogFileInfoList().Exists(f => f.FullName == Path.GetFullPath(fileName)))
                {
                    return NotFound($"Log file \"{fileName}\" not found.");
                }
                // A relative name resolves against the process's current directory, the same base
                // GetFullPath used for the check above.
                string logContent = await System.IO.File.ReadAllTextAsync(fileName);
                string mimetype = "text/plain";
                byte[] encodedLog = System.Text.Encoding.UTF8.GetBytes(logContent);

                return File(encodedLog, mimetype, fileName);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32)
            {
                // File is locked
                _logger.LogWarning(ex, "File in use: {FileName}", fileName);
                // Returned as 423 so the client can retry. IOExceptions that fail the filter,
                // FileNotFoundException included, fall through to the later clauses.
                return new ContentResult
                {
                    Content = $"The log file \"{fileName}\" is currently in use and cannot be read. Please try again later.",
                    ContentType = "text/plain",
                    StatusCode = StatusCodes.Status423Locked
                };
            }
            catch (FileNotFoundException)
            {
                _logger.LogWarning("Log file {FileleName} not found.", fileName);
                return NotFound($"Log file \"{fileName}\" not found.");
            }
            catch (Exception ex)
            {
                // Any other failure ends here, and the exception message goes back in the 500
                // body.
                _logger.LogError(ex, "Unexpected error reading log file: {FileName}", fileName);
                return new ContentResult
                {
                    Content = $"An error occurred while reading the log file: {ex.Message}",
                    ContentType = "text/plain",
                    StatusCode = StatusCodes.Status500InternalServerError
                };
            }
        }
    }
}
