/*
 * Runs one SMTP session on an accepted connection. It first screens the peer, then reads commands
 * in a loop and answers each with an SMTP reply code, building an envelope of a sender plus local,
 * remote and mailbag recipients. On DATA the message text is read up to the lone dot and, for
 * local recipients from untrusted peers, checked for spam and by SPF, DKIM and DMARC. PreProcess
 * then adds a Received header and any missing Date and Message-ID, the text may be DKIM-signed and
 * get an Authentication-Results header, and it is delivered to mailboxes or appended to delivery
 * queues. The recipient lists and the three result strings are instance state shared by Execute
 * and the header builders, and MAIL FROM, RSET and a completed DATA reset them.
 */
using System.Data;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using qualetro.abuseipdb;
using qualetro.net;
using qualetro.data;
using qualetro.dkim;
using qualetro.dmarc;
using qualetro.mime;
using qualetro.openai;
using qualetro.spf;
using qualetro.utils;

using System.Security.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace qualetro.services;

/// <summary>
/// Keeps the envelope and header state of the SMTP dialogue run by Execute, and relies on
/// ProtocolProcessorBase for the socket, logging and shared services.
/// </summary>
public class SmtpProtocolProcessor : ProtocolProcessorBase
{
    private readonly ISpamAssassin spamAssassin;
    private readonly IDomainKeys domainKeys;
    private readonly ISpfHandler spfHandler;
    private readonly IDMARCProcessor dmarcProcessor;
    /// <summary>
    /// Set by EHLO and never set back to false in this class; MakeReceivedHeader reads it to write
    /// "ESMTP (EHLO" rather than "SMTP (HELO".
    /// </summary>
    private bool esmtp;
    private readonly IMailbagsData mailbags;
    private readonly IDKIMSigner dkimSigner;
    private readonly IDeliveryStats deliveryStats;
    private readonly IAccountOptionsHandler accountOptionsHandler;

    /// <summary>
    /// First argument of the latest HELO or EHLO. MakeReceivedHeader appends it only when it is not
    /// empty.
    /// </summary>
    private string heloParameter = string.Empty;
    /// <summary>
    /// Local accounts that get the message in DATA. RCPT TO adds to it without checking for
    /// duplicates, so a forwarding account with KeepCopies can add both its target and itself.
    /// </summary>
    private readonly List<Account> rcptTo = [];
    /// <summary>
    /// Full remote addresses, either relayed or reached through ForwardTo.
    /// ConstructRemoteDeliveryItemsList groups them by domain at delivery time.
    /// </summary>
    private readonly List<string> remoteRcptTo = [];
    /// <summary>
    /// Mailbag recipients. RCPT TO only adds one while rcptTo is empty, and each one is queued on
    /// its own in DATA.
    /// </summary>
    private readonly List<MailbagRecipient> mailbagRcptTo = [];

    /// <summary>
    /// Authentication-Results fragments. These defaults stay in place unless the DKIM, SPF and
    /// DMARC checks in DATA overwrite them through ref and out arguments.
    /// </summary>
    private string spfResultForAuthResultHeader = "spf=none (no checking performed)";
    private string dkimResultForAuthResultHeader = "dkim=none (no checking performed)";
    /// <summary>
    /// An empty DMARC fragment makes InsertAuthResultHeader leave out the DMARC line.
    /// </summary>
    private string dmarcResultForAuthResultHeader = "";

    /// <summary>
    /// Hands the shared services to the base class and keeps only the SMTP-specific ones in fields.
    /// </summary>
    public SmtpProtocolProcessor(ILogger<IProtocolProcessor> logger,
        IConfiguration config,
        ConnectionList connections,
        IHelpers helpers,
        IAddressFilters addressFilters,
        IMailHandler mailHandler,
        IAutoLockout autoLockout,
        ISpamAssassin spamAssassin,
        IDomainKeys domainKeys,
        ISpfHandler spfHandler,
        IDMARCProcessor dmarcProcessor,
        IDKIMSigner dkimSigner,
        ICertificate certificate,
        IAccountList accountList,
        IAbuseIPDbSettings abSettings,
        IOptions options,
        IServices services,
        IMailbagsData mailbags,
        ISpamAssassinSettings saSettings,
        IOpenAISettings openAISettings,
        IAbuseIPDBHandler abuseIPDBHandler,
        IOpenAIProcessor openAIProcessor,
        IDeliveryStats deliveryStats,
        ILoginsLogHandler loginsLogHandler,
        IHubContext<MessageHub> hubContext,
        IAccountOptionsHandler accountOptionsHandler, IConnectionStats connectionStats) :
        base(logger, config, connections, helpers, addressFilters, mailHandler, autoLockout, certificate,
            accountList, abSettings, options, services, saSettings, openAISettings, abuseIPDBHandler, openAIProcessor, loginsLogHandler, hubContext, connectionStats)
    {
        // Execute uses this value for the connection-count limit and the success statistics.
        ProtocolType = ServerProtocols.Smtp;
        this.dkimSigner = dkimSigner;
        this.spamAssassin = spamAssassin;
        this.domainKeys = domainKeys;
        this.spfHandler = spfHandler;
        this.dmarcProcessor = dmarcProcessor;
        this.mailbags = mailbags;
        this.deliveryStats = deliveryStats;
        this.accountOptionsHandler = accountOptionsHandler;
    }

    protected static string PickAddress(string argument)
    {
        string retv = argument;
        int lab = retv.IndexOf('<');
        if (lab > -1)
        {
            retv = retv[lab..];
            int rab = retv.IndexOf('>');
            // A '<' without a following '>' raises SyntaxErrorException, which MAIL FROM and RCPT
            // TO turn into a 501 reply.
            if (rab == -1) throw new SyntaxErrorException("Unbalanced angle brackets");
            retv = retv[1..rab];
            return retv.Trim();
        }

        return retv.Trim();
    }

    /// <summary>
    /// Reads message lines straight from Reader until end of stream or a line holding only "." and
    /// removes the dot-stuffing. Unlike the int overload it has no size limit, joins lines with
    /// AppendLine, and passes the result through NormalizeText.
    /// </summary>
    protected string ReceiveDotEndString()
    {
        var msgBody = new StringBuilder();
        while (true)
        {
            var temp = Reader.ReadLine();

            if (temp == null || temp == ".") break;

            // A leading ".." means the client doubled a leading dot so it would not be read as the
            // terminator; one dot is dropped.
            if (temp.StartsWith(".."))
                temp = temp[1..];

            msgBody.AppendLine(temp);
        }

        return msgBody.ToString().NormalizeText();
    }

    /// <summary>
    /// Splits message text at the first empty line. That empty line and everything after it go to
    /// body, and lines before it go to headers.
    /// </summary>
    protected static void SplitMessage(string msgData, out List<string> headers, out List<string> body)
    {
        headers = [];
        body = [];

        using var sr = new StringReader(msgData);
        var inHeader = true;
        // Peek is checked before each ReadLine, so ReadLine never returns null inside the loop;
        // the "?? """ only satisfies the nullable type.
        while (sr.Peek() > -1)
        {
            var temp = sr.ReadLine();
            if (inHeader && string.IsNullOrEmpty(temp))
                inHeader = false;

            if (inHeader)
                headers.Add(temp ?? "");
            else
                body.Add(temp ?? "");
        }

        // With no empty line at all, every line counts as body and headers is left empty, so text
        // without a header block is not treated as headers.
        if (body.Count == 0)
        {
            foreach (string s in headers)
                body.Add(s);
            headers.Clear();
            return;
        }

        // Removes the separating empty line and any further leading blank lines. PreProcess writes
        // exactly one blank line back between headers and body.
        while (body.Count > 0 && body[0].Trim() == "")
            body.RemoveAt(0);
    }

    /// <summary>
    /// Counts header lines that start with "received:", ignoring case. Folded continuation lines do
    /// not match, so each Received header counts once. PreProcess uses the count to detect mail
    /// loops.
    /// </summary>
    protected static int CountReceivedHeaders(List<string> headers)
    {
        var count = 0;
        foreach (var headerItem in headers)
        {
            if (headerItem.StartsWith("received:",
                    StringComparison.CurrentCultureIgnoreCase))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Case-insensitive prefix test on each header line. PreProcess uses it to see whether "date:"
    /// or "message-id:" is already present.
    /// </summary>
    protected static bool AnyItemBeginsWith(List<string> headers, string itemName)
    {
        foreach (var headerItem in headers)
        {
            if (headerItem.StartsWith(itemName,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the trimmed remainder of the first line that starts with itemName, or "" when none
    /// matches. Example: "Message-ID: &lt;x@y&gt;" with "message-id:" gives "&lt;x@y&gt;". Only
    /// that one physical line is read, so folded continuation text is not included.
    /// </summary>
    protected static string GetHeaderValue(List<string> headers, string itemName)
    {
        foreach (var headerItem in headers)
        {
            if (headerItem.StartsWith(itemName,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                string temp = headerItem;
                temp = temp[itemName.Length..];
                return temp.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Builds the trace header that PreProcess puts first. It names the peer in brackets, the local
    /// host, the server name, ESMTP or SMTP with the HELO/EHLO argument, the TLS protocol and
    /// cipher when the stream is secure, and the local time in RFC 822 form after "; ".
    /// </summary>
    protected string MakeReceivedHeader()
    {
        var retv = new StringBuilder("Received: from [" + Peer +
                                     "] by " + helpers.GetLocalhost() + " (" + GenerateHeaderParameter(options.ServerName) + ") ");
        if (esmtp)
            retv.Append("with ESMTP (EHLO");
        else
            retv.Append("with SMTP (HELO");

        if (heloParameter != "")
            retv.Append(" " + heloParameter);

        if (IsSecure)
        {
            retv.Append(", ");
            retv.Append(string.Format("Protocol={0}, Cypher={1}",
                sslStream.SslProtocol, sslStream.CipherAlgorithm));
        }

        retv.Append("); ");
        retv.Append(MimeUtils.DateTimeToRfc822DateTime(DateTime.Now));
        return retv.ToString();
    }

    /// <summary>
    /// Builds an Authentication-Results header for the local host with the SPF, DKIM and optional
    /// DMARC fragments on indented lines, and inserts it as the last header of msgText.
    /// </summary>
    protected string InsertAuthResultHeader(string msgText)
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendFormat("Authentication-Results: " + helpers.GetLocalhost() + ";\r\n");
        sb.AppendLine("    " + spfResultForAuthResultHeader + ";");
        sb.AppendLine("    " + dkimResultForAuthResultHeader + ";");
        if (dmarcResultForAuthResultHeader != "")
            sb.AppendLine("    " + dmarcResultForAuthResultHeader);
        // After normalising, trailing semicolons are stripped so only the lines between the
        // fragments end with ';'.
        string header = sb.ToString().NormalizeText().Trim();
        while (header.EndsWith(';'))
        {
            header = header[..^1];
        }

        header += "\r\n";
        // sep + 2 points just past the CRLF that ends the last header line, so the new header
        // lands before the empty line that separates headers from body.
        int sep = msgText.IndexOf("\r\n\r\n");
        msgText = msgText.Insert(sep + 2, header);
        return msgText;
    }

    /// <summary>
    /// Finds the sender's domain from the header block. It scans until the first empty line or the
    /// end of the text. A Sender: header wins and stops the scan, and otherwise the first From:
    /// header is used.
    /// </summary>
    protected static string IdentifySenderDomain(string msgData)
    {
        string sender = "";
        string from = "";
        using (StringReader sr = new StringReader(msgData))
        {
            var endOfHeader = false;
            while (!endOfHeader)
            {
                var headerLine = sr.ReadLine();
                endOfHeader = string.IsNullOrEmpty(headerLine);
                if (!endOfHeader)
                {
                    if ((headerLine ?? "").StartsWith("sender:", StringComparison.CurrentCultureIgnoreCase))
                    {
                        sender = headerLine ?? "";
                        endOfHeader = true;
                    }
                    else if ((headerLine ?? "").StartsWith("from:", StringComparison.CurrentCultureIgnoreCase) &&
                             from == "")
                        from = headerLine ?? "";
                }
            }
        }

        if (sender != "")
        {
            // "sender:" is 7 characters, so the slice leaves only the address text.
            var email = new EmailAddress(sender[7..].Trim());
            if (email.Email != "")
                return StringUtils.PickDomain(email.Email).Trim();
            return "";
        }

        if (!string.IsNullOrEmpty(from))
        {
            // "from:" is 5 characters. A From header can list several addresses, and only the
            // first parsed one supplies the domain.
            var addresses = new EmailAddresses(from[5..].Trim());
            if (addresses.Count > 0)
                return StringUtils.PickDomain(addresses[0].Email).Trim();
            return "";
        }

        return "";
    }

    /// <summary>
    /// Blocks on the asynchronous spam check. When spam is found and AbuseIPDB reporting is
    /// enabled, it also reports the peer and waits for the reply, which is only logged.
    /// </summary>
    protected bool OpenAIDetectedSpam(string msgData)
    {
        try
        {
            if (openAIProcessor.IsSpam(msgData).Result)
            {
                logger.LogDebug("OpenAI detected spam");
                if (abSettings.Enable)
                {
                    logger.LogDebug("Reporting to AbuseIPDB: IP address {ipAddress} category {category}", Peer,
                        "11");
                    var response = abuseIPDBHandler.ReportAddress(Peer,
                        "11",
                        "Spam reported by OpenAI.")
                        .Result;
                    if (response != null)
                        logger.LogDebug("Reporting to AbuseIPDB was successful {response}", response.ToString());
                }

                return true;
            }

            logger.LogDebug("OpenAI did not detect spam");
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError("OpenAI error: {message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false at once when SpamAssassin is disabled. msgData is passed by ref, so the
    /// checker may replace the message text that DATA goes on to deliver.
    /// </summary>
    protected bool SpamAssassinDetectedSpam(ref string msgData)
    {
        if (!saSettings.Enable)
        {
            return false;
        }
        
        try
        {
            if (spamAssassin.IsSpam(ref msgData, out var response))
            {
                logger.LogDebug("Spamassassin detected spam: {score}", response);
                if (abSettings.Enable)
                {
                    logger.LogDebug("Reporting to AbuseIPDB: IP address {ipAddress} category {category}", Peer,
                        "11");
                    var report = abuseIPDBHandler.ReportAddress(Peer,
                            "11",
                            $"Spam reported by SpamAssassin. {response}")
                        .Result;
                    if (report != null)
                        logger.LogDebug("Reporting to AbuseIPDB was successful {response}", report.ToString());
                }

                return true;
            }
            else
            {
                logger.LogDebug("Spamassassin did not detect spam: score {score}", response);
                return false;
            }
        }
        catch (Exception ex)
        {
            logger.LogError("Spamassassin error: {message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Decodes an AUTH PLAIN blob: Base64, then ASCII, NUL characters trimmed at both ends, then
    /// split on NUL. Example: "\0user\0pass" trims to "user\0pass" and gives 2 parts, user "user"
    /// and password "pass". Three parts are accepted only when the first two match; any other shape
    /// gives empty strings, which then fail authentication.
    /// </summary>
    private static void GetAuthPlainUserNamePassword(string argument, out string userName, out string password)
    {
        var bytes = Convert.FromBase64String(argument);
        var temp = Encoding.ASCII.GetString(bytes).Trim('\0');
        var upDetails = temp.Split('\0');
        if (upDetails.Length == 3)
        {
            if (upDetails[0] == upDetails[1])
            {
                userName = upDetails[0];
                password = upDetails[2];
                return;
            }

            userName = "";
            password = "";
            return;
        }

        if (upDetails.Length == 2)
        {
            userName = upDetails[0];
            password = upDetails[1];
            return;
        }

        userName = "";
        password = "";
    }

    /// <summary>
    /// Looks for a "size=" argument, ignoring case, and returns its number. Example: "SIZE=1024"
    /// gives 1024. It returns -1 when there are fewer than two arguments, when no size= argument is
    /// present, or when the value is not a valid Int64.
    /// </summary>
    private static long GetSizeParameter(ServerCommand smtpCommand)
    {
        if (smtpCommand.Arguments.Count <= 1) return -1;
        foreach (var arg in smtpCommand.Arguments)
        {
            var temp = arg.ToLower().Trim();
            if (!temp.StartsWith("size=")) continue;
            try
            {
                temp = temp[5..];
                return Convert.ToInt64(temp);
            }
            catch
            {
                //  Invalid size parameter, will be ignored
                return -1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Reads the DATA payload through ReceiveLine(true), removes dot-stuffing and ends every line
    /// with CRLF. A closed connection (null) ends the message with what has arrived so far.
    /// </summary>
    private string ReceiveDotEndString(int maxAllowedMessageSize)
    {
        var msgBody = new StringBuilder();
        while (true)
        {
            var temp = ReceiveLine(true);

            if (temp == null)
                break;

            if (temp == ".") break;

            if (temp.StartsWith(".."))
                temp = temp[1..];

            msgBody.Append(temp + "\r\n");

            // A limit of zero or less disables the size check; Execute passes 0. Example: with a
            // limit of 1000, the line that brings the length to 1001 triggers the 552 reply and a
            // null result.
            if (maxAllowedMessageSize <= 0) continue;
            if (msgBody.Length <= maxAllowedMessageSize) continue;

            SendLine("552 Message size exceeds fixed maximum message size");
            logger.LogWarning(
                "Message size exceeds fixed maximum message size {size}",
                msgBody.Length);
            return null;
        }

        return msgBody.ToString();
    }

    /// <summary>
    /// After a local delivery, it sends each IMAP session that matches the account and folder an
    /// untagged "* N EXISTS" with the folder's current message count. It also asks the SignalR
    /// client registered for that account and folder, if any, to refresh.
    /// </summary>
    private void NotifyImapConnections(Account account, string folder)
    {
        try
        {
            var connectionsNotified = connectionList.GetMatchingImapProcessors(account, folder);
            logger.LogDebug("Found {count} matching imap connections",
                connectionsNotified.Count());
            foreach (ImapProtocolProcessor p in connectionsNotified)
            {
                logger.LogDebug("Sending status change to imap connection {id:6}", p.Id);
                p.ProcessStatusChange($"* {mailHandler.GetCountOfMessages(account, folder)} EXISTS");
            }

            var connectionId = MessageHub.GetConnectionIdForAccountAndFolder(account, folder);
            if (!string.IsNullOrEmpty(connectionId))
            {
                logger.LogDebug("Notifying via SignalR connection {connectionId}", connectionId);
                hubContext.Clients.Client(connectionId).SendAsync("RefreshMessages").Wait();
            }
        }
        catch (Exception ex)
        {
            logger.LogError("Error when notifying IMAP servers {message}", ex.Message);
        }
    }

    /// <summary>
    /// Groups remote recipients into queue items of at most five recipients for the same domain.
    /// Each item stores the local part in To plus the peer, the authenticated account id, the
    /// sender and the full message. Example: seven recipients at a.org and one at b.org give items
    /// of 5 and 2 for a.org and 1 for b.org.
    /// </summary>
    private List<RemoteDeliveryItem> ConstructRemoteDeliveryItemsList(string mailFrom, string msgData)
    {
        if (remoteRcptTo.Count == 0)
            return [];
        var retv = new List<RemoteDeliveryItem>();
        foreach (var item in remoteRcptTo)
        {
            var domain = StringUtils.PickDomain(item);
            // Addresses with no domain are skipped and get no queue item.
            if (domain == "") continue;
            var deliveryItem = retv.Find(i => ((i.TargetDomain == domain) && (i.To.Count < 5)));
            if ((deliveryItem == null) || (deliveryItem.To.Count >= 5))
            {
                deliveryItem = new RemoteDeliveryItem
                {
                    IPAddress = Peer,
                    AuthUser = Account?.Id,
                    From = mailFrom,
                    To = [StringUtils.PickUserName(item)],
                    TargetDomain = domain,
                    Data = msgData
                };
                retv.Add(deliveryItem);
                continue;
            }

            deliveryItem.To.Add(StringUtils.PickUserName(item));
        }

        return retv;
    }

    /// <summary>
    /// Runs the whole session. Before the greeting it rejects locked-out, AbuseIPDB-listed and
    /// banned peers and enforces the SMTP connection limit; each rejection sends a reply and then
    /// throws to end the connection. After that it handles one command per loop pass until QUIT or
    /// a lockout sets terminate.
    /// </summary>
    public override void Execute()
    {
        if (autoLockout.IsLocked(Peer, out DateTime lockExpires))
        {
            SendLine("500 Your IP address is locked out");
            logger.LogError("Attempt to connect from a locked out IP address {ipAddress}. Expires at {lockExpires}",
                Peer, lockExpires);
            throw new Exception("Connection from locked out address");
        }

        if (abSettings.Enable && abuseIPDBHandler.InAbuseIPDB(Peer).Result)
        {
            SendLine("550 You are not allowed to talk. Pleace leave");
            logger.LogError("IP {ipAddress} is listed in AbuseIPDB. Rejecting",
                Peer);
            throw new Exception("Connection from AbuseIPDB address");
        }

        if (IsBanned)
        {
            SendLine("500 Your IP address is locked out");
            logger.LogError("Attempt to connect from a banned IP address {ipAddress}",
                Peer);
            throw new Exception("Connection from banned address");
        }

        if (IsTrusted)
        {
            logger.LogInformation("Connection from trusted IP address {ipAddress}", Peer);
        }

        var allowed = services.Smtp.Limit;
        var current = connectionList.GetCount(ProtocolType);

        // A limit of 0 turns the check off. Otherwise the session is refused only when the current
        // count is strictly above the limit.
        if (allowed > 0 && current > allowed)
        {
            SendLine("500 Server busy, please try later");
            
            logger.LogWarning("SMTP server is busy: allowed {Allowed}, current {Current}",
                allowed, current);

            throw new Exception("Too many SMTP connections");
        }        
        
        var currentGreeting = GenerateGreeting(this.services.Smtp.Greeting);
        SendLine("220 " + currentGreeting);
        commandsReceived = 0;

        // The string "null" means no MAIL FROM has been accepted yet. RCPT TO and DATA check for
        // it before doing any work.
        string mailFrom = "null";
        spfResultForAuthResultHeader = "spf=none (no checking performed)";
        dkimResultForAuthResultHeader = "dkim=none (no checking performed)";
        dmarcResultForAuthResultHeader = "";

        rcptTo.Clear();
        remoteRcptTo.Clear();
        mailbagRcptTo.Clear();

        var terminate = false;

        // Cleared here so that EHLO advertises STARTTLS and STARTTLS is accepted while a
        // certificate exists.
        startTlsActive = false;

        while (!terminate)
        {
            var request = ReceiveLine(false);
            // A lost connection throws instead of leaving the loop quietly.
            if(request == null)
                throw new Exception("Connection was unexpectedly interrupted by remote host");
            commandsReceived++;
            ServerCommand smtpCommand = new(request, cultureInfo);
            // Commands are matched in the lower-cased form ServerCommand produces, such as
            // "mail_from:" and "auth_login".
            switch (smtpCommand.Command.ToLower(cultureInfo))
            {
                case "helo":
                    SendLine(string.Format("250 Welcome {0}, nice to meet you...", Peer));
                    if (smtpCommand.Arguments.Count > 0)
                        heloParameter = smtpCommand.Arguments[0];
                    break;
                case "ehlo":
                    // Lines starting "250-" continue the multiline EHLO reply, and the final "250
                    // HELP" without a hyphen ends it. Both AUTH syntaxes are advertised unless
                    // SMTP authentication is disabled.
                    SendLine(string.Format("250-Welcome {0}, nice to meet you...", Peer));
                    if (smtpCommand.Arguments.Count > 0)
                        heloParameter = smtpCommand.Arguments[0];
                    var authLoginLine = "250-AUTH=PLAIN LOGIN";
                    var authPlainLine = "250-AUTH PLAIN LOGIN";
                    if (!options.DisableSmtpAuth)
                    {
                        SendLine(authLoginLine);
                        SendLine(authPlainLine);
                    }
                    // STARTTLS is offered only when a certificate is configured and the channel is
                    // not yet encrypted.
                    if ((certificate.Cert != null) && !IsSecure && !startTlsActive)
                        SendLine("250-STARTTLS");
                    SendLine("250 HELP");
                    esmtp = true;
                    if (smtpCommand.Arguments.Count > 0)
                        heloParameter = smtpCommand.Arguments[0];
                    break;
                // When SMTP authentication is disabled, the when guard makes AUTH fall through to
                // the default case, which answers 502 and counts toward lockout. A Base64 user
                // name sent with the command is used directly; otherwise the user is prompted with
                // Base64 "Username:".
                case "auth_login" when !options.DisableSmtpAuth:
                    var userName = "";
                    var password = "";
                    if (smtpCommand.Arguments.Count > 0)
                    {
                        var temp = smtpCommand.Arguments[0];
                        if (!string.IsNullOrEmpty(temp))
                            userName = Encoding.ASCII.GetString(Convert.FromBase64String(temp));
                    }
                    else
                    {
                        SendLine("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Username:")));
                        var temp = ReceiveLine(false);
                        if (!string.IsNullOrEmpty(temp))
                            userName = Encoding.ASCII.GetString(Convert.FromBase64String(temp));
                    }

                    SendLine("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Password:")));
                    {
                        var temp = ReceiveLine(false);
                        if (!string.IsNullOrEmpty(temp))
                            password = Encoding.ASCII.GetString(Convert.FromBase64String(temp));
                    }

                    // Account stays set for the rest of the session. On success IsTrusted becomes
                    // true, which skips the spam and sender-authentication checks in DATA and
                    // allows relaying.
                    Account = accountList.AuthenticateAccount(userName, password);
                    if (Account != null)
                    {
                        SendLine("235 Authentication successful");
                        loginsLogHandler.AddLoginLogAsync(Account.Id, Peer, "SMTP").Wait();

                        logger.LogInformation(
                            "User {AccountId}/{GroupId} has been logged in as {UserName}. Marking as Trusted",
                            Account.Id, Account.ParentGroupId, userName);
                        IsTrusted = true;
                    }
                    else
                    {
                        SendLine("535 Authentication failed");
                        logger.LogInformation(
                            "Authentication failed {UserName}",
                            userName);
                        // A failed login counts toward auto-lockout. When HandleAutoLockout
                        // reports true, the session ends after this reply.
                        if (autoLockout.HandleAutoLockout(Peer, "18",
                                "Attempts to hack a password", true))
                            terminate = true;
                    }

                    break;
                case "auth_plain" when !options.DisableSmtpAuth:
                    string credentials;
                    // Without an initial response the client is prompted with 334, and the next
                    // line is taken as the Base64 credentials.
                    if (smtpCommand.Arguments.Count == 0)
                    {
                        SendLine("334 Go on...");
                        credentials = ReceiveLine(false);
                    }
                    else
                    {
                        credentials = smtpCommand.Arguments[0];
                    }

                    GetAuthPlainUserNamePassword(credentials, out userName, out password);
                    Account = accountList.AuthenticateAccount(userName, password);
                    if (Account != null)
                    {
                        SendLine("235 Authentication successful");
                        loginsLogHandler.AddLoginLogAsync(Account.Id, Peer, "SMTP").Wait();
                        logger.LogInformation(
                            "User {AccountId}/{GroupId} has been logged in as {UserName}. Marking as trusted",
                            Account.Id, Account.ParentGroupId, userName);
                        IsTrusted = true;
                    }
                    else
                    {
                        SendLine("535 Authentication failed");
                        logger.LogInformation(
                            "Authentication failed {UserName}",
                            userName);
                        if (autoLockout.HandleAutoLockout(Peer, "18",
                                "Attempts to hack a password", true))
                            terminate = true;
                    }

                    break;
                case "starttls":
                    // Refused when TLS was already started or no certificate exists. The 220 reply
                    // goes out on the plain channel before SwitchToSSL starts the handshake.
                    if (!(startTlsActive || (certificate.Cert == null)))
                    {
                        SendLine("220 Go ahead");
                        SwitchToSSL();
                    }
                    else
                    {
                        SendLine("501 Sorry, there appears to be a problem with starting TLS");
                    }

                    break;
                case "mail_from:":
                    // Secondary connections must authenticate before MAIL FROM, and are
                    // disconnected otherwise.
                    if (IsSecondary && (Account == null))
                    {
                        SendLine("530 Must authenticate first");
                        terminate = true;
                        break;
                    }

                    // A new mail transaction: the recipients of the previous one are not kept
                    rcptTo.Clear();
                    remoteRcptTo.Clear();
                    mailbagRcptTo.Clear();
                    if (smtpCommand.Arguments.Count > 0)
                    {
                        try
                        {
                            // If parsing fails, mailFrom keeps its earlier value while the
                            // recipient lists are already cleared. Both failure kinds count toward
                            // auto-lockout.
                            var argument = smtpCommand.Arguments[0];
                            mailFrom = PickAddress(argument);
                            SendLine(string.Format("250 Sender \"{0}\" OK...", mailFrom));
                        }
                        catch (SyntaxErrorException ex)
                        {
                            SendLine("501 Syntax Error: " + ex.Message);
                            autoLockout.HandleAutoLockout(Peer, "0",
                                "Attempts to hack a password", true);
                        }
                        catch (Exception ex)
                        {
                            SendLine("550 " + ex.Message);
                            autoLockout.HandleAutoLockout(Peer, "0",
                                "Attempts to hack a password", true);
                        }
                    }
                    else
                    {
                        SendLine("501 Invalid argument");
                    }

                    break;
                case "rcpt_to:":
                    // RCPT TO before a valid MAIL FROM is refused.
                    if (mailFrom == "null")
                    {
                        SendLine("502 Bad sequence of commands");
                        break;
                    }

                    var allowRelay = options.AllowRelay;
                    if (smtpCommand.Arguments.Count <= 0) break;
                    string toAddress;
                    try
                    {
                        toAddress = PickAddress(smtpCommand.Arguments[0]);
                    }
                    catch (SyntaxErrorException ex)
                    {
                        SendLine("501 Syntax Error: " + ex.Message);
                        break;
                    }
                    // Looks up an exact account first and then a catch-all account for the
                    // address.
                    var user = accountList.FindAccountByEmailAddress(toAddress) ?? accountList.FindCatchAllAccount(toAddress);
                    if (user != null)
                    {
                        // An account without ForwardTo receives the message itself. Otherwise the
                        // message goes to the forward target, which is resolved as a local account
                        // or queued as a remote address.
                        if (string.IsNullOrEmpty(user.ForwardTo))
                        {
                            rcptTo.Add(user);
                            logger.LogDebug("Local recipient {id} ", user.Id);
                        }
                        else
                        {
                            if (accountList.IsLocalAddress(user.ForwardTo))
                            {
                                var account = accountList.FindAccountByEmailAddress(user.ForwardTo) ?? accountList.FindCatchAllAccount(user.ForwardTo);
                                if (account == null)
                                {
                                    SendLine("551 Local user not found");
                                    break;
                                }
                                rcptTo.Add(account);
                                logger.LogDebug("Will be forwarding to local account {id}", account.Id);
                            }
                            else
                            {
                                remoteRcptTo.Add(user.ForwardTo);
                                logger.LogDebug("Will be forwarding to remote address {address}",
                                    user.ForwardTo);
                            }

                            // With KeepCopies the forwarding account also keeps its own copy.
                            if (user.KeepCopies)
                            {
                                rcptTo.Add(user);
                                logger.LogDebug("Copy will be delivered to local account {id}", user.Id);
                            }
                        }

                        SendLine("250 Recipient OK");
                    }
                    else
                    {
                        // The address belongs to a local domain but has no account. This counts
                        // toward lockout so that address probing can end the session.
                        if (accountList.IsLocalAddress(toAddress))
                        {
                            SendLine("551 Local user not found");
                            if (autoLockout.HandleAutoLockout(Peer, "18",
                                    "Attempts to hack a password", true))
                                terminate = true;
                        }
                        else if (mailbags.IsMailbagAddress(toAddress, out var mailbag))
                        {
                            logger.LogDebug("Mailbag recipient {address}", toAddress);
                            // A mailbag recipient is only accepted while no local recipient is
                            // collected.
                            if (rcptTo.Count > 0)
                            {
                                SendLine("500 One recipient at a time, please");
                                break;
                            }

                            if (!mailbags.UserValid(mailbag, toAddress))
                            {
                                SendLine("550 Invalid mailbag user");
                                if (autoLockout.HandleAutoLockout(Peer, "0",
                                        "Attempts to hack a password", true))
                                {
                                    terminate = true;
                                }
                                break;
                            }

                            // Mailbag mail is only taken while the mailbag's delivery server is
                            // down.
                            if (mailbags.DeliveryServerIsUp(mailbag))
                            {
                                SendLine("550 We don't deliver when the relay server is up");
                                break;
                            }

                            mailbagRcptTo.Add(new MailbagRecipient
                                { EmailAddress = toAddress, Mailbag = mailbag });
                            SendLine("250 Recipient OK");
                            logger.LogDebug("Mailbag recipient {address}", toAddress);
                        }
                        else if (!allowRelay)
                        {
                            SendLine("551 We don't relay");
                            if (autoLockout.HandleAutoLockout(Peer, "0",
                                    "Attempts to hack a password", true))
                                terminate = true;
                        }
                        else
                        {
                            //
                            //  Relay: Should we demand authentication?
                            //
                            if ((Account == null) && (!IsTrusted))
                            {
                                // Relaying needs an authenticated account or a trusted peer.
                                SendLine("551 Authentication required for relay");
                            }
                            else if ((Account == null) && IsSecondary && !IsTrusted)
                            {
                                SendLine("551 Authentication required for secondary connections");
                                if (autoLockout.HandleAutoLockout(Peer, "18",
                                        "Attempts to hack a password", true))
                                    terminate = true;
                            }
                            else
                            {
                                remoteRcptTo.Add(toAddress);
                                SendLine("250 Recipient OK");
                            }
                        }
                    }

                    break;
                case "data":
                {
                    // DATA needs a sender and at least one recipient of any of the three kinds.
                    if ((mailFrom == "null") || ((rcptTo.Count == 0) && (remoteRcptTo.Count == 0) &&
                                                 (mailbagRcptTo.Count == 0)))
                    {
                        SendLine("502 Incomplete envelope information.");
                        break;
                    }

                    SendLine("354 Enter mail, end with \".\" on a line by itself");
                    
                    // 0 turns off the size limit, so a null here only comes from a failed read.
                    var msgData = ReceiveDotEndString(0);

                    // The total is counted once per DATA attempt; each rejection below adds a
                    // failure as well.
                    deliveryStats.IncrementTotalAsync().Wait();

                    if (msgData == null)
                    {
                        deliveryStats.IncrementFailedAsync().Wait();
                        SendLine("554 Message not accepted for delivery");
                        break;
                    }

                    WriteToLog($"Received {msgData.Length} bytes");

                    // Rejects a body that is under 20 characters and is only the word QUIT once
                    // dots are removed, ignoring case.
                    if ((msgData.Length < 20) &&
                        (string.Compare(msgData.Trim().Replace(".", ""), "QUIT", true) == 0))
                    {
                        deliveryStats.IncrementFailedAsync().Wait();
                        SendLine("550 Message contains single word \"QUIT\". Rejecting.");
                        autoLockout.HandleAutoLockout(Peer, "15", "Invalid message body", true);
                        break;
                    }

                    if (msgData.Length == 0)
                    {
                        deliveryStats.IncrementFailedAsync().Wait();
                        SendLine("550 Blank messages are not accepted");
                        autoLockout.HandleAutoLockout(Peer, "15", "Invalid message body", true);
                        break;
                    }

                    var deliverIntoSpam = false;
                    // Spam checks run only when there are local recipients and the peer is not
                    // trusted. OpenAI is asked only when SpamAssassin did not flag the message.
                    if ((rcptTo.Count > 0) && (!IsTrusted))
                    {
                        if (SpamAssassinDetectedSpam(ref msgData))
                        {
                            // Reject ends DATA with 550. Quarantine sends local copies to the
                            // account's spam folder. Any other action still delivers to INBOX, but
                            // the hit still counts toward lockout.
                            if (saSettings.SpamAction == SpamAction.Reject)
                            {
                                deliveryStats.IncrementFailedAsync().Wait();
                                SendLine("550 SpamAssassin reported spam. Rejecting.");
                                break;
                            }
                            else if (saSettings.SpamAction == SpamAction.Quarantine)
                            {
                                deliverIntoSpam = true;                               
                            }

                            autoLockout.HandleAutoLockout(Peer, "18",
                                "Attempts to hack a password", false);
                        }
                        else if (OpenAIDetectedSpam(msgData))
                        {
                            if (openAISettings.SpamAction == SpamAction.Reject)
                            {
                                deliveryStats.IncrementFailedAsync().Wait();
                                SendLine("550 OpenAI reported spam. Rejecting.");
                                break;
                            }
                            else if (openAISettings.SpamAction == SpamAction.Quarantine)
                            {
                                deliverIntoSpam = true;                               
                            }
                            
                            autoLockout.HandleAutoLockout(Peer, "18",
                                "Attempts to hack a password", false);
                        }
                    }

                    var senderDomain = IdentifySenderDomain(msgData);

                    DKIMResult domainKeysResult;
                    SPFResult spfResult;
                    // The same condition as the spam checks. The results overwrite the header
                    // fragments, and a non-empty DMARC response is sent as the reply and the
                    // message is dropped.
                    if ((rcptTo.Count > 0) && (!IsTrusted))
                    {
                        domainKeysResult = domainKeys.CheckDomainKeysStatus(msgData,
                            senderDomain, ref dkimResultForAuthResultHeader);
                        spfResult = spfHandler.CheckSpfStatus(Peer,
                            senderDomain, mailFrom, ref spfResultForAuthResultHeader);
                        dmarcProcessor.CheckDMARC(spfResult, domainKeysResult, senderDomain,
                            out var dmarcResponse, out dmarcResultForAuthResultHeader);
                        if (dmarcResponse != "")
                        {
                            deliveryStats.IncrementFailedAsync().Wait();
                            SendLine(dmarcResponse);
                            break;
                        }
                    }
                    
                    // PreProcess throws when there are more than 100 Received headers. That
                    // exception is not caught in this case and ends Execute.
                    msgData = PreProcess(msgData, out var msgId);
                    // DKIM signing is done only for remote recipients, and it signs the already
                    // preprocessed text.
                    if(remoteRcptTo.Count > 0)
                        msgData = InsertDKIM(msgData, senderDomain);
                    // Local recipients always get the Authentication-Results header; mailbag
                    // recipients get it only from untrusted peers.
                    if (rcptTo.Count > 0 || (mailbagRcptTo.Count > 0 && !IsTrusted))
                        msgData = InsertAuthResultHeader(msgData);

                    //
                    //  Deliver to local recipients...
                    //
                    foreach (var r in rcptTo)
                    {
                        // Each local recipient's options decide the spam folder name, and all
                        // steps block until they finish.
                        var accountOptions = accountOptionsHandler.GetAccountOptionsAsync(r.Id).Result;
                        var deliverInto = (deliverIntoSpam) ? accountOptions.SpamFolder : "INBOX";
                        _ = mailHandler.DeliverMailToMailboxAsync(r, deliverInto, msgData, mailFrom)
                            .Result;
                        
                        deliveryStats.IncrementLocalAsync().Wait();

                        logger.LogInformation("The message has been delivered to local user {Id}",
                            r.Id);

                        NotifyImapConnections(r, deliverInto);
                    }

                    //
                    //  Deliver to remote targets...
                    //  (Append to delivery queues)
                    //
                    foreach (var item in ConstructRemoteDeliveryItemsList(mailFrom, msgData))
                    {
                        // Statistics count queue items here, not single recipients.
                        deliveryStats.IncrementRemoteAsync().Wait();
                        mailHandler.AppendToDeliveryQueueAsync(item).Wait();
                        logger.LogInformation(
                            "The message to {Count} recipients to domain {Domain} has been appended to delivery queue",
                            item.To.Count, item.TargetDomain);
                    }

                    foreach (var recipient in mailbagRcptTo)
                    {
                        deliveryStats.IncrementRemoteAsync().Wait();
                        mailHandler.AppendToMailbagDeliveryQueue(Peer, mailFrom, recipient, msgData);
                        logger.LogInformation(
                            "The message for mailbag {Address} has been appended to delivery queue",
                            recipient);
                    }

                    // The reported size is the length after the headers were added, so it differs
                    // from what the client sent.
                    SendLine(string.Format("250 Message accepted for delivery ({0} bytes)", msgData.Length));
                    connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();

                    // The transaction ends with its message; the next one starts again from MAIL FROM
                    mailFrom = "null";
                    rcptTo.Clear();
                    remoteRcptTo.Clear();
                    mailbagRcptTo.Clear();
                    spfResultForAuthResultHeader = "spf=none (no checking performed)";
                    dkimResultForAuthResultHeader = "dkim=none (no checking performed)";
                    dmarcResultForAuthResultHeader = "";
                    break;
                }
                case "noop":
                    SendLine("250 OK");
                    break;
                case "rset":
                    // Resets the transaction the same way a completed DATA does, while the login
                    // and TLS state are kept.
                    spfResultForAuthResultHeader = "spf=none (no checking performed)";
                    dkimResultForAuthResultHeader = "dkim=none (no checking performed)";
                    dmarcResultForAuthResultHeader = "";

                    mailFrom = "null";
                    rcptTo.Clear();
                    remoteRcptTo.Clear();
                    mailbagRcptTo.Clear();
                    SendLine("250 Reset state");
                    break;
                case "help":
                    SendLine("214-Welcome to " + GenerateGreeting(this.services.Smtp.Greeting));
                    SendLine("214-Following commands are supported:");
                    SendLine("214-HELO    EHLO   MAIL    RCPT   DATA");
                    SendLine("214-RSET    NOOP   AUTH-LOGIN     AUTH-PLAIN");
                    SendLine("214-STARTTLS       QUIT");
                    SendLine("214-To report bugs, send mail to support@mailserver.example");
                    SendLine("214 End of HELP");
                    break;
                // Sends the goodbye synchronously and pauses 200 ms before the loop ends.
                case "quit":
                    SendLineSync("221 Goodbye");
                    Thread.Sleep(200);
                    terminate = true;
                    break;
                default:
                    // Every unknown command counts toward auto-lockout.
                    SendLine("502 Unknown command");
                    autoLockout.HandleAutoLockout(Peer, "0",
                        "Attempts to hack a password", true);
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the text unchanged when it is empty, there are no remote recipients, the sender
    /// domain is unknown, or the domain has no enabled DKIM record. A signing error is logged and
    /// the unsigned text is sent.
    /// </summary>
    private string InsertDKIM(string msgData, string senderDomain)
    {
        logger.LogInformation("Inserting DKIM signature for domain {domain} {DataSize} {RemoteRcptTo}",
            senderDomain, msgData.Length, remoteRcptTo.Count);

        if (string.IsNullOrEmpty(msgData) || remoteRcptTo.Count == 0 || string.IsNullOrEmpty(senderDomain))
            return msgData;

        var dkim = accountList.FindDKIMByDomainNameAsync(senderDomain).Result;

        logger.LogInformation("DKIM for domain {domain} found: {Enable}", senderDomain, dkim?.Enable);

        string signedData;
        if ((dkim != null) && dkim.Enable)
        {
            try
            {
                signedData =
                    dkimSigner.InsertDKIMSignature(msgData, senderDomain, dkim);
            }
            catch (Exception ex)
            {
                logger.LogError("Error inserting DKIM signature {message}", ex.Message);
                signedData = msgData;
            }
        }
        else
        {
            return msgData;
        }

        return signedData;
    }

    /// <summary>
    /// Rebuilds the message: it checks for a Received loop, puts a new Received header first, adds
    /// Date and Message-ID when missing, then writes the headers, one blank line and the body, and
    /// normalises the text. Example: 101 Received headers exceed maxReceived, so it throws.
    /// </summary>
    private string PreProcess(string msgBody, out string msgId)
    {
        var maxReceived = 100;
        msgId = "";
        SplitMessage(msgBody, out var headers, out var body);
        var receivedCount = CountReceivedHeaders(headers);
        if (receivedCount > maxReceived)
            throw new Exception($"Too many \"RECEIVED\" headers (Over {maxReceived}). Loop suspected...");
        headers.Insert(0, MakeReceivedHeader());
        if (!AnyItemBeginsWith(headers, "date:"))
            headers.Add("Date: " + MimeUtils.DateTimeToRfc822DateTime(DateTime.Now));
        if (!AnyItemBeginsWith(headers, "message-id:"))
        {
            msgId = StringUtils.GenerateMessageId(helpers.GetLocalhost());
            headers.Add("Message-ID: " + msgId);
        }
        else
        {
            // An existing Message-ID is returned as found; a new one is generated only when the
            // header is missing.
            msgId = GetHeaderValue(headers, "message-id:");
        }

        StringBuilder processedMessage = new();
        foreach (var headerLine in headers)
        {
            // Empty header entries are skipped so that only the single blank line below separates
            // headers from body.
            if (headerLine != "")
                processedMessage.AppendLine(headerLine);
        }

        processedMessage.AppendLine();
        foreach (var bodyLine in body)
        {
            processedMessage.AppendLine(bodyLine);
        }

        return processedMessage.ToString().NormalizeText();
    }
}
