using qualetro.aifilters;

namespace qualetro.openai;

/// <summary>
/// The name under which the protocol processors take the OpenAI spam filter.
/// </summary>
public interface IOpenAIProcessor : IAIFilterProcessor
{
}
