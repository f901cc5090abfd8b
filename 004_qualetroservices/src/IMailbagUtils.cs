/*
 * Declares finding a mailbag for an address and validating users against it.
 */
using qualetro.data;

namespace qualetro.services
{
    public interface IMailbagUtils
    {
        Mailbag FindMailbag (string email);

        bool UserValid (Mailbag mailbag, string email);
    }
}
