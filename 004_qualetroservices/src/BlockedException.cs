/*
 * Defines an exception that only passes its message on to the base Exception.
 */
namespace qualetro.services
{
    using System;

    public class BlockedException : Exception
    {
        public BlockedException(string message) : base(message)
        {
        }
    }
}
