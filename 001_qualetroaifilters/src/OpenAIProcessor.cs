/*
 * Classifies an email as spam by posting its preprocessed text to a configured chat-completions
 * endpoint and reading the first choice's reply. IsSpam runs its checks in order: enabled flag,
 * then API key and endpoint, which throw. Next come empty content, size and preprocessing, which
 * return false, and finally the HTTP call. Outcomes go to the shared "OpenAI" statistics entry;
 * request and parsing failures are logged, counted as errors and treated as not spam.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using qualetro.data;
using qualetro.mime;
using Microsoft.Extensions.Logging;

namespace qualetro.aifilters;

public class OpenAIProcessor : qualetro.openai.IOpenAIProcessor
{
    ILogger<OpenAIProcessor> logger;
    OpenAISettings oaSettings;
    HttpClient httpClient;
    readonly SpamStatsItem spamStatsItem;
    
    public OpenAIProcessor(ILogger<OpenAIProcessor> logger, OpenAISettings oaSettings, IServerStats serverStats, HttpClient httpClient)
    {
        this.logger = logger;
        this.oaSettings = oaSettings;
        this.httpClient = httpClient;
        spamStatsItem = serverStats.SpamStats["OpenAI"];
    }

    public async Task<bool> IsSpam(string emailContent, bool useTunnel = false)
    {
        if (!oaSettings.Enable) 
        {
            return false;
        }
        var apiKey = oaSettings.ApiKey;
        if (string.IsNullOrEmpty(apiKey))
        {
            throw new Exception("API key not found");
        }

        var api = oaSettings.EndPoint;
        if (string.IsNullOrEmpty(api))
        {
            throw new Exception("API Endpoint is not specified");
        }

        if (string.IsNullOrEmpty(emailContent))
        {
            logger.LogError("Email content is not specified");
            return false;
        }

        if (emailContent.Length > oaSettings.MaxSize * 1024) 
        {
            logger.LogError("Email is too large ({len}). Will be ignored", emailContent.Length);
            await spamStatsItem.IncrementErrorAsync();
            return false;
        } 

        logger.LogInformation("Checking with OpenAI");
        var text = AntiSpam.PreProcess(emailContent);
        if (string.IsNullOrEmpty(text))
        {
            logger.LogError("Could not find neither text/plain or text/html part");
            await spamStatsItem.IncrementErrorAsync();
            return false;
        }

        var model = oaSettings.Model;
        try 
        {
            // max_tokens 10 and temperature 0.0 hold the reply to a short label chosen from the
            // system prompt's two options.
            var request = new CompletionRequest()
            {
                model = model,
                max_tokens = 10,
                temperature = 0.0,
                messages = new List<CompletionMessage>()
                {
                    new CompletionMessage()
                    {
                        role = "system",
                        content = "Classify the following email as 'Spam' or 'Legitimate'."
                    },
                    new CompletionMessage()
                    {
                        role = "user",
                        content = text

                    }
                }
            };

            // The bearer token is set on the injected client's default headers, so it stays on
            // that client for any later request sent through it.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            var response = await httpClient.PostAsJsonAsync(api, request);

            // A failed status is thrown here and caught below, so it ends as a counted error
            // rather than escaping.
            if (!response.IsSuccessStatusCode) 
            {
                throw new Exception($"Request failed with status code {response.StatusCode}");
            }  

            var content = await response.Content.ReadAsStringAsync();
            // Default options match names case-sensitively, so CompletionResponse's lowercase
            // members such as choices must match the JSON field names exactly.
            var result = JsonSerializer.Deserialize<CompletionResponse>(content);

            if (result?.choices != null)
            {
                // Only a reply equal to spam, ignoring case, counts. 'Spam' matches, while 'Spam.'
                // or 'Legitimate' fall to the else branch and count as passed. An empty choices
                // list throws here and is caught as an error.
                if (string.Compare(result?.choices[0].message.content, "spam", ignoreCase: true) == 0)
                {
                    // SpamAction only chooses which counter moves; true is returned for every
                    // action.
                    if (oaSettings.SpamAction == SpamAction.Reject)
                    {
                        await spamStatsItem.IncrementRejectedAsync();
                    }
                    else if (oaSettings.SpamAction == SpamAction.Quarantine)
                    {
                        await this.spamStatsItem.IncrementQuarantinedAsync();
                    }
                    else
                    {
                        await spamStatsItem.IncrementPassedAsync();
                    }
                        logger.LogInformation("OpenAI detected spam");
                    return true;
                }
                else
                {
                    await spamStatsItem.IncrementPassedAsync();
                    logger.LogInformation("OpenAI did not detect spam");
                    return false;
                }
            }
            // A null result or a missing choices array counts as an error.
            await spamStatsItem.IncrementErrorAsync();
            return false;
        }
        catch (Exception ex) 
        {
                await spamStatsItem.IncrementErrorAsync();
                logger.LogError(ex, "Error when communicating with OpenAI. Ignoring. {error}", ex.Message);
        }
        return false;
    }
}
