/*
 * Declares the IMAP, POP and SMTP service records, lookup by protocol, and asynchronous update.
 */
namespace qualetro.services
{
    public interface IServices
    {
        Service? Imap { get; set; }
        Service? Pop { get; set; }
        Service? Smtp { get; set; }

        Service GetServiceByProtocol (ServerProtocols protocol);

        Task UpdateServiceAsync (Service service);
    }
}
