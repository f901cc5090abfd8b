using System.Threading.Tasks;
using qualetro.utils;

#nullable enable annotations

namespace qualetro.data;

/// <summary>
/// Settings for the OpenAI API.
/// </summary>
public interface IOpenAISettings
{
    /// <summary>
    /// The API key to use for the OpenAI API.
    /// </summary>
    string ApiKey { get; set; }

    /// <summary>
    /// Whether to enable OpenAI checks.
    /// </summary>
    bool Enable { get; set; }

    /// <summary>
    /// The endpoint to use for the OpenAI API.
    /// </summary>
    string EndPoint { get; set; }

    /// <summary>
    /// The maximum size.
    /// </summary>
    int MaxSize { get; set; }

    /// <summary>
    /// The model to use for the OpenAI API.
    /// </summary>
    string Model { get; set; }

    /// <summary>
    /// The spam action(s) to take.
    /// </summary>
    SpamAction SpamAction { get; set; }

    /// <summary>
    /// Updates the settings.
    /// </summary>
    Task UpdateAsync();
}
