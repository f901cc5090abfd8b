/*
 * Serves one POP3 session. Execute refuses banned, locked-out or over-limit peers and sends the
 * greeting. It then loops: it reads a command line, dispatches on its lower-cased keyword and
 * replies, until QUIT or an auto-lockout sets close or an exception ends the session. USER with
 * PASS, or AUTH PLAIN, sets Account and loads popItems once; LIST, UIDL, TOP, RETR and DELE then
 * address messages by 1-based position in that list. DELE only flags an item, RSET clears the
 * flags, and QUIT hands the flagged items to the mail handler for purging.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using qualetro.data;
using qualetro.net;
using qualetro.utils;
using qualetro.abuseipdb;
using Microsoft.AspNetCore.SignalR;
using qualetro.openai;

namespace qualetro.services
{
    public class PopProtocolProcessor : ProtocolProcessorBase
    {
        #region Private variables
        /// <summary>
        /// The mailbox snapshot taken at login; it is null before login. Message number n means
        /// popItems[n - 1], and the list is never re-read, so mail that arrives later is not seen
        /// in this session.
        /// </summary>
        private List<IPopItem> popItems;
        #endregion

        #region Constructors
        public PopProtocolProcessor(
            ILogger<IProtocolProcessor> logger,
            IConfiguration config,
            ConnectionList connectionList,
            IHelpers helpers,
            IAddressFilters addressFilters,
            IMailHandler mailHandler,
            IAutoLockout autoLockout,
            ICertificate certificate,
            IAccountList accountList,
            IServices services,
            ISpamAssassinSettings saSettings,
            IOpenAISettings openAISettings,
            IAbuseIPDbSettings abSettings,
            IOptions options,
            IAbuseIPDBHandler abuseIPDBHandler,
            IOpenAIProcessor openAIProcessor,
            ILoginsLogHandler loginsLogHandler,
            IHubContext<MessageHub> hubContext,
            IConnectionStats connectionStats
            )
            : base(logger, config, connectionList, helpers, addressFilters, mailHandler, autoLockout, certificate, accountList, abSettings, options, services, saSettings, openAISettings, abuseIPDBHandler, openAIProcessor, loginsLogHandler, hubContext, connectionStats)
        {
            // Connection limits and the success statistics are both counted under this protocol
            // value.
            ProtocolType = ServerProtocols.Pop;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sends the headers, the blank line after them and up to linesCount lines of the body;
        /// a shorter file ends early.
        /// </summary>
        private void SendTopNLines(string uidl, int linesCount)
        {
            // Assuming message is in INBOX

            var fileName = helpers.GenerateEmailFileName(Account, uidl, "INBOX");

            // Counts body lines only. The header lines and the blank line that ends them are not
            // counted.
            var lineNo = 0;
            var inHeaders = true;
            var result = new StringBuilder();
            using (var reader = new StreamReader(fileName))
            {
                // Worked example with linesCount 2, three header lines, a blank line and five body
                // lines. The three headers are read while inHeaders stays true. The blank line is
                // appended and turns inHeaders false. Two body lines raise lineNo to 2 and the
                // loop stops after six lines. A linesCount of 0 or less sends only the headers and
                // the blank line.
                while ((inHeaders || lineNo < linesCount) && !reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    result.AppendLine(line);
                    // ReadLine drops each line's own ending, so an empty string marks the
                    // header/body separator whether the file uses CRLF or LF.
                    if (inHeaders) inHeaders = line != ""; else lineNo++;
                }
            }

            // Lines are joined with Environment.NewLine by AppendLine, then passed through
            // NormalizeText and byte-stuffed before being encoded.
            var buffer = Encoding.UTF8.GetBytes(result.ToString().NormalizeText().Replace("\r\n.", "\r\n.."));

            WriteToLog($"Sending {buffer.Length} bytes");
            // Written to the base stream as raw bytes. The caller sends "+OK" before and the
            // terminating "." after.
            Writer.BaseStream.Write(buffer, 0, buffer.Length);
        }

        private void SendMessageBody(string uidl)
        {
            var fileName = helpers.GenerateEmailFileName(Account, uidl, "INBOX");

            var bytes = File.ReadAllBytes(fileName);
            var mailString = Encoding.UTF8.GetString(bytes);
            // Bare LF is turned into CRLF only when the file holds no CRLF at all; for example
            // "a\nb" becomes "a\r\nb". A file that already mixes both is left as it is.
            if (!mailString.Contains("\r\n"))
            {
                mailString = mailString.Replace("\n", "\r\n");
            }
            // Byte-stuffs every line that starts with a dot, so the client does not read a
            // single dot as the terminator and strips the added dot again.
            mailString = mailString.Replace("\r\n.", "\r\n..");
            var contents = Encoding.UTF8.GetBytes(mailString);
            SendLine("+OK");
            WriteToLog($"Sending {contents.Length} bytes...");
            // The raw write adds no line ending of its own, so the next line decides whether a
            // CRLF must come before the terminating dot. An empty message sends just "." right
            // after the "+OK" line.
            Writer.BaseStream.Write(contents, 0, contents.Length);
            // A message that does not end with CRLF gets one, so this dot is on a line of its own.
            SendLine(mailString.Length == 0 || mailString.EndsWith("\r\n") ? "." : "\r\n.");
        }

        private void PurgeMessages(List<IPopItem> popItems)
        {
            // Returns on the first flagged item found, so a long mailbox with an early deletion is
            // not scanned to the end.
            bool PurgeNeeded()
            {
                foreach (var popItem in popItems)
                {
                    if (popItem.Deleted)
                    {
                        return true;
                    }
                }
                return false;
            }

            // popItems is null when QUIT comes before login, so this check also keeps
            // PurgePopMessages from being reached without an Account.
            if (popItems == null || popItems.Count == 0 || !PurgeNeeded())
            {
                logger.LogInformation("Nothing to purge");
                return;
            }

            // The mail handler gets the whole list, flagged and unflagged items alike, and returns
            // how many it purged.
            var count = mailHandler.PurgePopMessages(Account, popItems);

            logger.LogInformation("{Count} messages have been purged", count);
        }

        public override void Execute()
        {
            // Holds the name from USER across loop iterations until PASS uses it. An empty string
            // means no USER yet, and a second USER replaces the first.
            var username = "";

            #region Check Lockout and Trusted Hosts
            // Test if the peer should be banned
            if (IsBanned)
            {
                SendLine("-ERR Your IP address is locked out");
                logger.LogError("Attempt to connect from a banned IP address {ipAddress}", Peer);
                // Throwing after the reply ends the session before the greeting is sent.
                throw new Exception("Connection from banned address");
            }

            // Test if the peer should be locked away
            if (autoLockout.IsLocked(Peer, out DateTime lockExpires))
            {
                SendLine("-ERR Your IP address is locked out");
                logger.LogError("Attempt to connect from a locked out IP address {ipAddress}. Expires at {lockExpires}", Peer, lockExpires);
                throw new Exception("Connection from locked out address");
            }

            // Log if host trusted
            if (IsTrusted)
            {
                logger.LogInformation("Connection from trusted IP address {ipAddress}", Peer);
            }
            #endregion

            // A limit of zero or less means unlimited. The count includes this connection.
            var concurrentConnectionLimit = services.Pop.Limit;
            if (concurrentConnectionLimit > 0)
            {
                // Worked example with a limit of 5: a count of 5 passes, while a count of 6 gets
                // the busy reply and ends the session.
                if (connectionList.GetCount(ProtocolType) > concurrentConnectionLimit)

                {
                    SendLine("-ERR Server busy, please try later");
                    logger.LogWarning("POP server is busy: allowed {Allowed}, current {Current}", concurrentConnectionLimit, connectionList.GetCount(ProtocolType));
                    throw new Exception("Too many POP3 connections");
                }
            }
            SendLine("+OK " + GenerateGreeting(services.Pop.Greeting));
            bool close = false;
            // Reset at session start. CAPA and STLS read it to decide whether STARTTLS may be
            // offered or accepted.
            startTlsActive = false;
            do
            {
                // A null line means the peer has gone. The throw leaves the loop without purging,
                // so flagged messages stay in the mailbox.
                var commandLine = ReceiveLine(false) ?? throw new Exception("Connection was unexpectedly interrupted by remote host");
                if (commandLine.StartsWith("auth plain", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Joins the two words into one keyword so ServerCommand sees a single command,
                    // with the rest of the line as its arguments. For example, "AUTH PLAIN
                    // dGVzdA==" becomes "auth_plain dGVzdA==". The prefix test ignores case, so
                    // "Auth Plain" is rewritten too.
                    commandLine = "auth_plain" + commandLine.Substring(10, commandLine.Length - 10);
                }
                // Counts every line read, including unknown and failed commands.
                commandsReceived++;

                #region Parse received command
                var command = new ServerCommand(commandLine, cultureInfo);
                // Lower-cased with the session culture, so every case label below is written in
                // lower case.
                var commandIdentifier = command.Command.ToLower(cultureInfo);

                switch (commandIdentifier)
                {
                    case "capa":
                        SendLine("+OK Capability list follows");
                        SendLine("USER");
                        SendLine("SASL PLAIN");
                        SendLine("TOP");
                        SendLine("UIDL");
                        // STLS is advertised only when a certificate is loaded and the connection
                        // is plain. The same conditions are checked again when STLS is actually
                        // sent.
                        if ((certificate.Cert != null) && (!IsSecure) && (!startTlsActive))
                        {
                            SendLine("STLS"); // don't allow STLS on a secure connection
                        }
                        SendLine(".");
                        break;

                    #region STLS
                    case "stls":
                        if ((!startTlsActive) && (certificate.Cert != null))
                        {
                            if (IsSecure)
                            {
                                SendLine("-ERR Not supported in secure mode");
                                break;
                            }
                            SendLine("+OK Begin TLS negotiation now");
                            // After the switch the same loop keeps reading commands, now over the
                            // encrypted stream.
                            SwitchToSSL();
                        }
                        else
                        {
                            SendLine("-ERR Not supported");
                        }

                        break;
                    #endregion


                    #region AUTH PLAIN
                    case "auth_plain":
                        if (Account != null)
                        {
                            SendLine("-ERR Already authenticated");
                            break;
                        }
                        string param = null;
                        // With no argument, the client gets a "+ " continuation and sends the
                        // credentials on the next line. One argument carries them inline. Two or
                        // more leave param null, which gives "-ERR Invalid parameters".
                        if (command.Arguments.Count == 0)
                        {
                            SendLine("+ ");

                            param = ReceiveLine(false);
                        }
                        else if (command.Arguments.Count == 1)
                        {
                            param = command.Arguments[0];
                        }
                        if (param != null)
                        {

                            // Malformed base64 throws FormatException, which no code in this case
                            // catches, so it leaves Execute and ends the session.
                            var buf = Convert.FromBase64String(param);
                            // Leading and trailing NULs are trimmed before splitting. For example,
                            // "\0bob\0secret" becomes ["bob", "secret"], which takes the two-part
                            // branch, and "bob\0bob\0secret" gives three parts with matching first
                            // two.
                            var auth = Encoding.ASCII.GetString(buf).Trim('\0').Split((char)0);

                            var usr = "";
                            var pwd = "";
                            // Three parts whose first two differ, or any other count, match
                            // neither branch. usr and pwd then stay empty, and those empty strings
                            // are passed to AuthenticateAccount.
                            if ((auth.Length == 3) && (auth[0] == auth[1]))
                            {
                                usr = auth[0];
                                pwd = auth[2];
                            }
                            else if (auth.Length == 2)
                            {
                                usr = auth[0];
                                pwd = auth[1];
                            }
                            Account = accountList.AuthenticateAccount(usr, pwd);
                            if (Account != null)
                            {
                                // Execute is synchronous, so the login log write and the
                                // statistics update are blocked on before the session goes on.
                                loginsLogHandler.AddLoginLogAsync(Account.Id, Peer, "POP3").Wait();
                                SendLine("+OK Mailbox ready");
                                connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                                // Prefetch POP items
                                popItems = mailHandler.RetrievePopItems(Account);
                                logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}. Mailbox contains {Count} messages", Account.Id, Account.ParentGroupId, usr, popItems.Count);
                            }
                            else
                            {
                                SendLine("-ERR LOGIN failed");

                                // Auto Lockout
                                if (autoLockout.HandleAutoLockout(Peer, "18", "Attempts to hack a password", true))
                                {
                                    close = true;
                                }
                            }
                        }
                        else
                        {
                            SendLine("-ERR Invalid parameters");
                        }

                        break;
                    #endregion

                    #region USER
                    case "user":
                        if (Account != null)
                        {
                            SendLine("-ERR Already authenticated");
                            break;
                        }

                        if (command.Arguments.Count == 0)
                        {
                            SendLine("-ERR Invalid parameters");
                            break;
                        }

                        // Only the name is stored; it is checked only when PASS calls
                        // AuthenticateAccount.
                        username = command.Arguments[0];
                        SendLine("+OK Send password...");

                        break;
                    #endregion

                    #region PASS
                    case "pass":
                        if (Account != null)
                        {
                            SendLine("-ERR Already authenticated");
                            break;
                        }

                        if (command.Arguments.Count == 0)
                        {
                            SendLine("-ERR Invalid parameters");
                            break;
                        }

                        // PASS without a preceding USER counts toward auto-lockout in the same way
                        // as a wrong password.
                        if (username == "")
                        {
                            SendLine("-ERR Send User Name first");

                            // Auto Lockout
                            if (autoLockout.HandleAutoLockout(Peer, "18", "Attempts to hack a password", true))
                            {
                                close = true;
                            }
                            break;
                        }

                        // The rest of the line after "PASS ", so a password may contain spaces.
                        var password = commandLine[5..];

                        // username is not cleared on failure, so the client may retry PASS without
                        // sending USER again.
                        Account = accountList.AuthenticateAccount(username, password);
                        if (Account != null)
                        {
                            loginsLogHandler.AddLoginLogAsync(Account.Id, Peer, "POP3").Wait();
                            SendLine("+OK Mailbox ready");
                            connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                            // Prefetch POP items
                            popItems = mailHandler.RetrievePopItems(Account);
                            logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}. Mailbox contains {Count} messages", Account.Id, Account.ParentGroupId, username, popItems.Count);
                        }
                        else
                        {
                            SendLine("-ERR Invalid credentials");

                            // Auto Lockout
                            if (autoLockout.HandleAutoLockout(Peer, "18", "Attempts to hack a password", true))
                            {
                                close = true;
                            }
                        }

                        break;
                    #endregion

                    #region STAT
                    case "stat":
                        if (Account == null)
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        else
                        {
                            // Sums the sizes of all items, including those flagged by DELE. For
                            // example, messages of 100 and 250 octets give "+OK 2 350".
                            var size = 0;
                            if (popItems != null)
                            {
                                foreach (var popItem in popItems)
                                {
                                    size += popItem.Size;
                                }
                                SendLine(string.Format("+OK {0} {1}", popItems.Count, size));
                            }
                            else
                            {
                                SendLine("+OK 0 0");
                            }
                        }
                        break;

                    #endregion

                    #region LIST
                    case "list":
                        if (Account == null)
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        else if (command.Arguments.Count == 0)
                        {
                            SendLine("+OK");

                            // Positions are 1-based and flagged messages are still listed, so
                            // numbering stays stable for the whole session.
                            for (var i = 0; i < popItems.Count; i++)
                            {
                                SendLine($"{i + 1} {popItems[i].Size}");
                            }
                            SendLine(".");
                        }
                        else
                        {
                            try
                            {
                                // A non-numeric argument throws and is caught as invalid
                                // parameters. "0" or a number past the end gives the out-of-range
                                // reply.
                                var index = Convert.ToInt32(command.Arguments[0]);
                                if ((index > 0) && (index <= popItems.Count))
                                {
                                    SendLine($"+OK {index} {popItems[index - 1].Size}");
                                }
                                else
                                {
                                    SendLine("-ERR Parameter out of range");
                                }
                            }
                            catch
                            {
                                SendLine("-ERR Invalid parameters");
                            }
                        }

                        break;
                    #endregion

                    #region UIDL
                    case "uidl":
                        if (Account == null)
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        else if (command.Arguments.Count == 0)
                        {
                            SendLine("+OK");

                            // Same numbering as LIST, but each line carries the item's UIDL
                            // instead of its size.
                            for (var i = 0; i < popItems.Count; i++)
                            {
                                SendLine($"{i + 1} {popItems[i].UIDL}");
                            }
                            SendLine(".");
                        }
                        else
                        {
                            try
                            {
                                var index = Convert.ToInt32(command.Arguments[0]);
                                if ((index > 0) && (index <= popItems.Count))
                                {
                                    SendLine($"+OK {index} {popItems[index - 1].UIDL}");
                                }
                                else
                                {
                                    SendLine("-ERR Parameter out of range");
                                }
                            }
                            catch
                            {
                                SendLine("-ERR Invalid parameters");
                            }

                        }
                        break;
                    #endregion

                    #region TOP
                    case "top":
                        if (Account == null)
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        else if (command.Arguments.Count == 2)
                        {
                            try
                            {
                                // Needs exactly two arguments, the message number and the line
                                // count. "TOP 1 0" sends only the headers and the blank line of
                                // message 1.
                                var messageNo = Convert.ToInt32(command.Arguments[0]);
                                if ((messageNo < 1) || (messageNo > popItems.Count))
                                {
                                    SendLine($"-ERR Message no {messageNo} does not exist");
                                }
                                else
                                {
                                    var count = Convert.ToInt32(command.Arguments[1]);
                                    SendLine("+OK");
                                    SendTopNLines(popItems[messageNo - 1].UIDL, count);
                                    SendLine(".");
                                }
                            }
                            catch
                            {
                                SendLine("-ERR Invalid parameters");
                            }
                        }
                        else
                        {
                            SendLine("-ERR Invalid parameters");
                        }

                        break;
                    #endregion

                    #region RSET
                    case "rset":
                        if (Account == null)
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        else
                        {
                            var octets = 0;
                            // Clears every deletion flag and reports the full mailbox, so after
                            // RSET the STAT and LIST figures match the state at login.
                            foreach (IPopItem popItem in popItems)
                            {
                                if (popItem.Deleted)
                                {
                                    popItem.Deleted = false;
                                }
                                octets += popItem.Size;
                            }
                            SendLine($"+OK Mailbox has {popItems.Count} messages ({octets} octets)");
                        }
                        break;
                    #endregion

                    #region RETR
                    case "retr":
                        if (Account == null)
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        else if (command.Arguments.Count == 1)
                        {
                            try
                            {
                                // The number is checked against the login snapshot. An error
                                // raised inside SendMessageBody lands in the catch below with its
                                // message in the reply.
                                var messageNo = Convert.ToInt32(command.Arguments[0]);

                                if ((messageNo < 1) || (messageNo > popItems.Count))
                                {
                                    SendLine($"-ERR Message no {messageNo} does not exist");
                                }
                                else
                                {
                                    var folder = helpers.GenerateFolderName(Account, "INBOX", true);

                                    SendMessageBody(popItems[messageNo - 1].UIDL);
                                    // The message is marked as seen by its UIDL, and only after
                                    // SendMessageBody has returned.
                                    mailHandler.SetSeenFlag(popItems[messageNo - 1].UIDL);
                                }
                            }
                            catch (Exception ex)
                            {
                                SendLine($"-ERR Invalid parameters ({ex.Message})");
                            }

                        }
                        else
                        {
                            SendLine("-ERR Invalid parameters");
                        }
                        break;
                    #endregion

                    #region NOOP
                    // Accepted before login as well as after.
                    case "noop":
                        SendLine("+OK");
                        break;
                    #endregion

                    #region DELE
                    case "dele":
                        if (Account == null)
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        else if (command.Arguments.Count == 1)
                        {
                            try
                            {
                                var messageNo = Convert.ToInt32(command.Arguments[0]);
                                if ((messageNo < 1) || (messageNo > popItems.Count))
                                {
                                    SendLine($"-ERR Message no {messageNo} does not exist");
                                }
                                else
                                {
                                    // Only flags the item. Numbering is unchanged, RSET can undo
                                    // it, and nothing is removed until QUIT. Sending DELE for the
                                    // same number again just flags it again and replies +OK.
                                    popItems[messageNo - 1].Deleted = true;
                                    SendLine($"+OK Message no {messageNo} marked for deletion");
                                }
                            }
                            catch
                            {
                                SendLine("-ERR Invalid parameters");
                            }

                        }
                        else
                        {
                            SendLine("-ERR Invalid parameters");
                        }
                        break;
                    #endregion

                    #region QUIT
                    case "quit":
                        SendLineSync("+OK Goodbye");
                        // The goodbye is sent first. Purging happens only on this path, so a
                        // session that ends any other way removes nothing.
                        PurgeMessages(popItems);
                        // Pauses for 200 ms before close ends the loop.
                        Thread.Sleep(200);
                        close = true;
                        break;
                    #endregion


                    #region Default
                    default:
                        SendLine("-ERR Unknown command");
                        break;
                        #endregion
                }
                #endregion

            }
            while (!close);

            // Reached only when close ends the loop. An exception bypasses this reset.
            Account = null;
        }
        #endregion
    }
}
