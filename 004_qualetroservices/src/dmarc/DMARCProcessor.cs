/*
 * Turns the SPF and DKIM results, which the caller must compute first, into a DMARC verdict for
 * the sender domain's published policy. The outcome comes back through two out strings: an SMTP
 * reject reply, or "" to accept, and the dmarc fragment of the Authentication-Results header. Each
 * call that finds a DMARC record adds one count to the "DMARC" statistics entry: rejected, passed
 * or error.
 */
using Microsoft.Extensions.Logging;
using qualetro.data;
using qualetro.dkim;
using qualetro.net;
using qualetro.spf;

namespace qualetro.dmarc
{
    /// <summary>
    /// Reads the TXT record _dmarc.domain through IDnsResolver. The message passes when SPF or DKIM
    /// passes; otherwise a "p=reject" policy gives a 550 reply. Results are counted in the "DMARC" spam
    /// statistics entry. Runs only when IOptions.CheckDMARC is on.
    /// </summary>
    public class DMARCProcessor : IDMARCProcessor
    {
        private readonly ILogger<IDMARCProcessor> logger;
        private readonly IOptions options;
        private readonly IDnsResolver dnsResolver;
        private readonly SpamStatsItem spamStatsItem;

        public DMARCProcessor(ILogger<IDMARCProcessor> logger, IOptions options, IDnsResolver dnsResolver, IServerStats serverStats)
        {
            this.logger = logger;
            this.options = options;
            this.dnsResolver = dnsResolver;
            // The statistics entry is fetched once here, so every call made through this processor
            // counts into the same entry.
            spamStatsItem = serverStats.SpamStats["DMARC"];
        }

        public void CheckDMARC(SPFResult spfResult, DKIMResult dkimResult, string senderDomain, out string dmarcResponse, out string authResultsPart)
        {
            // Both out values are set before any return; these defaults mean "accept" and "not
            // checked".
            dmarcResponse = "";
            authResultsPart = "dmarc=none (no checking performed)";
            if (!options.CheckDMARC)
                return;

            try
            {
                // Only the first TXT string that starts with v=DMARC1 is used, compared without
                // regard to case; any others are ignored.
                string record = dnsResolver.GetTXTRecords("_dmarc." + senderDomain)
                    .FirstOrDefault(r => r.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase)) ?? "";
                // Without a record the message is accepted and nothing is counted.
                if (record == "")
                {
                    authResultsPart = $"dmarc=none header.from={senderDomain}";
                    return;
                }

                // When there is no p tag, GetTag gives "", so the policy can never reject and the
                // header shows "(p=)".
                string policy = DomainKeys.GetTag(record, "p").ToLower();
                // Either check passing is enough. For example, SPF SoftFail with DKIM Pass gives
                // dmarc=pass.
                bool pass = spfResult == SPFResult.Pass || dkimResult == DKIMResult.Pass;
                authResultsPart = $"dmarc={(pass ? "pass" : "fail")} (p={policy}) header.from={senderDomain}";
                logger.LogInformation("DMARC check for {domain}: {result}", senderDomain, authResultsPart);
                // Only "reject" refuses the message. A failure under p=quarantine or p=none is
                // still accepted and counted as passed.
                if (!pass && policy == "reject")
                {
                    dmarcResponse = $"550 5.7.1 Rejected by the DMARC policy of {senderDomain}";
                    spamStatsItem.IncrementRejectedAsync().Wait();
                }
                else
                {
                    spamStatsItem.IncrementPassedAsync().Wait();
                }
            }
            catch (Exception ex)
            {
                logger.LogError("DMARC check failed: {message}", ex.Message);
                // Any exception, including one from the DNS lookup, gives temperror. dmarcResponse
                // stays "", so the message is accepted.
                authResultsPart = $"dmarc=temperror header.from={senderDomain}";
                spamStatsItem.IncrementErrorAsync().Wait();
            }
        }
    }
}
