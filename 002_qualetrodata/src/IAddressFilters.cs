/*
 * Contract for loading, saving and querying trusted and banned address lists, with checks taking
 * either a string or an IPAddress.
 */
using System.Net;

namespace qualetro.data
{
    public interface IAddressFilters
    {
        AddressLists AddressLists { get; set; }
        void Load();
        void Save();
        bool IsTrusted(string address);
        bool IsBanned(string address);
        bool IsTrusted(IPAddress address);
        bool IsBanned(IPAddress address);
    }
}// namespace
