namespace qualetro.net
{
    /// <summary>
    /// Holds auth info - username and password
    /// </summary>
    public class AuthInfo
    {
        /// <summary>
        /// user name
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// password
        /// </summary>
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// constructor
        /// </summary>
        public AuthInfo()
        {
        }
    }
}
