/*
 * Enumerates delivery outcomes: none, success, temporary error and permanent error.
 */
namespace qualetro.services
{
    public enum DeliveryStatus
    {
        None = 0,
        Success = 1,
        TempError = 2,
        PermError = 3,
    }
}
