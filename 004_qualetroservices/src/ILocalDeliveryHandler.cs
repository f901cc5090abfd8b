/*
 * Declares delivering raw mail data to an account, returning a string.
 */
using qualetro.data;

namespace qualetro.services
{
    public interface ILocalDeliveryHandler
    {
        string Deliver (Account account, string mailData);
    }
}
