using System;

namespace qualetro.net
{
    /// <summary>
    /// Server answered with an unexpected reply; Message is the reply line, e.g. "451 Try again later"
    /// </summary>
    public class ServerException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="reply">Reply line from server</param>
        public ServerException(string reply) : base(reply)
        {
        }
    }
}
