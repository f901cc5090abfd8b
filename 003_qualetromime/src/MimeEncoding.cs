namespace qualetro.mime
{
    /// <summary>
    /// Content-Transfer-Encoding of a part (names as MimeKit's ContentEncoding).
    /// </summary>
    public enum MimeEncoding
    {
        SevenBit,
        EightBit,
        Binary,
        Base64,
        QuotedPrintable,
        UUEncode,
    }
}
