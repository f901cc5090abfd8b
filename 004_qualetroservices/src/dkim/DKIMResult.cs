namespace qualetro.dkim
{
    /// <summary>
    /// Result of the DKIM check; the lower-cased name is the word used in the Authentication-Results header.
    /// </summary>
    public enum DKIMResult
    {
        None,
        Pass,
        Fail,
        TempError,
        PermError
    }
}
