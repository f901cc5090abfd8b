/*
 * Shared base for SMTP protocol processors, holding per-session state and helpers that the
 * concrete sessions call. Incoming DATA is read up to the lone-dot terminator, split into header
 * and body lines, and inspected for Received counts, header values and the sender's domain. The
 * base also builds the Received and Authentication-Results headers from session state that
 * subclasses fill in, such as the EHLO flag, the HELO argument and the SPF, DKIM and DMARC result
 * strings. Before delivery it can hand the message to SpamAssassin, which may lock out the peer
 * and report it to AbuseIPDB.
 */
using System.Data;

using qualetro.abuseipdb;
using qualetro.data;
using qualetro.dkim;
using qualetro.dmarc;
using qualetro.spf;
using qualetro.utils;

using Argosoft.Internet;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    public abstract class SmtpProtocolProcessorBase : ProtocolProcessorBase
    {
        protected readonly ISpamAssassin spamAssassin;
        protected readonly IDomainKeys domainKeys;
        protected readonly ISpfHandler spfHandler;
        protected readonly IDMARCProcessor dmarcProcessor;

        /// <summary>
        /// Selects "with ESMTP (EHLO" rather than "with SMTP (HELO" in the Received header.
        /// </summary>
        protected bool esmtp;

        protected string mailFrom = "null";
        protected string heloParameter = string.Empty;

        /// <summary>
        /// These defaults stay in the Authentication-Results header until checks overwrite them; an
        /// empty DMARC string drops that line entirely.
        /// </summary>
        protected string spfResultForAuthResultHeader = "spf=none (no checking performed)";
        protected string dkimResultForAuthResultHeader = "dkim=none (no checking performed)";
        protected string dmarcResultForAuthResultHeader = "";

        public SmtpProtocolProcessorBase(ILogger<IProtocolProcessor> logger,
                                            IConfiguration config,
                                            ConnectionList connectionList,
                                            IHelpers helpers,
                                            IAddressFilters addressFilters,
                                            IMailHandler mailHandler,
                                            IAutoLockout autoLockout,
                                            ISpamAssassin spamAssassin,
                                            IDomainKeys domainKeys,
                                            ISpfHandler spfHandler,
                                            IDMARCProcessor dmarcProcessor,
                                            ICertificate certificate,
                                            IAccountList accountList,
                                            ServerSettings serverSettings,
                                            IAbuseIPDBHandler abuseIPDBHandler) : 
                                                base(logger, config, connectionList, helpers,
                                                addressFilters, mailHandler, autoLockout, certificate, accountList, serverSettings,
                                                abuseIPDBHandler)
        {
            // Tags every subclass instance as SMTP so shared base-class logic can tell the
            // protocol apart.
            ProtocolType = ServerProtocols.Smtp;
            this.spamAssassin = spamAssassin;
            this.domainKeys = domainKeys;
            this.spfHandler = spfHandler;
            this.dmarcProcessor = dmarcProcessor;
        }

        protected static string PickAddress(string argument)
        {
            var result = argument;

            int pos;
            if ((pos = result.IndexOf('<')) > -1)
            {
                result = result.Substring(pos);
                if ((pos = result.IndexOf('>')) == -1)
                    throw new SyntaxErrorException("Unbalanced angle brackets");
                else
                    result = result.Substring(1, pos - 1);

                return result.Trim();
            }
            else
                return result.Trim();
        }

        /// <summary>
        /// Collects DATA lines until a lone "." or end of stream, so a dropped connection still
        /// returns whatever arrived. The terminating dot itself is not kept.
        /// </summary>
        protected string ReceiveDotEndString()
        {
            var sb = new System.Text.StringBuilder();
            while (true)
            {
                var line = Reader.ReadLine();
                if (line == null || line == ".")
                    break;
                sb.AppendLine(line);
            }

            return
                StringUtils.NormalizeText(sb.ToString());
        }

        /// <summary>
        /// The first empty line flips to body mode and is itself added to the body, which is why
        /// leading blank body rows are stripped at the end. For "Subject: x", "", "Hi" the headers
        /// are ["Subject: x"] and the body ends as ["Hi"]. A message with no blank line is treated
        /// as all body, with headers left empty. Folded header continuations stay as separate
        /// entries.
        /// </summary>
        protected static void SplitMessage(string msgData,
                                             out List<string> headers,
                                             out List<string> body)
        {
            headers = [];
            body = [];

            using var reader = new StringReader(msgData);

            var isHeader = true;
            while (reader.Peek() > -1)
            {
                var msgLine = reader.ReadLine();
                if (isHeader && string.IsNullOrEmpty(msgLine))
                    isHeader = false;
                if (isHeader)
                    headers.Add(msgLine ?? "");
                else
                    body.Add(msgLine ?? "");
            }

            if (body.Count == 0 )
            {
                foreach (var row in headers)
                {
                    body.Add(row);
                }
                headers.Clear();
                return;
            }

            //remove possible empty rows from body start
            while (body.Count > 0 && body[0].Trim() == "")
                body.RemoveAt(0);
        }

        /// <summary>
        /// Case-insensitive prefix match, so folded continuation lines of a Received header are not
        /// counted twice.
        /// </summary>
        protected static int CountReceivedHeaders(
                                        List<string> headers)
        {
            var result = 0;
            foreach (var line in headers)
            {
                if (line.ToLower().StartsWith("received:"))
                    result++;
            }

            return result;
        }

        /// <summary>
        /// Only the header line is lowercased, so itemName must already be lowercase to match.
        /// </summary>
        protected static bool AnyItemBeginsWith(List<string> headers,
                                          string itemName)
        {
            var result = false;
            foreach (var line in headers)
            {
                if (line.ToLower().StartsWith(itemName))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the trimmed text after the prefix on the first matching line, or "" if none
        /// matches. itemName must be lowercase, including its colon; "subject:" on "Subject: Hi"
        /// gives "Hi". Folded continuation text is not included.
        /// </summary>
        protected string GetHeaderValue(List<string> headers,
                                         string itemName) 
        {
            var result = "";
            foreach (var line in headers)
            {
                if (line.ToLower().StartsWith(itemName))
                {
                    result = line[itemName.Length..].Trim();
                    break;
                }
            }

            return result;
        }

        protected string MakeReceivedHeader()
        {
            // The peer goes in brackets and GenerateHeaderParameter supplies the comment after the
            // local host name.
            var sb = new System.Text.StringBuilder($"Received: from [{Peer}] by {helpers.GetLocalhost()} ({GenerateHeaderParameter()}) ");
            if (esmtp)
                sb.Append("with ESMTP (EHLO");
            else
                sb.Append("with SMTP (HELO");

            if (heloParameter != "")
                sb.Append(" " + heloParameter);

            // On TLS sessions the negotiated protocol and cipher are added inside the same
            // parenthesised comment.
            if (IsSecure)
            {
                sb.Append(", ");
                sb.Append($"Protocol={sslStream.SslProtocol}, Cypher={sslStream.CipherAlgorithm}");
            }
            sb.Append("); ");
            sb.Append(MimeUtils.DateTimeToRfc822DateTime(DateTime.Now));

            return sb.ToString();
        }

        protected string InsertAuthResultHeader(string msgText)
        {
            var sb = new System.Text.StringBuilder();
            // The header value is folded onto indented continuation lines, one per check result.
            sb.AppendFormat("Authentication-Results: " + helpers.GetLocalhost() + ";\r\n");
            sb.AppendLine("    " + spfResultForAuthResultHeader + ";");
            sb.AppendLine("    " + dkimResultForAuthResultHeader + ";");
            if(dmarcResultForAuthResultHeader != "")
            {
                sb.AppendLine("    " + dmarcResultForAuthResultHeader);
            }

            // Trailing semicolons are removed after trimming so the folded value ends cleanly
            // before the CRLF is re-added.
            var result = StringUtils.NormalizeText(sb.ToString()).Trim();
            
            //external mailservice (blogspot.com) was adding an extra semicolon 
            while (result.EndsWith(";"))
                result = result[..^1];
            result += "\r\n";

            // Inserting at pos + 2 places the new header after the final header line's CRLF, so it
            // becomes the last header. For "A: 1\r\n\r\nBody", pos is 4 and insertion at 6 gives
            // "A: 1\r\n<header>\r\n\r\nBody".
            var pos = msgText.IndexOf("\r\n\r\n");
            msgText = msgText.Insert(pos + 2, result);

            return msgText;
        }

        /// <summary>
        /// Scans only the header block, which ends at the first empty line or at end of text. The
        /// first Sender header wins and stops the scan; otherwise the first From header is used.
        /// Substring(7) and Substring(5) drop the "sender:" and "from:" prefixes. The domain of the
        /// first parsed address is returned, or "" when no usable address is found.
        /// </summary>
        protected static string IdentifySenderDomain(string msgData)
        {
            var sender = "";
            var from = "";

            using (var reader = new StringReader(msgData))
            {
                bool endOfHeaders = false;
                while (!endOfHeaders)
                {
                    var msgLine = reader.ReadLine();
                    endOfHeaders = string.IsNullOrEmpty(msgLine);
                    if(!endOfHeaders)
                    {
                        if((msgLine ?? "").ToLower().StartsWith("sender:"))
                        {
                            sender = msgLine ?? "";
                            endOfHeaders = true;
                        }
                        else if((msgLine ?? "").ToLower().StartsWith("from:") && from == "")
                        {
                            from = msgLine ?? "";
                        }
                    }
                }
            }

            if (sender != "")
            {
                var sender_address = new EmailAddress(sender.Substring(7).Trim());
                if (sender_address.Email != "")
                    return StringUtils.PickDomain(sender_address.Email).Trim();
                else
                    return "";
            }

            if (!string.IsNullOrEmpty(from))
            {
                var from_addresses = new EmailAddresses(from.Substring(5).Trim());
                if (from_addresses.Count > 0)
                {
                    return StringUtils.PickDomain(from_addresses[0].Email).Trim();
                }
                else
                    return "";
            }

            return "";
        }

        /// <summary>
        /// Returns true only when SpamAssassin is enabled and classifies the message as spam.
        /// msgData is passed by ref so the checker can replace the message text. A spam verdict
        /// triggers auto-lockout of the peer and, if enabled, a blocking AbuseIPDB report. Any
        /// exception is logged and treated as "not spam", so the message continues through the
        /// pipeline.
        /// </summary>
        protected bool SpamAssassinDetectedSpam(ref string msgData)
        {
            if(spamAssassin.Enable) 
            { 
                try 
                { 
                    var ok = spamAssassin.IsSpam(ref msgData, out var score); 
                    if(ok)  
                    { 
                        logger.LogDebug("Spamassassin detected spam: {score}", score); 
                        autoLockout.HandleAutoLockout(Peer, "0", "Attempts to hack a password"); 

                        if(serverSettings.AbuseIPDB.Enable)
                        {
                            logger.LogDebug("Reporting to AbuseIPDB: IP address {ipAddress} category {category}", Peer, "11");
                            // Blocks on the asynchronous report through .Result; a null response
                            // just skips the success log.
                            var response = abuseIPDBHandler.ReportAddress(Peer, "11", "Spam reported by SpamAssassin. " + score).Result;

                            if(response != null)
                            {
                                logger.LogDebug("Reporting to AbuseIPDB was successful {response}", response.ToString());
                            }
                        }

                        return true; 
                    } 
                    else 
                    { 
                        logger.LogDebug("Spamassassin did not detect spam: score {score}", score); 
                        return false; 
                    } 
                 } 
                 catch (Exception ex) 
                 { 
                    logger.LogError("Spamassassin error: {message}", ex.Message); 
                    return false; 
                } 
             } 
             else 
             { 
                return false; 
            }
        }
    }
}
