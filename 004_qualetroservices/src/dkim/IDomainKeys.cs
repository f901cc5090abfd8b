namespace qualetro.dkim
{
    public interface IDomainKeys
    {
        /// <summary>
        /// Verifies the message's DKIM-Signature and sets the dkim part of the Authentication-Results header.
        /// </summary>
        DKIMResult CheckDomainKeysStatus(string msgData, string senderDomain, ref string authResultsPart);
    }
}
