using qualetro.models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace qualetro.Pages.auth
{
    /// <summary>
    /// Model for the View Logs page, handling log file retrieval and display.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class ViewLogsModel : PageModel
    {
        private readonly ILogger<ViewLogsModel> _logger;
        private readonly QualetroApiInterface _qualetroApiInterface;
        public ViewLogsModel(ILogger<ViewLogsModel> logger, QualetroApiInterface qualetroApiInterface)
        {
            _logger = logger;
            _qualetroApiInterface = qualetroApiInterface;
            // Starts empty so the property is not null before OnGet assigns it.
            LogFileInfoList = new List<LogFileInfo>();
        }

        [BindProperty]
        public List<LogFileInfo> LogFileInfoList { get; set; }

        /// <summary>
        /// Handles GET requests to populate the log file directory.
        /// </summary>
        public void OnGet()
        {
            _logger.LogInformation("ViewLogsModel OnGet called");
            // Populate the log file list from the API interface.
            LogFileInfoList = _qualetroApiInterface.GetLogFileInfoList();
        }

        /// <summary>
        /// Reads the contents of a text file and returns it.
        /// </summary>
        public async Task<IActionResult> OnGetLogContentAsync(string fileName)
        {
            _logger.LogInformation("ViewLogsModel OnGetLogContentAsync called for file {FileName}:", fileName);
            // The filtered sharing-violation catch must stay before the general Exception catch,
            // or it is never reached.
            try
            {
                // Only a file of the log list is read, so a name outside the log folder is not found.
                if (!_qualetroApiInterface.GetLogFileInfoList().Exists(f => f.FullName == Path.GetFullPath(fileName)))
                {
                    return NotFound($"Log file \"{fileName}\" not found.");
                }
                // The name is read as passed, so a relative name resolves against the process
                // working directory, the same base Path.GetFullPath used for the list check.
                string fileContent = await System.IO.File.ReadAllTextAsync(fileName);

                // Set the content type and return the content
                string contentType = "text/plain";

                // Return raw text as a downloadable file
                var bytes = System.Text.Encoding.UTF8.GetBytes(fileContent);
                // The text was decoded and is re-encoded here, so the download is always UTF-8
                // whatever the file's original encoding.
                return File(bytes, contentType, fileName);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32) // ERROR_SHARING_VIOLATION
            {
                // Win32 code 32 in the low 16 bits of HResult means another handle holds the file
                // open without read sharing; 423 asks the client to retry later.
                _logger.LogWarning(ex, "File in use: {FileName}", fileName);
                // Return a plain text 423 Locked response
                return new ContentResult
                {
                    Content = $"The log file \"{fileName}\" is currently in use and cannot be read. Please try again later.",
                    ContentType = "text/plain",
                    StatusCode = StatusCodes.Status423Locked
                };
            }
            catch (FileNotFoundException) // ERROR_FILE_NOT_FOUND
            {
                // This covers a file that passed the list check but was deleted before the read.
                _logger.LogWarning("Log file {FileleName} not found.", fileName);
                return NotFound($"Log file \"{fileName}\" not found.");
            }
            catch (Exception ex)
            {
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
