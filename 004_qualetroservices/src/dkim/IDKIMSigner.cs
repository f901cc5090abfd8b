using qualetro.data;

namespace qualetro.dkim
{
    public interface IDKIMSigner
    {
        /// <summary>
        /// Returns the message with a DKIM-Signature header made with the domain's key and settings.
        /// </summary>
        string InsertDKIMSignature(string msgData, string domain, DKIM dkim);
    }
}
