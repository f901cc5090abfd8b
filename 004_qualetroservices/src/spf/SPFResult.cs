namespace qualetro.spf
{
    /// <summary>
    /// Result of the SPF check (RFC 7208); the lower-cased name is the word used in the Authentication-Results header.
    /// </summary>
    public enum SPFResult
    {
        None,
        Neutral,
        Pass,
        Fail,
        SoftFail,
        TempError,
        PermError
    }
}
