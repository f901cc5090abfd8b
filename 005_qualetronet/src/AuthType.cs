namespace qualetro.net
{
    /// <summary>
    /// Authentication type used when logging in to server
    /// </summary>
    public enum AuthType
    {
        Plain
    }
}
