using qualetro.dkim;
using qualetro.spf;

namespace qualetro.dmarc
{
    public interface IDMARCProcessor
    {
        /// <summary>
        /// Applies the sender domain's DMARC policy to the SPF and DKIM results. dmarcResponse is "" to
        /// accept the message, else the SMTP reply to send before dropping it.
        /// </summary>
        void CheckDMARC(SPFResult spfResult, DKIMResult dkimResult, string senderDomain, out string dmarcResponse, out string authResultsPart);
    }
}
