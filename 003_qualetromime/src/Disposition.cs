namespace qualetro.mime
{
    /// <summary>
    /// Content-Disposition of a part.
    /// </summary>
    public enum Disposition
    {
        Unspecified,
        Attachment,
        Inline,
    }
}
