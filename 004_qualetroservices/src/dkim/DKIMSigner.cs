using System.Text;
using MimeKit;
using MimeKit.Cryptography;
using qualetro.data;
using qualetro.utils;

namespace qualetro.dkim
{
    /// <summary>
    /// Signs outgoing mail with MimeKit's DKIM signer, using the domain's stored key (PEM), selector,
    /// algorithm ("rsa-sha256", "rsa-sha1", "ed25519-sha256") and canonicalization ("header/body", e.g. "relaxed/relaxed").
    /// </summary>
    public class DKIMSigner : IDKIMSigner
    {
        private static readonly HeaderId[] SignedHeaders = [HeaderId.From, HeaderId.Sender, HeaderId.ReplyTo, HeaderId.To, HeaderId.Cc,
            HeaderId.Subject, HeaderId.Date, HeaderId.MessageId, HeaderId.InReplyTo, HeaderId.References, HeaderId.MimeVersion, HeaderId.ContentType];

        public string InsertDKIMSignature(string msgData, string domain, DKIM dkim)
        {
            string[] canonicalization = dkim.Canonicalization.Split('/');
            var signer = new DkimSigner(new MemoryStream(Encoding.ASCII.GetBytes(dkim.PrivateKey)), domain, dkim.Selector,
                Enum.Parse<DkimSignatureAlgorithm>(dkim.Algorithm.Replace("-", ""), true))
            {
                HeaderCanonicalizationAlgorithm = Enum.Parse<DkimCanonicalizationAlgorithm>(canonicalization[0], true),
                // RFC 6376: a missing body part means "simple".
                BodyCanonicalizationAlgorithm = canonicalization.Length > 1
                    ? Enum.Parse<DkimCanonicalizationAlgorithm>(canonicalization[1], true)
                    : DkimCanonicalizationAlgorithm.Simple
            };

            var message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(msgData)));
            signer.Sign(message, SignedHeaders);

            // Only the new header is put in front (MimeKit folds it with bare LFs); the message text stays as it was signed.
            var signature = message.Headers.First(h => h.Id == HeaderId.DkimSignature);
            return (signature.Field + ":" + Encoding.ASCII.GetString(signature.RawValue)).NormalizeText() + msgData;
        }
    }
}
