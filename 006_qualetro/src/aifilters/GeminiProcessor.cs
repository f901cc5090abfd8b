/*
 * Classifies one raw email as spam or not by sending its preprocessed text to a Gemini model and
 * reading back a JSON verdict. The constructor keeps the settings and the shared Gemini stats
 * counter, and builds the API client only when a key is configured. IsSpam checks the key again
 * before any call. It drops disabled, empty, oversized or textless mail early. It then asks the
 * model for JSON, parses the first part of the first candidate and updates the counter for the
 * outcome.
 */
using qualetro.data;
using qualetro.mime;
using Google.GenAI;
using Google.GenAI.Types;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace qualetro.aifilters;

public class GeminiProcessor : IAIFilterProcessor
{
    private readonly ILogger<GeminiProcessor> logger;
    private readonly IAIFilterSettings geminiSettings;
    private readonly Client client;
    private readonly SpamStatsItem spamStatsItem;

    public GeminiProcessor(ILogger<GeminiProcessor> logger, GeminiSettings geminiSettings, IServerStats serverStats)
    {
        this.logger = logger;
        this.geminiSettings = geminiSettings;

        spamStatsItem = serverStats.SpamStats["Gemini"];

        if (!string.IsNullOrEmpty(geminiSettings.ApiKey))
        {
            client = new(apiKey: geminiSettings.ApiKey);
        }
    }

    /// <summary>
    /// Returns true only when the parsed verdict has Spam set; every other path returns false. A
    /// missing key throws, and failures outside the try block, such as the Gemini call itself,
    /// reach the caller.
    /// </summary>
    public async Task<bool> IsSpam(string emailContent, bool useTunnel = false)
    {
        if (!geminiSettings.Enable)
        {
            return false;
        }

        if (string.IsNullOrEmpty(geminiSettings.ApiKey))
        {
            throw new Exception("API key not found");
        }

        if (string.IsNullOrEmpty(emailContent))
        {
            logger.LogError("Email content is not specified");
            return false;
        }

        // MaxSize is multiplied by 1024 and compared with a character count, so MaxSize 256 skips
        // mail over 262144 characters and counts it as an error.
        if (emailContent.Length > geminiSettings.MaxSize * 1024)
        {
            logger.LogError("Email is too large ({len}). Will be ignored", emailContent.Length);
            await spamStatsItem.IncrementErrorAsync();
            return false;
        }

        logger.LogInformation("Checking with Gemini");

        // Perform AntiSpam preprocessing:
        var strippedBody = AntiSpam.PreProcess(emailContent);

        if (string.IsNullOrEmpty(strippedBody))
        {
            logger.LogError("Could not find neither text/plain or text/html part");
            await spamStatsItem.IncrementErrorAsync();
            return false;
        }

        var model = geminiSettings.Model;
        var contents = new Content
        {
            Role = "user",
            Parts = new List<Part>
            {
                new() {
                    Text = $"Analyze if this is spam. Return JSON only. Input: {strippedBody}"
                }
            }
        };

        // Asking for an application/json response, together with the system instruction, steers
        // the reply toward a {"spam": ...} object that SpamResponse can read.
        var config = new GenerateContentConfig
        {
            ResponseMimeType = "application/json",
            SystemInstruction = new Content
            {
                Parts = new List<Part>
                {
                    new() {
                        Text = "You are a spam filter. Return: {\"spam\": true/false}"
                    }
                }
            }
        };

        var response = await client.Models.GenerateContentAsync(
            model: model,
            contents: contents,
            config: config);


        // Only the text of the first part of the first candidate is read. A null anywhere in that
        // chain yields null, which is counted as an error below.
        var jsonText = response.Candidates?[0].Content?.Parts?[0]?.Text;

        if (string.IsNullOrWhiteSpace(jsonText))
        {
            await spamStatsItem.IncrementErrorAsync();
            return false;
        }


        // Case-insensitive matching lets the lowercase spam key fill the Spam property.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        SpamResponse? spamResponse = null;

        try
        {
            spamResponse = JsonSerializer.Deserialize<SpamResponse>(jsonText, jsonOptions);
        }
        catch (JsonException)
        {
            // Fallback: extract JSON substring if there's leading/trailing garbage.
            var start = jsonText.IndexOf('{');
            var end = jsonText.LastIndexOf('}');
            // For example, a reply wrapped as ```json {"spam": true} ``` is cut to {"spam": true}.
            // If no such pair of braces exists, spamResponse stays null and the mail is counted as
            // passed below.
            if (start >= 0 && end > start)
            {
                var slice = jsonText[start..(end + 1)];
                try
                {
                    spamResponse = JsonSerializer.Deserialize<SpamResponse>(slice, jsonOptions);
                }
                catch (JsonException)
                {
                    spamResponse = null;
                    await spamStatsItem.IncrementErrorAsync();
                    return false;
                }

            }

        }
        catch (Exception e)
        {
            // Other deserialization failures return false without touching any counter.
            spamResponse = null;
            logger.LogError(e, "Unexpected error: {message}. Ignoring.", e.Message);
            return false;
        }

        // A null response reads as not spam. The counter follows the configured action, so an
        // action other than reject or quarantine still counts a spam verdict as passed while true
        // is returned.
        if (spamResponse?.Spam ?? false)
        {
            if (geminiSettings.SpamAction == SpamAction.Reject)
            {
                await spamStatsItem.IncrementRejectedAsync();
            }
            else if (geminiSettings.SpamAction == SpamAction.Quarantine)
            {
                await spamStatsItem.IncrementQuarantinedAsync();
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
}

/// <summary>
/// Target shape of the model's JSON verdict; a missing spam key leaves Spam false.
/// </summary>
class SpamResponse
{
    public bool Spam { get; set; }
}
