/*
 * Classifies one raw email as spam or not by posting its preprocessed text to an OpenAI-style chat
 * completion endpoint and reading the label in the reply. The constructor binds the settings, an
 * injected HttpClient and the shared OpenAI stats counter. IsSpam validates the settings and the
 * input, builds a CompletionRequest and posts it with a bearer token. It then deserializes a
 * CompletionResponse and updates the counter for each verdict or caught failure.
 */
using qualetro.data;
using qualetro.mime;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;


namespace qualetro.aifilters;
public class OpenAIProcessor : IAIFilterProcessor
{
    private ILogger<OpenAIProcessor> _logger;
    private OpenAISettings _settings;
    private HttpClient _httpClient;
    private readonly SpamStatsItem spamStatsItem;

    public OpenAIProcessor(ILogger<OpenAIProcessor> logger, OpenAISettings oaSettings, IServerStats serverStats, HttpClient httpClient)
    {
        _logger = logger;
        _settings = oaSettings;
        _httpClient = httpClient;

        spamStatsItem = serverStats.SpamStats["OpenAI"];
    }

    /// <summary>
    /// A missing key or endpoint throws before the try block and reaches the caller. From the
    /// request onward, every exception is caught, counted as an error and turned into false.
    /// </summary>
    public async Task<bool> IsSpam(string emailContent)
    {

        if (!_settings.Enable)
        {
            return false;
        }

        string? apiKey = _settings.ApiKey;
        if (string.IsNullOrEmpty(apiKey))
        {
            throw new Exception("API key not found");
        }

        string? apiEndpoint = _settings.EndPoint;
        if (string.IsNullOrEmpty(apiEndpoint))
        {
            throw new Exception("API Endpoint is not specified");
        }

        if (string.IsNullOrEmpty(emailContent))
        {
            _logger.LogError("Email content is not specified");
            return false;
        }

        // MaxSize is multiplied by 1024 and compared with the character count, so MaxSize 100
        // allows up to 102400 characters.
        if (emailContent.Length > _settings.MaxSize * 1024)
        {
            _logger.LogError("Email is too large ({len}). Will be ignored", emailContent.Length);
            await spamStatsItem.IncrementErrorAsync();
            return false;
        }

        _logger.LogInformation("Checking with OpenAI");

        // Perform AntiSpam preprocessing
        var strippedBody = AntiSpam.PreProcess(emailContent);

        if (string.IsNullOrEmpty(strippedBody))
        {
            _logger.LogError("Could not find neither text/plain or text/html part");
            await spamStatsItem.IncrementErrorAsync();
            return false;
        }


        var model = _settings.Model;

        try
        {
            // A limit of 10 tokens leaves room only for a short label, and temperature 0 keeps the
            // choice as steady as the model allows. The system message names the two labels
            // expected back.
            var completionRequest = new CompletionRequest()
            {
                model = model,

                max_tokens = 10,
                temperature = 0,
                messages = new List<CompletionMessage> {
                    new CompletionMessage() { role = "system", content = "Classify the following email as 'Spam' or 'Legitimate'."},
                    new CompletionMessage() { role = "user", content = strippedBody},
                }
            };

            // The token is set on the injected client's default headers, so it stays on every
            // later request sent through that same HttpClient instance.
            _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", apiKey);

            HttpResponseMessage response = await _httpClient.PostAsJsonAsync(apiEndpoint, completionRequest);

            // A non-success status is turned into an exception so that the catch below counts it
            // as an error.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Request failed with status code {response.StatusCode}");
            }


            CompletionResponse? completionResponse = JsonSerializer.Deserialize<CompletionResponse>(await response.Content.ReadAsStringAsync());

            if (completionResponse?.choices != null)
            {
                // The whole reply must equal spam, ignoring case. Spam matches, while Legitimate,
                // Spam. or a padded Spam do not and are counted as passed. An empty choices list
                // makes the index throw, which the catch counts as an error.
                if (String.Compare(completionResponse?.choices[0].message.content, "spam", ignoreCase: true) == 0)
                {
                    if (_settings.SpamAction == SpamAction.Reject)
                    {
                        await spamStatsItem.IncrementRejectedAsync();
                    }
                    else if (_settings.SpamAction == SpamAction.Quarantine)
                    {
                        await spamStatsItem.IncrementQuarantinedAsync();
                    }
                    else
                    {
                        await spamStatsItem.IncrementPassedAsync();
                    }

                    _logger.LogInformation("OpenAI detected spam");
                    return true;    // Detected as spam
                }
                else
                {
                    await spamStatsItem.IncrementPassedAsync();

                    _logger.LogInformation("OpenAI did not detect spam");
                    return false;
                }
            }

            // A body without choices is counted as an error, and the mail is let through.
            await spamStatsItem.IncrementErrorAsync();
            return false;

        }
        catch (Exception ex)
        {
            await spamStatsItem.IncrementErrorAsync();
            _logger.LogError(ex, "Error when communicating with OpenAI. Ignoring. {error}", ex.Message);
            return false;
        }
    }
}
