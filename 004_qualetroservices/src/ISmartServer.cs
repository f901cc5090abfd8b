/*
 * Declares smart server settings (domains, host, port, credentials and enable flag) with an
 * asynchronous save.
 */
namespace qualetro.services
{
    public interface ISmartServer
    {
        List<string> Domains { get; set; }
        bool Enable { get; set; }
        string Host { get; set; }
        string Password { get; set; }
        int Port { get; set; }
        string UserName { get; set; }

        Task UpdateAsync();
    }
}
