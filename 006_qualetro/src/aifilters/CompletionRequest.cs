/*
 * Describes the JSON body of a chat completion request: the model, ordered messages, a token limit
 * and a temperature. ToString renders it as indented JSON.
 */
using System.Text.Json;

namespace qualetro.aifilters;

public class CompletionRequest
{
    public string model { get; set; } = "gpt-4-turbo";
    public List<CompletionMessage> messages { get; set; } = new List<CompletionMessage>();

    public int max_tokens { get; set; }
    public double temperature { get; set; }

    public override string ToString()
    {
        return JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true,
        });
    }
}
