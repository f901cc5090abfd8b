/*
 * Classifies an email as spam by sending its preprocessed text to the Gemini generateContent REST
 * endpoint through an HTTP client whose connections use IPv4 only. The constructor builds that
 * client only when an API key is configured. IsSpam screens out a disabled filter, empty input and
 * oversized mail, then calls CheckWithGemini, which builds the request, walks the JSON reply down
 * to the model's text and reads a spam flag from it. Outcomes update the shared "Gemini"
 * statistics entry, and failures during the HTTP call or parsing are logged and return false.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using qualetro.data;
using qualetro.mime;
using Google.GenAI;
using Google.GenAI.Types;
using Microsoft.Extensions.Logging;

namespace qualetro.aifilters
{
    public class IpV4GeminiProcessor : IAIFilterProcessor
    {
        readonly ILogger<GeminiProcessor> logger;
        readonly GeminiSettings geminiSettings;
        readonly SpamStatsItem spamStatsItem;
        private readonly HttpClient? geminiHttpClient;
        public IpV4GeminiProcessor(ILogger<GeminiProcessor> logger, GeminiSettings geminiSettings, IServerStats serverStats)
        {
            this.logger = logger;
            this.geminiSettings = geminiSettings;
            // The stats entry is looked up once here, and every counter update in this class goes
            // to that one item.
            spamStatsItem = serverStats.SpamStats["Gemini"];
            // Without a key no client is built and geminiHttpClient stays null; CheckWithGemini
            // throws on the missing key before it reaches the client.
            if (!string.IsNullOrEmpty(geminiSettings.ApiKey))
            {
                // ConnectCallback replaces the handler's own connect step, so every connection
                // this client opens goes through the IPv4-only resolution below.
                var handler = new SocketsHttpHandler
                {
                    ConnectCallback = async (context, cancellationToken) =>
                    {
                        // Resolve IPv4 address manually
                        var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, AddressFamily.InterNetwork, cancellationToken);
                        // A host with no IPv4 records yields an empty list here. The
                        // SocketException then surfaces from PostAsync, and the outer catch in
                        // CheckWithGemini counts it as an error.
                        if (addresses.Length == 0)
                        {
                            throw new SocketException((int)SocketError.HostNotFound);
                        }

                        // Init socket
                        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                        {
                            NoDelay = true
                        };

                        try
                        {
                            // Connect using the specific IPv4 address
                            await socket.ConnectAsync(new IPEndPoint(addresses[0], context.DnsEndPoint.Port), cancellationToken);
                            // ownsSocket: true hands the socket to the stream, so disposing the
                            // stream also closes the socket.
                            return new NetworkStream(socket, ownsSocket: true);
                        }
                        catch
                        {
                            // This covers failed or cancelled connects, where no stream exists yet
                            // to own the socket; the rethrow keeps the original exception.
                            socket.Dispose();
                            throw;
                        }
                    }
                };
                // When the 30-second timeout expires, an exception is raised that
                // CheckWithGemini's catch records as an error.
                geminiHttpClient = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(30)
                };
            }

        }

        public async Task<bool> IsSpam(string emailContent, bool useTunnel = false)
        {
            // A disabled filter returns false without touching any counter, unlike the size check
            // below.
            if (!geminiSettings.Enable)
            {
                return false;
            }
            if (string.IsNullOrEmpty(emailContent))
            {
                logger.LogError("Email content is not specified");
                return false;
            }

            // MaxSize is measured in units of 1024 characters of the raw string. With MaxSize 64
            // the limit is 65,536 characters, so a 65,537-character message is skipped and counted
            // as an error.
            if (emailContent.Length > geminiSettings.MaxSize * 1024)
            {
                logger.LogError("Email is too large ({len}). Will be ignored", emailContent.Length);
                await spamStatsItem.IncrementErrorAsync();
                return false;
            }

            return await CheckWithGemini(emailContent);
        }

        /// <summary>
        /// The API key check and AntiSpam.PreProcess sit outside the try, so their exceptions reach
        /// the caller instead of being counted. Calling this method directly skips IsSpam's Enable
        /// and size checks.
        /// </summary>
        public async Task<bool> CheckWithGemini(string emailContent)
        {
            var apiKey = geminiSettings.ApiKey;
            if (string.IsNullOrEmpty(apiKey))
            {
                throw new Exception("API key not found");
            }

            logger.LogInformation("Checking with Gemini");
            var text = AntiSpam.PreProcess(emailContent);
            if (string.IsNullOrEmpty(text))
            {
                logger.LogError("Could not find neither text/plain or text/html part");
                await spamStatsItem.IncrementErrorAsync();
                return false;
            }
            var model_id = geminiSettings.Model;

            // Field names follow the Gemini REST JSON format. system_instruction sets the model's
            // role, and response_mime_type application/json asks for a bare JSON reply.
            var requestData = new
            {
                contents = new[]
                {
                new
                {
                    role = "user",
                    parts = new[]
                    {
                        new { text = $"Analyze if this is spam. Return JSON only. Input: {text}" }
                    }
                }
            },
                system_instruction = new
                {
                    parts = new[] { new { text = "You are a spam filter. Return: {\"spam\": true/false}" } }
                },
                generationConfig = new
                {
                    response_mime_type = "application/json"
                }
            };

            try
            {
                logger.LogInformation("Calling Gemini using IPv4");
                var url = $"https://generativelanguage.googleapis.com/v1beta/models/{model_id}:generateContent?key={apiKey}";

                var content = new StringContent(
                    JsonSerializer.Serialize(requestData),
                    Encoding.UTF8,
                    "application/json");

                var response = await geminiHttpClient.PostAsync(url, content);

                // A non-success reply is logged with its body, counted as an error and treated as
                // not spam.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    logger.LogError("Gemini API error: {StatusCode} - {Error}", response.StatusCode, errorContent);
                    await spamStatsItem.IncrementErrorAsync();
                    return false;
                }

                var jsonResponse = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(jsonResponse);
                var root = doc.RootElement;

                // The expected path is candidates[0].content.parts[0].text; each missing step
                // below counts as an error and returns false.
                if (!root.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0)
                {
                    logger.LogError("No candidates in Gemini response");
                    await spamStatsItem.IncrementErrorAsync();
                    return false;
                }

                var firstCandidate = candidates[0];
                if (!firstCandidate.TryGetProperty("content", out var contentElement) ||
                    !contentElement.TryGetProperty("parts", out var parts) ||
                    parts.GetArrayLength() == 0)
                {
                    logger.LogError("Invalid response structure from Gemini");
                    await spamStatsItem.IncrementErrorAsync();
                    return false;
                }

                var firstPart = parts[0];
                if (!firstPart.TryGetProperty("text", out var textElement))
                {
                    logger.LogError("No text in Gemini response");
                    await spamStatsItem.IncrementErrorAsync();
                    return false;
                }

                var responseText = textElement.GetString();
                if (string.IsNullOrWhiteSpace(responseText))
                {
                    await spamStatsItem.IncrementErrorAsync();
                    return false;
                }

                // Case-insensitive matching lets the model's lowercase spam key fill
                // SpamResponse.Spam.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                SpamResponse spamResponse = null;
                try
                {
                    spamResponse = JsonSerializer.Deserialize<SpamResponse>(responseText, options);
                }
                catch (JsonException)
                {
                    // Fallback: Try to extract JSON object from string
                    var startIndex = responseText.IndexOf('{');
                    // The slice runs from the first '{' to the last '}' inclusive: for
                    // x{"spam":true}y the braces sit at 1 and 13, giving Substring(1, 13). If no
                    // such pair exists, spamResponse stays null and the email is counted as passed
                    // below.
                    var endIndex = responseText.LastIndexOf('}');

                    if (startIndex >= 0 && endIndex > startIndex)
                    {
                        var extracted = responseText.Substring(startIndex, endIndex - startIndex + 1);
                        try
                        {
                            spamResponse = JsonSerializer.Deserialize<SpamResponse>(extracted, options);
                        }
                        catch (JsonException)
                        {
                            spamResponse = null;
                            // Counted as an error only; the passed count below is not reached.
                            await spamStatsItem.IncrementErrorAsync();
                            return false;
                        }
                    }
                }

                // A null response, or a missing or false flag, counts as not spam. SpamAction only
                // chooses the counter: Reject and Quarantine have their own, and any other action
                // counts as passed. True is returned for every action, and acting on it is left to
                // the caller.
                if (spamResponse?.Spam == true)
                {
                    if (geminiSettings.SpamAction == SpamAction.Reject)
                    {
                        await spamStatsItem.IncrementRejectedAsync();
                    }
                    else if (geminiSettings.SpamAction == SpamAction.Quarantine)
                    {
                        await this.spamStatsItem.IncrementQuarantinedAsync();
                    }
                    else
                    {
                        await spamStatsItem.IncrementPassedAsync();
                    }
                    logger.LogInformation("Gemini detected spam");
                    return true;
                }

                await spamStatsItem.IncrementPassedAsync();
                logger.LogInformation("Gemini passed email as not spam");
                return false;
            }
            catch (Exception ex)
            {
                // Connect failures, timeouts and any other exception in the call or parsing end
                // here as a logged error, and the email is treated as not spam.
                logger.LogError(ex, "Unexpected error calling Gemini API: {message}", ex.Message);
                await spamStatsItem.IncrementErrorAsync();
                return false;
            }
        }

    }
}
