/*
 * Runs one SMTP session for the mailbag service, accepting mail for configured mailbag domains and
 * queuing it for MBDeliveryServer. Execute first rejects peers listed in AbuseIPDB (when enabled)
 * or locked out, then loops reading commands. Each envelope holds one sender and one recipient.
 * RCPT resolves the recipient's mailbag through IMailbagUtils and checks the user. It refuses the
 * recipient when the mailbag accepts only while its destination is down and a TCP probe in
 * CheckMailServer finds that destination answering. DATA runs the spam, DKIM, SPF and DMARC
 * checks, then PreProcess adds headers and the Authentication-Results header is inserted.
 * PutToOutbox then writes a queue row and an .eml file. Many refusals also feed autoLockout. The
 * mailFrom, rcptTo and mailbag fields carry the envelope between commands; RSET and an accepted
 * DATA clear them.
 */
using System.Data;
using System.Net.Sockets;
using System.Text;
using Argosoft.Internet;
using qualetro.data;
using qualetro.dkim;
using qualetro.dmarc;
using qualetro.spf;
using qualetro.utils;
using qualetro.abuseipdb;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    public class MBSmtpProtocolProcessor : SmtpProtocolProcessorBase
    {

        /// <summary>
        /// Assigned by RCPT and read by PutToOutbox for the destination server and port; null after
        /// greeting and RSET.
        /// </summary>
        private Mailbag mailbag;
        private readonly IMailbagUtils mailbagUtils;
        /// <summary>
        /// Empty means no accepted recipient; DATA requires it, and PreProcess writes it into the
        /// X-Mailbag-Recipient header.
        /// </summary>
        private string rcptTo = string.Empty;

        public MBSmtpProtocolProcessor(ILogger<IProtocolProcessor> logger,
                                        IConfiguration config,
                                        ConnectionList connectionList,
                                        IHelpers helpers,
                                        IAddressFilters addressFilters,
                                        IMailHandler mailHandler,
                                        IAutoLockout autoLockout,
                                        ISpamAssassin spamAssassin,
                                        IDomainKeys domainKeys,
                                        IMailbagUtils mailbagUtils,
                                        ISpfHandler spfHandler,
                                        IDMARCProcessor dmarcProcessor,
                                        ICertificate certificate,
                                        IAccountList accountList,
                                        ServerSettings serverSettings,
                                        IAbuseIPDBHandler abuseIPDBHandler)
        : base(logger, config, connectionList, helpers, addressFilters, mailHandler, autoLockout, spamAssassin, domainKeys, spfHandler, dmarcProcessor, certificate, accountList, serverSettings, abuseIPDBHandler)
        {
            // Also selects the configuration key for the HELP greeting,
            // "Services:Mailbag:Greeting".
            ProtocolType = ServerProtocols.Mailbag;
            this.mailbagUtils = mailbagUtils;
        }

        /// <summary>
        /// Pre-processes a message before delivery. Adds a Received header if none is found, adds a Message-ID header and a Date header if none is found and checks for excessive number of Received headers.
        /// </summary>
        /// <param name="msgBody">Input: the message body to be processed. Output: the pre-processed message body.</param>
        /// <param name="msgId">Output: the Message-ID for the message.</param>
        /// <returns></returns>
        /// <exception cref="Exception">Throws an exception if there are too many Received headers in the message (a sign of a loop).</exception>
        private string PreProcess(string msgBody, out string msgId)
        {
            // Loop guard: 100 existing Received headers still pass, 101 throw. The count is taken
            // before this server adds its own header.
            const int MAXHOPS = 100;
            msgId = ""; //initializes output variable
                        // Splits the message into list of headers and list of body lines
            SplitMessage(msgBody, out var headers, out var bodylines);
            if (CountReceivedHeaders(headers) > MAXHOPS)
            {
                throw new Exception($"Too many \"RECEIVED\" headers (Over {MAXHOPS}). Loop suspected...");
            }
            else
            {
                // Inserted at index 0 so the new Received header sits above all existing ones.
                headers.Insert(0, MakeReceivedHeader());
                if (!AnyItemBeginsWith(headers, "date:"))
                {
                    // Date uses the server's local time and is only added when the message has
                    // none.
                    headers.Add("Date: " + MimeUtils.DateTimeToRfc822DateTime(DateTime.Now));
                }
                if (!AnyItemBeginsWith(headers, "message-id:"))
                {
                    // The generated or existing Message-ID is returned through msgId; the DATA
                    // handler discards it.
                    msgId = StringUtils.GenerateMessageId(helpers.GetLocalhost());
                    headers.Add("Message-ID: " + msgId);
                }
                else
                {
                    msgId = GetHeaderValue(headers, "message-id:");
                }
                // Added on every pass, carrying the envelope recipient accepted at RCPT.
                headers.Add("X-Mailbag-Recipient: " + rcptTo);
                var outp = new StringBuilder();
                foreach (var hdr in headers)
                {
                    // Empty entries are dropped because a blank line inside the header block would
                    // end the headers early; the single blank line after the loop separates
                    // headers from body.
                    if (hdr != "")
                    {
                        outp.AppendLine(hdr);
                    }
                }
                outp.AppendLine();
                foreach (var line in bodylines)
                {
                    outp.AppendLine(line);
                }
                return StringUtils.NormalizeText(outp.ToString());
            }
        }

        public override void Execute()
        {
            // Don't go any further if peer is in AbuseIPDB, and AbuseIPDB is enabled
            if (serverSettings.AbuseIPDB.Enable && abuseIPDBHandler.InAbuseIPDB(this.Peer).Result)
            {
                SendLine("550 You are not allowed to talk. Pleace leave");
                logger.LogError("IP {ipAddress} is listed in AbuseIPDB. Rejecting", this.Peer);
                throw new Exception("Connection from AbuseIPDB address");
            }
            // Don't go any further if the peer's IP is locked out
            if (autoLockout.IsLocked(this.Peer, out DateTime lockExpires))
            {
                SendLine("500 Your IP address is locked out");
                logger.LogError("Attempt to connect from a locked out IP address {ipAddress}. Expires at {lockExpires}", this.Peer, lockExpires);
                throw new Exception("Connection from locked out address");
            }
            // The greeting is sent only after both rejection checks pass; either rejection sends a
            // reply and then throws, ending the session.
            SendLine("220 " + GenerateGreeting(serverSettings.Services.Mailbag.Greeting));
            commandsReceived = 0;
            rcptTo = string.Empty;
            // "null" until MAIL FROM gives a sender; the sequence checks below compare with it.
            mailFrom = "null";
            mailbag = null;
            // Defaults for the three Authentication-Results fragments, overwritten by the DKIM,
            // SPF and DMARC checks during DATA and restored by RSET.
            spfResultForAuthResultHeader = "spf=none (no checking performed);";
            dkimResultForAuthResultHeader = "dkim=none (no checking performed)";
            dmarcResultForAuthResultHeader = "";
            bool exitLoop = false;
            startTlsActive = false;
            do
            {
                // A null line means the peer disconnected; the exception ends Execute.
                string cmd = ReceiveLine() ?? throw new Exception("Connection was unexpectedly interrupted by remote host");
                commandsReceived += 1;
                ServerCommand serverCommand = new ServerCommand(cmd, cultureInfo);
                switch (serverCommand.Command.ToLower(cultureInfo))
                {
                    case "helo":
                        SendLine(string.Format("250 Welcome {0}, nice to meet you...", Peer));
                        if (serverCommand.Arguments.Count > 0)
                        {
                            heloParameter = serverCommand.Arguments[0];
                        }
                        break;
                    case "ehlo":
                        SendLine(string.Format("250-Welcome {0}, nice to meet you...", Peer));
                        if (serverCommand.Arguments.Count > 0)
                            heloParameter = serverCommand.Arguments[0];
                        // STARTTLS is advertised only with a configured certificate on a
                        // connection that is not already secure.
                        if ((certificate.Cert != null) && !IsSecure && !startTlsActive)
                        {
                            SendLine("250-STARTTLS");
                        }
                        SendLine("250 HELP");
                        esmtp = true;
                        if (serverCommand.Arguments.Count > 0)
                        {
                            heloParameter = serverCommand.Arguments[0];
                        }
                        break;
                    case "starttls":
                        if (!startTlsActive && (certificate.Cert != null))
                        {
                            // The 220 reply must go out before SwitchToSSL, because the client
                            // starts its handshake on receiving it.
                            SendLine("220 Go ahead");
                            SwitchToSSL();
                        }
                        else
                        {
                            // A refused STARTTLS also counts toward the peer's lockout.
                            SendLine("501 Sorry, there appears to be a problem with starting TLS");
                            autoLockout.HandleAutoLockout(this.Peer, "18", "Attempts to hack a password");
                        }
                        break;
                    case "mail_from:":
                        if (serverCommand.Arguments.Count > 0)
                        {
                            try
                            {
                                // A malformed address gives 501 without lockout; any other failure
                                // gives 550 and counts toward lockout. A repeated MAIL FROM
                                // replaces the sender but does not clear an accepted recipient.
                                mailFrom = PickAddress(serverCommand.Arguments[0]);
                                SendLine(string.Format("250 Sender \"{0}\" OK...", mailFrom));
                            }
                            catch (SyntaxErrorException e)
                            {
                                SendLine("501 Syntax Error: " + e.Message);
                            }
                            catch (Exception ex)
                            {
                                SendLine("550 " + ex.Message);
                                autoLockout.HandleAutoLockout(this.Peer, "18", "Attempts to hack a password");
                            }
                        }
                        else
                        {
                            SendLine("501 Invalid argument");
                            autoLockout.HandleAutoLockout(this.Peer, "18", "Attempts to hack a password");
                        }
                        break;
                    case "rcpt_to:":
                        // RCPT before a sender is refused without counting toward lockout.
                        if (mailFrom == "null")
                        {
                            SendLine("502 Bad sequence of commands");
                            break;
                        }
                        if (serverCommand.Arguments.Count > 0)
                        {
                            // One recipient per envelope: a second RCPT is refused until RSET
                            // or the accepted message clears the first.
                            if (!string.IsNullOrEmpty(rcptTo))
                            {
                                SendLine("500 One recipient at a time, please");
                                break;
                            }
                            string recipient;
                            try
                            {
                                recipient = PickAddress(serverCommand.Arguments[0]);
                            }
                            catch (SyntaxErrorException e)
                            {
                                SendLine("501 Syntax Error: " + e.Message);
                                break;
                            }
                            // Matches the recipient's domain, ignoring case, against each
                            // configured mailbag's Domains list; the first match wins, and null
                            // means the domain is missing or not served.
                            mailbag = mailbagUtils.FindMailbag(recipient);
                            if (mailbag is null)
                            {
                                SendLine("550 Invalid recipient. We don't serve the domain of " + recipient);
                                autoLockout.HandleAutoLockout(this.Peer, "18", "Attempts to hack a password");
                                break;
                            }
                            // Passes when the domain belongs to the mailbag and either the mailbag
                            // lists no ValidUsers or the local part matches one of them, ignoring
                            // case.
                            if (mailbagUtils.UserValid(mailbag, recipient))
                            {
                                // Probed only for a valid user; this can block for up to about
                                // five seconds on connect plus five on the banner. This refusal
                                // does not count toward lockout.
                                if (DeliveryServerIsUp(mailbag))
                                {
                                    SendLine("550 We don't deliver when the relay server is up");
                                    break;
                                }
                                // rcptTo is set only once every check passes; a refused recipient
                                // may leave mailbag assigned, but DATA is gated on rcptTo.
                                rcptTo = recipient;
                                SendLine("250 Recipient OK");
                            }
                            else
                            {
                                autoLockout.HandleAutoLockout(this.Peer, "18", "Attempts to hack a password");
                                SendLine("550 Invalid recipient. User not found at the domain of " + recipient);
                            }
                        }
                        else
                        {
                            autoLockout.HandleAutoLockout(this.Peer, "18", "Attempts to hack a password");
                            SendLine("501 Syntax Error");
                        }
                        break;
                    case "data":
                        if ((mailFrom == "null") || string.IsNullOrEmpty(rcptTo))
                        {
                            SendLine("502 Incomplete envelope information.");
                            break;
                        }
                        SendLine("354 Enter mail, end with \".\" on a line by itself");
                        var indata = ReceiveDotEndString();
                        WriteToLog(string.Format("Received {0} bytes", indata.Length));
                        // Catches a short body that is just the word QUIT: for example "QUIT.\r\n"
                        // is 7 characters, and trimming and removing dots gives "QUIT", which
                        // matches ignoring case.
                        if ((indata.Length < 20) && (string.Compare(indata.Trim().Replace(".", ""), "QUIT", true) == 0))
                        {
                            SendLine("550 Message contains single word \"QUIT\". Rejecting.");
                            autoLockout.HandleAutoLockout(this.Peer, "18", "Attempts to hack a password");
                            break;
                        }
                        // An empty body fails the QUIT comparison above and is rejected here
                        // instead.
                        if (indata.Length == 0)
                        {
                            SendLine("550 Blank messages are not accepted");
                            autoLockout.HandleAutoLockout(this.Peer, "18", "Attempts to hack a password");
                            break;
                        }
                        // indata is passed by ref, so later steps see whatever the SpamAssassin
                        // step leaves in it; detected spam is refused only when
                        // spamAssassin.Reject is set.
                        if (SpamAssassinDetectedSpam(ref indata) && spamAssassin.Reject)
                        {
                            SendLine("550 SpamAssassin reported spam. Rejecting.");
                            autoLockout.HandleAutoLockout(this.Peer, "18", "Attempts to hack a password");
                            break;
                        }
                        // The sender domain comes from the message content. DKIM uses the message;
                        // SPF uses the peer IP, that domain and the envelope sender. Both results
                        // feed DMARC, and each check writes its Authentication-Results fragment by
                        // ref.
                        var senderDomain = IdentifySenderDomain(indata);
                        var dkimResult = domainKeys.CheckDomainKeysStatus(indata, senderDomain, ref dkimResultForAuthResultHeader);
                        var spfResult = spfHandler.CheckSpfStatus(Peer, senderDomain, mailFrom, ref spfResultForAuthResultHeader);
                        //run DMARC checks & handle errors
                        dmarcProcessor.CheckDMARC(spfResult, dkimResult, senderDomain, out string dmarcError, out dmarcResultForAuthResultHeader);
                        // A non-empty dmarcError is sent to the client as the reply and the
                        // message is dropped, without counting toward lockout.
                        if (dmarcError != "")
                        {
                            SendLine(dmarcError);
                            break;
                        }
                        //preprocess the message
                        indata = PreProcess(indata, out string _);
                        indata = InsertAuthResultHeader(indata);
                        PutToOutbox(indata);
                        // The reported size is the length of the processed string, including the
                        // added headers.
                        SendLine(string.Format("250 Message accepted for delivery ({0} bytes)", indata.Length));
                        // The envelope ends with its message; the next one starts again from MAIL FROM.
                        mailFrom = "null";
                        rcptTo = string.Empty;
                        break;
                    case "noop":
                        SendLine("250 OK");
                        break;
                    case "rset":
                        // Clears the envelope and the authentication fragments, but not
                        // heloParameter, esmtp or TLS state.
                        mailFrom = "null";
                        rcptTo = string.Empty;
                        mailbag = null;
                        spfResultForAuthResultHeader = "spf=none (no checking performed);";
                        dkimResultForAuthResultHeader = "dkim=none (no checking performed)";
                        dmarcResultForAuthResultHeader = "";
                        SendLine("250 Reset state");
                        break;
                    case "help":
                        // This greeting is read from configuration by key, while the 220 greeting
                        // uses serverSettings.
                        SendLine("214 Welcome to " + GenerateGreeting(config.GetValue<string>($"Services:{ProtocolType}:Greeting")));
                        SendLine("214-Following commands are supported:");
                        SendLine("214-HELO    EHLO   MAIL    RCPT   DATA");
                        SendLine("214-RSET    NOOP   AUTH-LOGIN     AUTH-PLAIN");
                        SendLine("214-STARTTLS       QUIT");
                        SendLine("214-To report bugs, send mail to support@mailserver.example");
                        SendLine("214 End of HELP");
                        break;
                    case "quit":
                        SendLineSync("221 Goodbye");
                        System.Threading.Thread.Sleep(200); //wait a bit to ensure sending is completed
                        // Ending the loop lets Execute return normally, unlike the rejection
                        // paths, which throw.
                        exitLoop = true;
                        break;
                    default:
                        // Unknown commands are refused without counting toward lockout.
                        SendLine("502 Unknown command");
                        break;
                }

            }
            while (!exitLoop);
        }

        /// <summary>
        /// Checks to see if another mail server is up.  If the other mail server is up, this function returns true.  The presumption is that another mail server exists to do an
        /// upstream relay, so there is no need for this mailbag to queue messages if the other mail server is up.
        /// </summary>
        /// <param name="host">Host to Check (i.e., mail.example.com)</param>
        /// <param name="port">Port to check on (typically 25)</param>
        private async Task<bool> CheckMailServer(string host, int port)
        {
            logger.LogDebug($"Checking connection with server {{host}}:{{port}}", host, port);
            // Disposed in the outer finally on every path.
            var client = new TcpClient();
            try
            {
                var responseReceived = false;

                try
                {
                    // Cancels the five-second delay when the connect finishes first. A connect
                    // that fails also completes connectTask first; its error then surfaces from
                    // GetStream, since the client is not connected.
                    var cts = new CancellationTokenSource();
                    try
                    {
                        var connectTask = client.ConnectAsync(host, port);
                        // Wait for either the connect task or a delay of 5 seconds...
                        if (await Task.WhenAny(connectTask, Task.Delay(5000, cts.Token)) == connectTask)
                        {
                            // connectTask completed sooner; cancel the delay task
                            cts.Cancel();
                        }
                        else
                        {
                            // Throw timeout exception
                            throw new TimeoutException("Timed out when establishing connection.");
                        }
                    }
                    finally
                    {
                        cts.Dispose();
                    }

                    var stream = client.GetStream();
                    // The banner read is bounded to five seconds by WaitAsync; a timeout lands in
                    // the catch with responseReceived still false.
                    var response = await GetServerResponseAsync(stream).WaitAsync(TimeSpan.FromSeconds(5));
                    logger.LogDebug($"Received: {{str}}", response);
                    // From here on the server counts as up: any later failure during the QUIT
                    // exchange still returns true.
                    responseReceived = true;
                    logger.LogDebug($"Sending QUIT");
                    // Send QUIT so that the server returns a response and terminates the session
                    await SendClientCommandAsync(stream, "QUIT");
                    // This second read has no WaitAsync bound; it waits for the QUIT reply or for
                    // the server to close the connection.
                    response = await GetServerResponseAsync(stream);
                    logger.LogDebug($"Received: {{str}}", response);

                    client.Close();
                    logger.LogDebug($"Server {{host}}:{{port}} is online", host, port);
                    return true; // Successfully connected and got the banner
                }
                catch (Exception e)
                {
                    logger.LogError("There was an error {error}", StringUtils.GetExtendedExceptionMessage(e));
                    if (responseReceived)
                    {
                        logger.LogError($"But returning a positive result, because response was received");
                        return true;
                    }
                    else
                    {
                        logger.LogError("Response was not received.  Returning negative result");
                        return false; // Connection failed or something went wrong
                    }
                }
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Returns true if the mailbag accepts mail only while its destination server is down and that server is currently online (i.e., CheckMailServer returns true).
        /// </summary>
        /// <param name="mailbag">Mailbag identifying the project of concern, including its upstream server and port.</param>
        private bool DeliveryServerIsUp(Mailbag mailbag) => (mailbag.AcceptOnlyIfDown && CheckMailServer(mailbag.DestinationServer, mailbag.DestinationPort).Result);
        private void PutToOutbox(string msgData)
        {
            // DATA reaches this call only with rcptTo set, and RCPT sets rcptTo only after a
            // mailbag was found.
            if (mailbag is null)
            {
                throw new Exception("Cound not find mailbag");
            }
            // Files go under an "outbox/" folder inside Storage:Data, or inside "data/" when that
            // setting is absent; each is named with a GUID in "n" format (32 hex digits, no
            // hyphens) plus ".eml".
            var path = Path.Combine(StringUtils.NormalizePath(config.GetValue<string>("Storage:Data") ?? "data/", false), "outbox/");
            var uidl = Guid.NewGuid().ToString("n");
            var fileName = Path.Combine(path, uidl + ".eml");
            // Opens a connection for this one message, separate from the one injected into
            // MBDeliveryServer, and closes it in the finally.
            var conn = new SqliteConnection(config.GetConnectionString("DbConn"));
            conn.Open();
            try
            {
                using (var command = conn.CreateCommand())
                {
                    // New rows start with Attempts 0; Created is local time and sets the order in
                    // which the delivery server processes rows.
                    command.CommandText = @"INSERT INTO mbdeliveryqueue (Created,MailFrom,RcptTo,FileName,Server,Port,Attempts) 
VALUES (@Created,@MailFrom,@RcptTo,@FileName,@Server,@Port,0)";
                    command.Parameters.AddWithValue("@Created", DateTime.Now);
                    command.Parameters.AddWithValue("@MailFrom", mailFrom);
                    command.Parameters.AddWithValue("@RcptTo", rcptTo);
                    command.Parameters.AddWithValue("@FileName", fileName);
                    command.Parameters.AddWithValue("@Server", mailbag.DestinationServer);
                    command.Parameters.AddWithValue("@Port", mailbag.DestinationPort);
                    command.ExecuteNonQuery();
                }
                // The file path written here is the one stored in the row, which the delivery
                // server reads and later deletes.
                File.WriteAllText(fileName, StringUtils.NormalizeText(msgData));
                logger.LogInformation("Message with UIDL {uidl} has been saved", uidl);
            }
            finally
            {
                conn.Close();
            }
        }

        internal static async Task<string> GetServerResponseAsync(Stream stream)
        {
            // A single read of at most 1024 bytes: a reply split across packets returns only its
            // first part, and a closed stream gives an empty string.
            var buffer = new byte[1024];
            // Read the response
            var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, bytesRead).Trim();
        }

        internal static async Task SendClientCommandAsync(Stream stream, string str)
        {
            // Send the command
            await stream.WriteAsync(Encoding.UTF8.GetBytes(str + "\r\n"));
            await stream.FlushAsync();
        }
    }
}
