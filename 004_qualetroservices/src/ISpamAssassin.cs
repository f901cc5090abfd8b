/*
 * Declares a spam check that may rewrite the message through ref, and a server probe.
 */
namespace qualetro.services
{
    public interface ISpamAssassin
    {
        bool IsSpam (ref string data, out string score);
        Task<string> CheckServerAsync (string server, int port);
    }
}
