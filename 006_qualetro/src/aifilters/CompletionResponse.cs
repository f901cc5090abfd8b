/*
 * Models the JSON returned by a chat completion call. It carries token usage and a list of
 * choices, each holding a reply message, and it can be read from a file or written back as
 * indented JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace qualetro.aifilters;

public class CompletionResponse
{
    public int created { get; set; }
    public string id { get; set; }
    public string model { get; set; }
    /// <summary>
    /// object is a C# keyword, so the property takes another name and this attribute keeps the JSON
    /// key as object.
    /// </summary>
    [JsonPropertyName("object")]
    public string _object { get; set; }
    public Usage usage { get; set; }
    public List<Choice> choices { get; set; } = new List<Choice>();

    public override string ToString()
    {
        return JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true,
        });
    }

    /// <summary>
    /// Reads the whole file as text and deserializes it with default, case-sensitive options, so
    /// the lowercase property names must match the keys exactly.
    /// </summary>
    public static CompletionResponse? LoadFromFile(string fileName)
    {
        string jsonFileContents = File.ReadAllText(fileName);
        return JsonSerializer.Deserialize<CompletionResponse>(jsonFileContents);
    }
}

// For the 'usage' property
public class Usage
{
    public int completion_tokens { get; set; }
    public int prompt_tokens { get; set; }
    public int total_tokens { get; set; }
}

// For each item inside 'choices'
public class Choice
{
    public string finish_reason { get; set; }
    public int index { get; set; }
    public CompletionMessage message { get; set; }
    public object logprobs { get; set; } // 'null' in JSON maps to this
}
