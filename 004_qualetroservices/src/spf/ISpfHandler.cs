namespace qualetro.spf
{
    public interface ISpfHandler
    {
        /// <summary>
        /// Evaluates the SPF record of the MAIL FROM domain (senderDomain when MAIL FROM is "null") for the
        /// peer address and sets the spf part of the Authentication-Results header.
        /// </summary>
        SPFResult CheckSpfStatus(string peerIp, string senderDomain, string mailFrom, ref string authResultsPart);
    }
}
