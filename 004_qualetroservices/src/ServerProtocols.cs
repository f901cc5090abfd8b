/*
 * Enumerates the served protocols POP, SMTP and IMAP, numbered zero to two.
 */
namespace qualetro.services
{
    public enum ServerProtocols
    {
        Pop = 0,
        Smtp = 1,
        Imap = 2,
    }
}
