using System.Text;
using DnsClient;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;
using qualetro.data;
using qualetro.net;

namespace qualetro.dkim
{
    /// <summary>
    /// Verifies the DKIM-Signature of incoming mail with MimeKit. The signer's public key is the TXT
    /// record selector._domainkey.domain, looked up through IDnsResolver (so the DnsServers option decides
    /// which server answers). Runs only when IOptions.CheckDKIM is on.
    /// </summary>
    public class DomainKeys : IDomainKeys
    {
        private readonly ILogger<IDomainKeys> logger;
        private readonly IOptions options;
        private readonly DkimVerifier verifier;

        public DomainKeys(ILogger<IDomainKeys> logger, IOptions options, IDnsResolver dnsResolver)
        {
            this.logger = logger;
            this.options = options;
            verifier = new DkimVerifier(new DnsPublicKeyLocator(dnsResolver));
        }

        public DKIMResult CheckDomainKeysStatus(string msgData, string senderDomain, ref string authResultsPart)
        {
            authResultsPart = "dkim=none (no checking performed)";
            if (!options.CheckDKIM)
                return DKIMResult.None;

            string tags = "";
            DKIMResult result;
            try
            {
                var message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(msgData)));
                // The signature of the sender's own domain is checked if there is one, else the first.
                var signature = message.Headers.Where(h => h.Id == HeaderId.DkimSignature)
                    .OrderBy(h => string.Equals(GetTag(h.Value, "d"), senderDomain, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .FirstOrDefault();
                if (signature == null)
                {
                    authResultsPart = "dkim=none (message not signed)";
                    return DKIMResult.None;
                }

                tags = $" header.d={GetTag(signature.Value, "d")} header.s={GetTag(signature.Value, "s")}";
                result = verifier.Verify(message, signature) ? DKIMResult.Pass : DKIMResult.Fail;
            }
            catch (Exception ex)
            {
                // A DNS failure may pass; a missing or unusable key or signature will not.
                logger.LogError("DKIM check failed: {message}", ex.Message);
                result = ex is DnsResponseException ? DKIMResult.TempError : DKIMResult.PermError;
            }

            authResultsPart = "dkim=" + result.ToString().ToLower() + tags;
            logger.LogInformation("DKIM check for {domain}: {result}", senderDomain, authResultsPart);
            return result;
        }

        /// <summary>
        /// Value of a tag in a "tag=value; tag=value" list (DKIM-Signature, DKIM and DMARC records), or "".
        /// </summary>
        internal static string GetTag(string tagList, string name) =>
            tagList.Split(';').Select(t => t.Split('=', 2))
                .Where(t => t.Length == 2 && t[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(t => t[1].Trim()).FirstOrDefault() ?? "";

        /// <summary>
        /// Gives MimeKit the key from DNS. A key longer than one TXT string comes in pieces; they are joined.
        /// </summary>
        private class DnsPublicKeyLocator(IDnsResolver dnsResolver) : DkimPublicKeyLocatorBase
        {
            public override AsymmetricKeyParameter LocatePublicKey(string methods, string domain, string selector, CancellationToken cancellationToken = default) =>
                GetPublicKey(string.Concat(dnsResolver.GetTXTRecords($"{selector}._domainkey.{domain}")));

            public override async Task<AsymmetricKeyParameter> LocatePublicKeyAsync(string methods, string domain, string selector, CancellationToken cancellationToken = default) =>
                GetPublicKey(string.Concat(await dnsResolver.GetTXTRecordsAsync($"{selector}._domainkey.{domain}")));
        }
    }
}
