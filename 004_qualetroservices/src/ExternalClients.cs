/*
 * Sends one telemetry record per call: RegisterLaunchAsync fills a TrackRecord with the current
 * UTC time, an empty IP address, a version string and an OS description, then posts it as JSON to
 * a fixed endpoint through the injected HttpClient. The OS description comes from the runtime, and
 * GetOSDescription builds one only when the runtime returns an empty value. HTTP failures are
 * logged and swallowed, so a failed post does not reach the caller.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using qualetro.utils;

namespace qualetro.services
{
    public class TrackRecord
    {
        /// <summary>
        /// Defaults to creation time, but RegisterLaunchAsync sets it again explicitly.
        /// </summary>
        public DateTime DateTime { get; set; } = DateTime.UtcNow;
        public string IpAddress { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string OSDescription { get; set; } = string.Empty;
    }

    public class Tracker
    {
        private ILogger<Tracker> _logger;
        private HttpClient _httpClient;
        private readonly string url;

        public Tracker(ILogger<Tracker> logger, HttpClient client)
        {
            this._logger = logger;
            this._httpClient = client;
            url = "https://telemetry.example/Tracker";
        }

        public async Task RegisterLaunchAsync()
        {
            _logger.LogInformation("RegisterLaunch called at {Time}", System.DateTime.UtcNow);

            TrackRecord trackRecord = new()
            {
                DateTime = DateTime.UtcNow,
                IpAddress = "",
                Version = StringUtils.GetVersionNumber(),
                OSDescription = string.IsNullOrEmpty(RuntimeInformation.OSDescription)
                ? GetOSDescription()
                : RuntimeInformation.OSDescription,
            };

            try
            {
                var response = await _httpClient.PostAsJsonAsync(url, trackRecord);
                // A non-success status throws HttpRequestException here, which lands in the catch
                // below; timeouts and cancellation surface as other exception types and are not
                // caught.
                response.EnsureSuccessStatusCode();

                _logger.LogInformation("Track record posted successfully. Status: {StatusCode}", response.StatusCode);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Failed to post track record");
            }
        }

        /// <summary>
        /// Builds a fallback description from the platform and the process architecture, so Linux
        /// on 64-bit x86 gives "Linux X64" and an unmatched platform gives "Unknown X64".
        /// </summary>
        private static string GetOSDescription()
        {
            string platform = "Unknown";

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                platform = "Windows";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                platform = "Linux";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                platform = "macOS";
            }

            return $"{platform} {RuntimeInformation.ProcessArchitecture}";
        }
    }

}
