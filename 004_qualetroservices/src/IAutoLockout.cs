/*
 * Declares IP address lockout: recording an offending address, checking whether it is locked and
 * until when, listing locked addresses by an optional filter, and deleting records by number.
 */
namespace qualetro.services
{
    public interface IAutoLockout
    {
        Task CleanUpAsync ();

        bool HandleAutoLockout (string ipAddress, string category = "18", string comment = "Attempts to hack a password", bool report = true);

        bool IsLocked (string ipAddress, out DateTime lockExpires);

        Task<List<LockedOutIpAddress>> GetLockedOutIpAddressesAsync (string? filter = null);

        Task DeleteLockedOutIpAddressAsync (int recNo);

        Task DeleteLockedOutIpAddressesAsync (List<int> recNos);
    }
}
