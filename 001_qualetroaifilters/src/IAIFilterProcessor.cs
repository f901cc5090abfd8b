/*
 * Declares the asynchronous yes-or-no spam check that AI-backed filters implement.
 */
namespace qualetro.aifilters;

public interface IAIFilterProcessor
{
    public Task<bool> IsSpam(string emailContent, bool useTunnel = false);
}
