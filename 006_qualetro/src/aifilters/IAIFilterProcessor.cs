/*
 * Shared contract for filters that judge one email's content as spam.
 */
namespace qualetro.aifilters;
public interface IAIFilterProcessor
{
    Task<bool> IsSpam(string emailContent);
}
