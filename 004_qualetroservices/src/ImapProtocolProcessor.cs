/*
 * Runs one client's IMAP session: Execute checks bans, lockouts and the connection limit, greets,
 * then loops reading a tagged command line plus any trailing literal and dispatching it to a
 * Process method. Login sets Account, and SELECT or EXAMINE sets CurrentFolder and loads
 * imapItems; most later commands need both, so the order login, select, then fetch, store, search
 * or expunge matters. Mailboxes are directories under the account's mailbox root, with '.' in
 * client names mapped to '/' on disk, while messages, flags and UIDs come through mailHandler.
 * Flag changes, expunges and appends are pushed to other sessions on the same account and folder,
 * which print them at once while idling or queue them in statusChanges.
 */
using System.Text;
using qualetro.data;
using qualetro.abuseipdb;
using qualetro.mime;
using qualetro.net;
using qualetro.openai;
using qualetro.utils;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.services;

/// <summary>
/// Each instance serves a single connection, so Account, CurrentFolder, imapItems, the idle tag and
/// the queued changes are per session; other instances reach this state only through
/// ProcessStatusChange.
/// </summary>
public class ImapProtocolProcessor : ProtocolProcessorBase
{
    /// <summary>
    /// Parses the arguments of STATUS, FETCH, STORE, APPEND, RENAME, COPY and SEARCH, and builds
    /// ENVELOPE and body structure text for FETCH.
    /// </summary>
    private readonly IImapUtils imapUtils;
    /// <summary>
    /// Turns IMAP sequence sets into SQL conditions or number lists, bounded by the highest UID or
    /// the message count that the caller passes in.
    /// </summary>
    private readonly ISequenceParser sequenceParser;
    /// <summary>
    /// Sanitized name of the selected mailbox, such as "INBOX/Drafts"; null or empty means nothing
    /// is selected, which RequireLoginAndFolder with requireFolder set rejects.
    /// </summary>
    public string? CurrentFolder { get; set; }
    /// <summary>
    /// Hierarchy delimiter advertised in LIST, LSUB and STATUS replies; SanitizeFolderName maps it
    /// to '/' for paths on disk, and replies map '/' and '\\' back to it.
    /// </summary>
    private static readonly char separator = '.';
    /// <summary>
    /// Holds lines queued by the buffered send methods until the size threshold is crossed or a
    /// flush method writes them out.
    /// </summary>
    private readonly StringBuilder buffer = new();
    /// <summary>
    /// Selects the FETCH path that encodes text as UTF-8 and writes the bytes straight to the base
    /// stream, so the byte counts announced for literals match what goes on the wire.
    /// </summary>
    private readonly bool useUTF = true;
    /// <summary>
    /// Tag of the pending IDLE command, kept so that DONE can complete it with the same tag; reset
    /// to empty when idling ends.
    /// </summary>
    private string idleTag = "";
    private readonly bool bufferedOutput;
    /// <summary>
    /// Character threshold for flushing the output buffer, and also the largest chunk that
    /// ReceiveCountChars reads in one call.
    /// </summary>
    private readonly int bufSize = 32768;
    /// <summary>
    /// Snapshot of the selected folder's messages, where list position plus one is the IMAP
    /// sequence number; SELECT, DONE, CheckStatus, STORE and COPY reload it, and EXPUNGE removes
    /// entries as it deletes files.
    /// </summary>
    private List<ImapItem> imapItems = new();
    /// <summary>
    /// Untagged lines from other sessions that arrived while this one was not idling; CheckStatus
    /// sends and clears them.
    /// </summary>
    private List<string> statusChanges = new();

    public ImapProtocolProcessor(ILogger<IProtocolProcessor> logger,
                                 IConfiguration config,
                                 ConnectionList connections,
                                 IHelpers helpers,
                                 IImapUtils imapUtils,
                                 IAddressFilters addressFilters,
                                 IMailHandler messages,
                                 IAutoLockout autoLockout,
                                 ICertificate certificate,
                                 ISequenceParser sequenceParser,
                                 IAccountList accountList,
                                 IOptions options,
                                 IServices services,
                                 ISpamAssassinSettings saSettings,
                                 IOpenAISettings openAISettings,
                                 IAbuseIPDbSettings abSettings,
                                 IAbuseIPDBHandler abuseIPDBHandler,
                                 IOpenAIProcessor openAIProcessor,
                                 ILoginsLogHandler loginsLogHandler,
                                 IHubContext<MessageHub> hubContext,
                                 IConnectionStats connectionStats)
                                 : base(logger, config, connections, helpers, addressFilters,
                                 messages, autoLockout, certificate, accountList, abSettings,
                                 options, services, saSettings, openAISettings,
                                 abuseIPDBHandler, openAIProcessor, loginsLogHandler, hubContext,
                                 connectionStats)
    {
        // The protocol type keys the connection count checked in Execute and the successful-login
        // counter.
        ProtocolType = ServerProtocols.Imap;
        this.imapUtils = imapUtils;
        this.sequenceParser = sequenceParser;
    }

    /// <summary>
    /// Appends a line and logs it; once the buffer passes bufSize characters it sends everything as
    /// UTF-8 bytes on the base stream, bypassing the writer's own encoding.
    /// </summary>
    public void SendLineBufferedUTF(string str)
    {
        buffer.AppendLine(str);
        WriteToLog(str);

        if (buffer.Length > bufSize)
        {
            // Trim drops the newline AppendLine added to the last line, and the explicit CRLF
            // replaces it so the line ends the way IMAP expects whatever the platform newline is.
            byte[] data = Encoding.UTF8.GetBytes(buffer.ToString().Trim() + "\r\n");
            Writer!.BaseStream.Write(data, 0, data.Length);
            buffer.Remove(0, buffer.Length);
        }
    }


    /// <summary>
    /// Same buffering as SendLineBufferedUTF, except the flushed text goes through Writer and so
    /// uses the writer's encoding and line ending.
    /// </summary>
    public void SendLineBuffered(string str)
    {
        buffer.AppendLine(str);
        WriteToLog(str);

        if (buffer.Length > bufSize)
        {
            Writer?.WriteLine(buffer.ToString().Trim());
            buffer.Remove(0, buffer.Length);
        }
    }

    /// <summary>
    /// Writes any remaining buffered text untrimmed through Writer; LOGOUT calls it so queued lines
    /// go out before the session ends.
    /// </summary>
    public void FlushBuffer()
    {
        if (buffer.Length > 0)
        {
            Writer?.Write(buffer.ToString());
            buffer.Remove(0, buffer.Length);
        }
    }

    /// <summary>
    /// UTF-8 counterpart of FlushBuffer: writes the remaining text as bytes on the base stream and
    /// empties the buffer.
    /// </summary>
    public void FlushBufferUTF()
    {
        if (buffer.Length > 0)
        {
            byte[] data = Encoding.UTF8.GetBytes(buffer.ToString());
            Writer!.BaseStream.Write(data, 0, data.Length);
            buffer.Remove(0, buffer.Length);
        }
    }

    /// <summary>
    /// A tagged completion line is the tag, a space and the status text, e.g. tag "A1" with "OK
    /// LOGIN Completed" gives "A1 OK LOGIN Completed".
    /// </summary>
    private void SendLineTag(string tag, string str)
    {
        SendLine(tag + " " + str);
    }

    private void SendNotAuthenticated(string tag)
    {
        SendLineTag(tag, "NO Not yet authenticated");
    }

    private void SendSelectMailbox(string tag)
    {
        SendLineTag(tag, "NO Please select mailbox");
    }

    /// <summary>
    /// BAD is used both for malformed arguments and for every exception caught by the Process
    /// methods, with the exception message as the text.
    /// </summary>
    private void SendError(string tag, string message)
    {
        SendLineTag(tag, "BAD " + message);
    }

    /// <summary>
    /// Replies with one untagged CAPABILITY line followed by the tagged OK; the AUTH entries match
    /// the authenticate_plain and authenticate_login cases in Execute.
    /// </summary>
    private void ProcessCapabilityCommand(ImapCommand imapCommand)
    {
        List<string> caps = new()
        {
             "IMAP4",
             "IMAP4rev1",
             "LOGIN",
             "AUTH=PLAIN",
             "AUTH=LOGIN",
             "IDLE"
        };

        // STARTTLS is offered only on a plain connection that has not switched yet and has a
        // certificate, the same conditions the starttls case in Execute checks before switching.
        if (!IsSecure && !startTlsActive && certificate.Cert != null)
        {
            caps.Insert(0, "STARTTLS");
        }

        string str = "* CAPABILITY " + string.Join(" ", caps);
        SendLine(str);
        SendLineTag(imapCommand.Tag, "OK CAPABILITY completed");
    }

    /// <summary>
    /// Guard used at the start of command handlers: it sends NO itself, so a false result means the
    /// caller must return without sending anything more.
    /// </summary>
    private bool RequireLoginAndFolder(ImapCommand imapCommand, bool requireFolder)
    {
        if (Account == null)
        {
            SendNotAuthenticated(imapCommand.Tag);
            return false;
        }
        if (requireFolder && string.IsNullOrEmpty(CurrentFolder))
        {
            SendSelectMailbox(imapCommand.Tag);
            return false;
        }
        return true;
    }

    /// <summary>
    /// LOGIN takes exactly two words, user name and password; the split is done by
    /// StringUtils.SplitString, so any quoting rules come from there.
    /// </summary>
    private void ProcessLoginCommand(ImapCommand imapCommand)
    {
        try
        {
            var words = StringUtils.SplitString(imapCommand.Arguments);
            if (words.Count != 2)
            {
                throw new Exception("Invalid Arguments");
            }
            string userName = words[0];
            string password = words[1];

            // A null result means the credentials were rejected, which gives NO; only a successful
            // login records the login log entry and the success counter.
            Account = accountList.AuthenticateAccount(userName, password);
            if (Account != null)
            {
                // The picked user name is used only for the log message below; Account is what
                // later commands rely on.
                userName = StringUtils.PickUserName(userName);
                loginsLogHandler.AddLoginLogAsync(Account.Id, Peer, "IMAP").Wait();
                SendLineTag(imapCommand.Tag, "OK LOGIN Completed");
                connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}", Account.Id, Account.ParentGroupId, userName);
            }
            else
            {
                SendLineTag(imapCommand.Tag, "NO LOGIN failed");
            }
        }
        catch (Exception ex)
        {
            // Clearing Account on any exception, including a failure writing the login log after
            // authentication succeeded, leaves the session unauthenticated whatever step failed.
            Account = null;
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// AUTHENTICATE PLAIN: the client answers the "+" prompt with one base64 line holding
    /// authorization id, user name and password separated by NUL characters.
    /// </summary>
    private void ProcessAuthenticatePlainCommand(ImapCommand imapCommand)
    {
        try
        {
            SendLine("+");
            string? line = ReceiveLine(false);
            if (string.IsNullOrEmpty(line))
            {
                throw new Exception("Invalid base64 data");
            }
            // Invalid base64 makes Convert.FromBase64String throw FormatException, which the catch
            // turns into a BAD reply. Example: "\0u\0p" decodes and splits into "", "u" and "p".
            byte[] data = Convert.FromBase64String(line);
            string[] items = Encoding.UTF8.GetString(data).Split('\0');
            if (items.Length == 0)
            {
                return;
            }
            // The first field, the authorization identity, is read past and ignored; missing
            // fields become empty strings and simply fail authentication.
            _ = items[0];
            var userName = items.Length > 1 ? items[1] : "";
            var password = items.Length > 2 ? items[2] : "";

            Account = accountList.AuthenticateAccount(userName, password);
            if (Account != null)
            {
                userName = StringUtils.PickUserName(userName);
                SendLineTag(imapCommand.Tag, "OK AUTHENTICATE completed");
                loginsLogHandler.AddLoginLogAsync(Account.Id, Peer, "IMAP").Wait();
                connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}", Account.Id, Account.ParentGroupId, userName);
            }
            else
            {
                SendLineTag(imapCommand.Tag, "NO AUTHENTICATE failed");
            }
        }
        catch (Exception ex)
        {
            // As in LOGIN, any failure leaves Account null so no half-authenticated state
            // survives.
            Account = null;
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// AUTHENTICATE LOGIN runs two prompt rounds, each prompt and each answer base64 encoded: first
    /// the user name, then the password.
    /// </summary>
    private void ProcessAuthenticateLoginCommand(ImapCommand imapCommand)
    {
        try
        {
            // The prompt text is sent base64 encoded after "+", as the LOGIN mechanism expects; an
            // empty reply line aborts with BAD.
            SendLine("+" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Username:")));
            string? line = ReceiveLine(false);

            if (string.IsNullOrEmpty(line))
            {
                throw new Exception("Invalid user name");
            }
            // Each reply is decoded from base64 and then from UTF-8; malformed base64 throws and
            // ends in the BAD reply from the catch.
            string userName = Encoding.UTF8.GetString(Convert.FromBase64String(line));
            SendLine("+" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Password:")));
            line = ReceiveLine(false);
            if (string.IsNullOrEmpty(line))
            {
                throw new Exception("Invalid password");
            }
            string password = Encoding.UTF8.GetString(Convert.FromBase64String(line));

            Account = accountList.AuthenticateAccount(userName, password);
            if (Account != null)
            {
                userName = StringUtils.PickUserName(userName);
                SendLineTag(imapCommand.Tag, "OK AUTHENTICATE completed");
                loginsLogHandler.AddLoginLogAsync(Account.Id, Peer, "IMAP").Wait();
                connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}", Account.Id, Account.ParentGroupId, userName);
            }
            else
            {
                SendLineTag(imapCommand.Tag, "NO AUTHENTICATE failed");
            }
        }
        catch (Exception ex)
        {
            Account = null;
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// Sends BYE and the tagged OK; Execute then sets quitSession so the loop ends after this
    /// reply.
    /// </summary>
    private void ProcessLogoutCommand(ImapCommand imapCommand)
    {
        SendLine("* BYE Goodbye");
        SendLineTag(imapCommand.Tag, "OK LOGOUT completed");
        FlushBuffer();
    }

    /// <summary>
    /// Turns a client mailbox name into the on-disk relative form: surrounding quotes removed, '.'
    /// turned into '/', and any spelling of INBOX at the start normalized.
    /// </summary>
    private static string SanitizeFolderName(string folderName)
    {
        folderName = folderName.Trim('"').Replace(separator, '/');

        if (folderName.Equals("Inbox", StringComparison.InvariantCultureIgnoreCase) || folderName.StartsWith("Inbox/", StringComparison.InvariantCultureIgnoreCase))
        {
            // Only the first five characters are replaced, so "\"inbox.Drafts\"" becomes
            // "inbox/Drafts" and then "INBOX/Drafts"; a name like "Inboxes" is left alone because
            // it neither equals "Inbox" nor starts with "Inbox/".
            return "INBOX" + folderName[5..];
        }
        return folderName;
    }

    /// <summary>
    /// LIST and LSUB need exactly two words, reference and mailbox pattern; anything else throws,
    /// and the callers report it as BAD.
    /// </summary>
    private static void ParseListCommand(string argument, out string reference, out string name)
    {
        reference = "";
        name = "";
        var words = StringUtils.SplitString(argument);

        if (words.Count != 2)
        {
            throw new Exception("Invalid arguments");
        }

        reference = words[0];
        // A trailing delimiter on the reference is dropped, so "INBOX." becomes "INBOX" before it
        // is combined with the mailbox root.
        if (reference.EndsWith(separator))
        {
            reference = reference[..^1];
        }

        name = words[1];
    }

    /// <summary>
    /// Subscription state lives in a folderinfo.json file inside each mailbox directory; SUBSCRIBE
    /// and UNSUBSCRIBE write the same file.
    /// </summary>
    private bool IsSubscribed(string folderPath)
    {
        FolderInfo info = FolderInfo.Load(Path.Combine(folderPath, "folderinfo.json"));
        return info.Subscribed;
    }

    private void SendFolderNames(string userFolder, string currentPath, string pattern, bool subscribedOnly)
    {
        string[] dirs = Directory.GetDirectories(currentPath, pattern);
        foreach (string dir in dirs)
        {
            var x = dir[userFolder.Length..];
            while (x.StartsWith("/"))
            {
                x = x[1..];
            }
            x = SanitizeFolderName(x);

            if (subscribedOnly)
            {
                if (IsSubscribed(dir))
                {
                    SendLine($"* LSUB () \"{separator}\" \"{x.Replace('\\', separator).Replace('/', separator)}\"");
                }
            }
            else
            {
                SendLine($"* LIST () \"{separator}\" \"{x.Replace('\\', separator).Replace('/', separator)}\"");
            }
            SendFolderNames(userFolder, Path.Combine(userFolder, x), pattern, subscribedOnly);
        }
    }

    /// <summary>
    /// Lists mailbox directories under the account root, or under the reference when one is given,
    /// as LIST or LSUB lines; an exception here propagates to the caller's catch and becomes BAD.
    /// </summary>
    private void SendDirectories(string reference, string name, bool subscribedOnly)
    {
        // Reports HasChildren when the directory has any subdirectory and HasNoChildren otherwise.
        string ChildrenStatus(string dir)
        {
            string[] dirs = Directory.GetDirectories(dir);
            if (dirs.Length == 0)
            {
                return "HasNoChildren";
            }
            else
            {
                return "HasChildren";
            }
        }

        // rootLength keeps the length of the account root even after root moves to the reference
        // path, so the names sent below stay relative to the account root and include the
        // reference part.
        string root = helpers.GetMailboxRoot(Account!);
        int rootLength = root.Length;
        if (!string.IsNullOrEmpty(reference))
        {
            // A reference that resolves outside the account root is refused; allowRoot is true
            // here so an empty-looking reference that resolves to the root itself is still
            // accepted.
            string referencePath = Path.Combine(root, SanitizeFolderName(reference));
            if (!IsWithinRoot(root, referencePath, true))
            {
                throw new Exception("Invalid mailbox name");
            }
            root = referencePath;
        }

        // "%" lists only the top level with every name matched; any other pattern is sanitized and
        // searched in all levels, so "*" returns every folder at any depth.
        SearchOption options = name == "%" ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
        string pattern = name == "%" ? "*" : SanitizeFolderName(name);

        string[] directories = Directory.GetDirectories(root, pattern, options);

        // With a reference, the reference folder itself is reported before its matching
        // subfolders.
        if (!string.IsNullOrEmpty(reference))
        {
            string path = root;
            string x = path[rootLength..];
            if (subscribedOnly)
            {
                if (IsSubscribed(path))
                {
                    SendLine($"* LSUB ({ChildrenStatus(path)}) \"{separator}\" \"{x.Replace('\\', separator).Replace('/', separator)}\"");
                }
            }
            else
            {
                SendLine($"* LIST ({ChildrenStatus(path)}) \"{separator}\" \"{x.Replace('\\', separator).Replace('/', separator)}\"");
            }
        }

        // Directory names are full paths; slicing off the root, dropping leading '/' and
        // sanitizing gives the relative name, whose '/' or '\\' are then turned back into the
        // delimiter.
        foreach (string dir in directories)
        {
            var x = dir[rootLength..];
            while (x.StartsWith('/'))
            {
                x = x[1..];
            }

            x = SanitizeFolderName(x);

            if (subscribedOnly)
            {
                if (IsSubscribed(dir))
                {
                    SendLine($"* LSUB ({ChildrenStatus(dir)}) \"{separator}\" \"{x.Replace('\\', separator).Replace('/', separator)}\"");
                }
            }
            else
            {
                SendLine($"* LIST ({ChildrenStatus(dir)}) \"{separator}\" \"{x.Replace('\\', separator).Replace('/', separator)}\"");
            }
        }
    }



    /// <summary>
    /// LIST needs only a login; with an empty reference and empty pattern it answers with the
    /// delimiter and a \\NoSelect root entry instead of touching the disk.
    /// </summary>
    private void ProcessListCommand(ImapCommand imapCommand)
    {
        try
        {
            if (RequireLoginAndFolder(imapCommand, false) == false)
            {
                return;
            }

            ParseListCommand(imapCommand.Arguments, out string reference, out string name);

            // An empty reference and name is the standard way for a client to ask only for the
            // hierarchy delimiter.
            if (reference == "" && name == "")
            {
                SendLine($"* LIST (\\NoSelect) \"{separator}\" \"\"");
            }
            else
            {
                SendDirectories(reference, name, false);
            }

            SendLineTag(imapCommand.Tag, "OK LIST completed");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// Requires only a login and wipes the outbox through mailHandler before the tagged OK.
    /// </summary>
    private void ProcessOBResetCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }

        mailHandler.WipeOutbox();

        SendLineTag(imapCommand.Tag, "OK OBRESET completed");
    }

    /// <summary>
    /// Same flow as LIST, but SendDirectories is told to report only folders whose folderinfo.json
    /// marks them subscribed.
    /// </summary>
    private void ProcessLSubCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }
        try
        {
            ParseListCommand(imapCommand.Arguments, out string reference, out string name);
            if (reference == "" && name == "")
            {
                SendLine($"* LSUB (\\NoSelect) \"{separator}\" \"\"");
            }
            else
            {
                SendDirectories(reference, name, true);
            }
            SendLineTag(imapCommand.Tag, "OK LSUB completed");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// Marks the named mailbox as subscribed by loading its folderinfo.json, setting the flag and
    /// saving it back.
    /// </summary>
    private void ProcessSubscribeCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }

        try
        {
            // The whole argument is taken as the mailbox name; SanitizeFolderName strips
            // surrounding quotes and maps the delimiter before the path is built.
            string mailboxFolders = helpers.GenerateFolderName(Account!, SanitizeFolderName(imapCommand.Arguments), false);
            string infoFile = Path.Combine(mailboxFolders, "folderinfo.json");
            FolderInfo info = FolderInfo.Load(infoFile);
            info.Subscribed = true;
            info.Save(infoFile);
            SendLineTag(imapCommand.Tag, "OK SUBSCRIBE completed");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// Mirror of SUBSCRIBE: the same folderinfo.json file gets its subscribed flag cleared.
    /// </summary>
    private void ProcessUnsubscribeCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }

        try
        {
            string mailboxName = imapCommand.Arguments;
            string mailboxFolders = helpers.GenerateFolderName(Account!, SanitizeFolderName(mailboxName), false);
            string infoFile = Path.Combine(mailboxFolders, "folderinfo.json");

            FolderInfo info = FolderInfo.Load(infoFile);
            info.Subscribed = false;
            info.Save(infoFile);
            SendLineTag(imapCommand.Tag, "OK UNSUBSCRIBE completed");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// Builds the absolute directory for a mailbox name and throws when it resolves outside the
    /// account root, e.g. a name containing ".." segments.
    /// </summary>
    private string MakeMailboxFolderName(string mailboxName)
    {
        // Unquote runs before sanitizing, so a quoted name is reduced to its text before quotes
        // are trimmed and the delimiter mapped.
        string str = SanitizeFolderName(StringUtils.Unquote(mailboxName));
        string root = helpers.GetMailboxRoot(Account!);
        string path = Path.Combine(root, str);
        if (!IsWithinRoot(root, path, false))
        {
            throw new Exception("Invalid mailbox name");
        }
        return path;
    }

    /// <summary>
    /// Compares full, normalized paths; equality with the root yields allowRoot, otherwise the path
    /// must start with the root plus a separator.
    /// </summary>
    private static bool IsWithinRoot(string root, string path, bool allowRoot)
    {
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (fullPath == fullRoot)
        {
            return allowRoot;
        }
        // Appending the separator keeps a sibling such as "/mail/user2" from matching a root
        // "/mail/user"; the comparison is ordinal and so case-sensitive.
        return fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// CREATE makes the mailbox directory; an existing directory makes it fail with BAD rather than
    /// succeed twice.
    /// </summary>
    private void ProcessCreateCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }

        try
        {
            string mailboxName = imapCommand.Arguments;
            mailboxName = SanitizeFolderName(mailboxName);
            string mailboxFolders = MakeMailboxFolderName(mailboxName);

            if (Directory.Exists(mailboxFolders))
            {
                throw new Exception("Folder already exists");
            }

            // CreateDirectory also creates missing parents, so "a.b.c" creates a/b/c in one
            // command.
            Directory.CreateDirectory(mailboxFolders);
            SendLineTag(imapCommand.Tag, "OK CREATE completed");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// DELETE removes the mailbox directory and its files and then the stored message records for
    /// that folder; a missing directory gives BAD.
    /// </summary>
    private void ProcessDeleteCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }

        try
        {
            string mailboxFolders = MakeMailboxFolderName(imapCommand.Arguments);
            if (!Directory.Exists(mailboxFolders))
            {
                throw new Exception("Folder was not found");
            }

            // Files directly in the folder are deleted one by one before the recursive directory
            // delete removes everything left, including subfolders.
            string[] files = Directory.GetFiles(mailboxFolders);
            foreach (string fileName in files)
            {
                File.Delete(fileName);
            }

            Directory.Delete(mailboxFolders, true);
            // Wipeout messages for the deleted folder.
            mailHandler.DeleteFolderAsync(Account!, SanitizeFolderName(imapCommand.Arguments)).Wait();

            SendLineTag(imapCommand.Tag, "OK DELETE completed");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// SELECT and EXAMINE share this path: both load the folder snapshot and send the standard
    /// untagged counts; only SELECT resets the recent flags.
    /// </summary>
    private void ProcessSelectCommand(ImapCommand imapCommand, bool examine)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }

        try
        {
            if (imapCommand.Arguments.Length == 0)
            {
                SendError(imapCommand.Tag, "Folder is not specified");
                return;
            }

            string str = MakeMailboxFolderName(imapCommand.Arguments);
            if (!Directory.Exists(str))
            {
                SendError(imapCommand.Tag, "Folder not found");
                return;
            }

            // CurrentFolder is set only after the directory check passes, so a failed SELECT
            // leaves the previous selection in place.
            CurrentFolder = SanitizeFolderName(imapCommand.Arguments);

            // The freshly loaded snapshot defines the sequence numbers the client sees from now
            // on.
            imapItems = mailHandler.GetImapItems(Account!, CurrentFolder);

            int uidValidity = mailHandler.GetUidlValidity(Account!, CurrentFolder);
            int uidNext = mailHandler.GetUidNext(Account!, CurrentFolder);
            int exists = imapItems.Count;
            int recent = 0;
            int unseen = -1;
            // recent counts messages with the Recent flag; unseen becomes the 1-based number of
            // the first unseen message. Example: Seen, Seen, not Seen gives unseen 3; when all are
            // seen it stays -1 and the UNSEEN line is skipped.
            for (int i = 0; i < imapItems.Count; i++)
            {
                ImapItem item = imapItems[i];
                if (item.Recent)
                {
                    recent++;
                }

                if (unseen == -1 && item.Seen == false)
                {
                    unseen = i + 1;
                }
            }

            SendLine("* FLAGS (\\Answered \\Flagged \\Draft \\Deleted \\Seen)");
            SendLine($"* {exists} EXISTS");
            SendLine($"* {recent} RECENT");
            if (unseen > -1)
            {
                SendLine($"* OK [UNSEEN {unseen}]");
            }
            SendLine($"* OK [UIDVALIDITY {uidValidity}]");
            SendLine($"* OK [UIDNEXT {uidNext}]");
            SendLine("* OK [PERMANENTFLAGS (\\Answered \\Flagged \\Draft \\Deleted \\Seen)]");

            if (examine == true)
            {
                SendLineTag(imapCommand.Tag, "OK [READ-ONLY] EXAMINE completed");
            }
            else
            {
                SendLineTag(imapCommand.Tag, "OK [READ-WRITE] SELECT completed");
                // Recent flags are reset only after the counts were sent, so this SELECT still
                // reports them; EXAMINE leaves them untouched.
                mailHandler.ResetRecent(Account!, CurrentFolder);
            }
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// STATUS reads counts for any mailbox, not just the selected one, so it needs only a login.
    /// </summary>
    private void ProcessStatusCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }

        try
        {
            imapUtils.ParseStatusCommandArgument(imapCommand.Arguments, out string mailboxName, out List<string> dataItems);
            mailboxName = SanitizeFolderName(mailboxName);
            mailHandler.GetImapMailboxInfo(Account!, mailboxName, out int uidValidity, out int exists, out int recent, out int unseen, out int uidNext);
            StringBuilder dataBuilder = new();
            // Data item names are matched case-insensitively and unknown ones are skipped
            // silently. Example: "(MESSAGES UNSEEN)" with 5 messages and 2 unseen gives "MESSAGES
            // 5 UNSEEN 2" after the trailing space is trimmed.
            foreach (string item in dataItems)
            {
                switch (item.ToLower())
                {
                    case "messages":
                        dataBuilder.Append($"MESSAGES {exists} ");
                        break;
                    case "recent":
                        dataBuilder.Append($"RECENT {recent} ");
                        break;
                    case "uidnext":
                        dataBuilder.Append($"UIDNEXT {uidNext} ");
                        break;
                    case "uidvalidity":
                        dataBuilder.Append($"UIDVALIDITY {uidValidity} ");
                        break;
                    case "unseen":
                        dataBuilder.Append($"UNSEEN {unseen} ");
                        break;
                }


            }
            // The mailbox name goes back with '/' turned into the delimiter, so "INBOX/Drafts" is
            // reported as "INBOX.Drafts".
            SendLine($"* STATUS \"{mailboxName.Replace('/', separator)}\" ({dataBuilder.ToString().Trim()})");
            SendLineTag(imapCommand.Tag, "OK STATUS completed");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// Reads count bytes from the underlying stream in chunks of at most bufSize, then decodes them
    /// as UTF-8 and normalizes the text.
    /// </summary>
    private string ReceiveCountChars(int count)
    {
        byte[] bytes = new byte[Math.Min(count, bufSize)];
        int n = 0;
        using (MemoryStream ms = new())
        {
            while (n < count)
            {
                int x = Reader!.BaseStream.Read(bytes, 0, Math.Min(bytes.Length, count - n));
                // A zero-byte read means the peer closed the stream; the loop stops early and the
                // shortfall shows up in the log line below.
                if (x == 0)
                {
                    break;
                }

                ms.Write(bytes, 0, x);
                n += x;
            }
            WriteToLog($"Received {n} bytes.  Was requested {count} bytes");
            return StringUtils.NormalizeText(Encoding.UTF8.GetString(ms.ToArray(), 0, n));
        }
    }

    /// <summary>
    /// Looks for a literal marker "{n}" as the last word of the command line; when found, it
    /// prompts the client and reads the n bytes that follow.
    /// </summary>
    private string ProcessLiteral(string receivedCommand)
    {
        string strLiteral = "";
        var words = StringUtils.SplitString(receivedCommand);
        if (words.Count > 0)
        {
            int pos = words.Count - 1;
            string arg = words[pos];
            if (arg.StartsWith('{') && arg.EndsWith('}'))
            {
                // A size that does not parse becomes -1, which aborts with an exception instead of
                // reading an unknown amount.
                int len = StringUtils.ToIntDef(StringUtils.Unbracket(arg, '{', '}'), -1);
                if (len == -1)
                {
                    throw new Exception("Error parsing literal");
                }
                // The continuation line tells the client to send the literal; a client that waits
                // for it would otherwise never send the data.
                SendLine("+ Go ahead ...");

                strLiteral = ReceiveCountChars(len);
                // After the literal the client ends the command line with CRLF, and this read
                // consumes that remainder so it is not taken as the next command.
                Reader!.ReadLine();
            }
        }

        return strLiteral;
    }

    /// <summary>
    /// Pairs the command line with any literal read right after it; APPEND is the only handler that
    /// uses the literal.
    /// </summary>
    private ImapCmd ReceiveImapCommand()
    {
        string? receivedCommand = ReceiveLine(false);
        string strLiteral = ProcessLiteral(receivedCommand!);

        return new ImapCmd()
        {
            CommandData = receivedCommand,
            Literal = strLiteral
        };
    }


    /// <summary>
    /// IDLE needs a selected folder; queued changes are sent first, then the continuation line, and
    /// from then on Execute accepts only DONE.
    /// </summary>
    private void ProcessIdleCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, true) == false)
        {
            return;
        }

        CheckStatus();
        SendLine("+ idling");
        // The tag is stored because the tagged OK for IDLE is sent only later, when DONE arrives.
        idleTag = imapCommand.Tag;
        InIdleState = true;
    }

    /// <summary>
    /// Completes IDLE with the stored tag and leaves the idle state.
    /// </summary>
    private void ProcessDoneCommand()
    {
        SendLine(idleTag + " OK IDLE completed");
        idleTag = "";
        InIdleState = false;
        // Changes pushed during idling were printed without touching imapItems, so the snapshot is
        // reloaded to match the numbering the client now assumes.
        imapItems = mailHandler.GetImapItems(Account!, CurrentFolder!);
    }

    /// <summary>
    /// Tells other viewers of the same account and folder about a change: first the web client
    /// found for them, which is asked to refresh, then every other IMAP session via
    /// ProcessStatusChange.
    /// </summary>
    private void SendStatusChange(string info)
    {
        try
        {
            //find the web connection for the same account and folder
            string? connectionId = MessageHub.GetConnectionIdForAccountAndFolder(Account, CurrentFolder);
            if (!string.IsNullOrEmpty(connectionId))
            {
                logger.LogDebug("Notifying via SignalR connection {connectionId}", connectionId);
                hubContext.Clients.Client(connectionId).SendAsync("RefreshMessages").Wait();
            }
            //propagate the change to all matching imap connections
            var processors = connectionList.GetMatchingImapProcessors(Account, CurrentFolder!);
            // The matching set includes this session itself, so more than one entry means at least
            // one other session must be told; the logged count subtracts this one.
            if (processors.Count() > 1)
            {
                logger.LogDebug("Found {count} matching imap connections", processors.Count() - 1);
                foreach (var processor in processors.Cast<ImapProtocolProcessor>())
                {
                    // This session is skipped because the caller has already sent the line to its
                    // own client.
                    if (processor != this)
                    {
                        logger.LogDebug("Sending status change to imap connection {id:6}", processor.Id);
                        processor.ProcessStatusChange(info);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged, so a failed notification never changes the reply to the
            // command that caused it.
            logger.LogError("Error when notifying IMAP servers {message}", ex.Message);
        }
    }



    /// <summary>
    /// Called from another session's SendStatusChange: an idling client gets the untagged line at
    /// once, any other client gets it later through CheckStatus.
    /// </summary>
    public void ProcessStatusChange(string info)
    {
        if (InIdleState)
        {
            SendLine(info);
        }
        else
        {
            statusChanges.Add(info);
        }
    }

    /// <summary>
    /// Sends queued untagged lines from other sessions; runs before IDLE, on NOOP and before CLOSE.
    /// </summary>
    private void CheckStatus()
    {
        if (statusChanges.Count > 0)
        {
            // The snapshot is reloaded before the queued lines are sent, so later sequence numbers
            // agree with the expunges and existence counts the client is about to read.
            imapItems = mailHandler.GetImapItems(Account!, CurrentFolder!);
            foreach (string line in statusChanges)
            {
                SendLine(line);
            }
            statusChanges.Clear();
        }
    }

    /// <summary>
    /// Builds the RFC822 item as a header ending in a literal marker; the full message text goes
    /// into literalBytes for the caller to send after it.
    /// </summary>
    private static string MakeRfc822(string fileName, ref byte[] literalBytes)
    {
        StringBuilder builder = new();
        List<int> parts = new();
        string strData = MakeBodyStructure(fileName, parts);
        // The literal size is the UTF-8 byte count, not the character count, since a character
        // such as "é" takes two bytes and the client reads exactly that many bytes.
        literalBytes = Encoding.UTF8.GetBytes(strData);

        builder.Append($"RFC822 {{{literalBytes.Length}}}\r\n");
        return StringUtils.NormalizeText(builder.ToString());
    }

    /// <summary>
    /// Like MakeRfc822, but the literal holds only the body text after the header block.
    /// </summary>
    private static string MakeRfc822Text(string fileName, ref byte[] literalBytes)
    {
        StringBuilder builder = new();
        List<int> parts = new();
        string strData = MakeTextStructure(fileName, parts);
        literalBytes = Encoding.UTF8.GetBytes(strData);

        builder.Append($"RFC822.TEXT {{{literalBytes.Length}}}\r\n");
        return StringUtils.NormalizeText(builder.ToString());
    }

    /// <summary>
    /// Like MakeRfc822, but the literal holds the header block built from the stored header text,
    /// ending with the blank line MakeHeaderStructure adds.
    /// </summary>
    private static string MakeRfc822Header(string headers, ref byte[] literalBytes)
    {
        StringBuilder builder = new();
        List<int> parts = new List<int>();
        List<string> parameters = new();
        string strData = MakeHeaderStructure(headers, parts, parameters, false);
        literalBytes = Encoding.UTF8.GetBytes(strData);

        builder.Append($"RFC822.HEADER {{{literalBytes.Length}}}\r\n");
        return StringUtils.NormalizeText(builder.ToString());
    }

    /// <summary>
    /// Writes one CRLF-terminated line as UTF-8 bytes directly on the base stream, keeping it in
    /// order with the raw literal bytes written the same way.
    /// </summary>
    public void SendUTF8Line(string str)
    {
        byte[] data = Encoding.UTF8.GetBytes(str + "\r\n");
        Writer!.BaseStream.Write(data, 0, data.Length);
        WriteToLog(str);
    }

    /// <summary>
    /// Applies a partial fetch "&lt;start.length&gt;"; start -1 means no partial, returning the
    /// whole text and an empty suffix. Counts are in characters.
    /// </summary>
    private static string PickPartial(string bodyText, int partialStart, int partialLength, ref string part)
    {
        if (partialStart > -1)
        {
            string result = "";
            // Example with 10 characters: start 4 and length 10 runs past the end and gives
            // characters 4 to 9; start 12 gives an empty result but still the suffix "<12>".
            if (partialStart < bodyText.Length)
            {
                if (partialLength > -1)
                {
                    if ((partialStart + partialLength) > bodyText.Length)
                    {
                        result = bodyText[partialStart..];
                    }
                    else
                    {
                        result = bodyText.Substring(partialStart, partialLength);
                    }
                }
                else
                {
                    result = bodyText[partialStart..];
                }
            }

            // The suffix echoes only the start offset, which is how the reply names a partial
            // fetch.
            part = $"<{partialStart}>";
            return result;
        }
        part = "";
        return bodyText;
    }

    /// <summary>
    /// BODY.PEEK[] sends the stored file bytes unchanged, so the literal length is exactly the file
    /// size and no text conversion happens.
    /// </summary>
    private static string MakeJustBodyResponse(string fileName, ref byte[] literalBytes)
    {
        literalBytes = File.ReadAllBytes(fileName);
        return $"BODY[] {{{literalBytes.Length}}}\r\n";
    }

    /// <summary>
    /// Builds a BODY[...] reply head and fills literalBytes with the section data; the caller
    /// writes the bytes after the head.
    /// </summary>
    private string MakeBodyResponse(string fileName, string headers, string messageDataItem, bool peek, ref byte[] literalBytes)
    {
        if (peek == true)
        {
            // The ".peek" text is cut out so the reply names the section as BODY[...]; pos must be
            // above 0, e.g. "BODY.PEEK[HEADER]" finds it at 4 and becomes "BODY[HEADER]".
            int pos = messageDataItem.ToLower().IndexOf(".peek");
            if (pos > 0)
            {
                messageDataItem = messageDataItem.Remove(pos, 5);
            }
        }

        StringBuilder builder = new();
        // The parser splits the item into section name, part number path, header field list and
        // partial range, each used below.
        imapUtils.ParseBodyCommand(messageDataItem, out string section, out List<int> parts, out List<string> parameters, out int partialStart, out int partialLength);
        // An empty section means the whole message or, with a part path, one MIME part; the path
        // is echoed joined with dots, e.g. parts 1 and 2 give "BODY[1.2]".
        if (section == "")
        {
            string part = "";
            string data = PickPartial(MakeBodyStructure(fileName, parts), partialStart, partialLength, ref part);
            string strParts = "";
            for (int i = 0; i < parts.Count; i++)
            {
                strParts += parts[i].ToString();
                if (i < (parts.Count - 1))
                {
                    strParts += ".";
                }
            }
            literalBytes = Encoding.UTF8.GetBytes(data);
            builder.Append($"BODY[{strParts}]{part} {{{literalBytes.Length}}}\r\n");
        }
        else if (section == "TEXT")
        {
            string part = "";
            string data = PickPartial(MakeTextStructure(fileName, parts), partialStart, partialLength, ref part);

            literalBytes = Encoding.UTF8.GetBytes(data);
            builder.Append($"BODY[TEXT]{part} {{{literalBytes.Length}}}\r\n");
        }
        else if (section == "HEADER" || section == "MIME" || section == "HEADERS" || section == "HEADER.FIELDS" || section == "HEADER.FIELDS.NOT")
        {
            // HEADER.FIELDS.NOT inverts the field list; for a top-level request the stored headers
            // are used, while a part path needs the whole file so the part's own headers can be
            // found.
            string part = "";
            var headersNot = section == "HEADER.FIELDS.NOT";
            string data = PickPartial(
                MakeHeaderStructure(
                    (parts == null || parts.Count == 0) ? headers : GetMessageBody(fileName),
                    parts,
                    parameters, headersNot), partialStart, partialLength, ref part);

            literalBytes = Encoding.UTF8.GetBytes(data);
            // The reply repeats the requested item in upper case, field list included, followed by
            // any partial suffix and the literal size.
            builder.Append($"{messageDataItem.ToUpper()}{part} {{{literalBytes.Length}}}\r\n");
        }

        return StringUtils.NormalizeText(builder.ToString());
    }

    private static string GetMessageBody(string fileName)
    {
        return File.ReadAllText(fileName);
    }

    private static MimeMessage LoadMimeMessage(string fileName)
    {
        return new MimeMessage(fileName);
    }

    /// <summary>
    /// Without a part path the whole file is copied line by line; with one, the parsed MIME tree is
    /// walked to that part and its content text returned.
    /// </summary>
    private static string MakeBodyStructure(string fileName, List<int> parts)
    {
        if (parts == null || parts.Count == 0)
        {
            StringBuilder builder = new();

            using (StreamReader sr = new(fileName))
            {
                while (sr.Peek() != -1)
                {
                    string line = sr.ReadLine()!;
                    builder.AppendLine(line);
                }
            }

            return StringUtils.NormalizeText(builder.ToString());
        }

        try
        {
            MimeMessage msg = LoadMimeMessage(fileName);
            if (msg.Content.IsMultipart)
            {
                MimeItem item = msg.Content;
                for (int i = 0; i < parts.Count; i++)
                {
                    // Part numbers are 1-based, so a path 2 then 1 means the first subpart of the
                    // second part; an index past the end throws and turns into "Part not found".
                    item = item.SubItems[parts[i] - 1];
                    if (item == null)
                    {
                        throw new Exception("Part not found");
                    }
                }

                StringBuilder builder = new();
                builder.Append(item.ContentText);

                return StringUtils.NormalizeText(builder.ToString());
            }
            else
            {
                // A single-part message has only part 1, which is its content; any other path
                // returns the whole message text.
                if (parts.Count == 1 && parts[0] == 1)
                {
                    return msg.Content.ContentText;
                }
                return msg.ToString()!;
            }
        }
        catch
        {
            // Every failure here, from a bad index to unreadable MIME, is reported with the same
            // message.
            throw new Exception("Part not found");
        }
    }

    /// <summary>
    /// Returns the body without headers: for the whole message by skipping lines up to the first
    /// empty one, for a part by walking the MIME tree as MakeBodyStructure does.
    /// </summary>
    private static string MakeTextStructure(string fileName, List<int> parts)
    {
        if (parts == null || parts.Count == 0)
        {
            if (!File.Exists(fileName))
            {
                throw new Exception("The message body not found");
            }

            StringBuilder builder = new();

            using (StreamReader sr = new(fileName))
            {
                //skip headers
                string strLine = sr.ReadLine()!;
                // ReadLine returns null at end of file, which IsNullOrEmpty treats like the blank
                // line that ends the header block, so a file with no body yields an empty text.
                while (!string.IsNullOrEmpty(strLine))
                {
                    strLine = sr.ReadLine()!;
                }

                //read body
                while (sr.Peek() != -1)
                {
                    strLine = sr.ReadLine()!;
                    builder.AppendLine(strLine);
                }
            }

            return StringUtils.NormalizeText(builder.ToString());
        }
        try
        {
            MimeMessage msg = LoadMimeMessage(fileName);

            if (msg.Content.IsMultipart)
            {
                MimeItem item = msg.Content;
                for (int i = 0; i < parts.Count; i++)
                {
                    item = item.SubItems[parts[i] - 1];
                    if (item == null)
                    {
                        throw new Exception("Part not found");
                    }
                }
                return item.Text;
            }
            else
            {
                return msg.Content.Text;
            }
        }
        catch
        {
            throw new Exception("Part not found");
        }
    }

    /// <summary>
    /// Collects header fields either from a header text (no part path) or from one MIME part of a
    /// full message, then filters them by the requested field list.
    /// </summary>
    private static string MakeHeaderStructure(string data, List<int> parts, List<string> parameters, bool headersNot)
    {
        MimeHeaders? headers;
        if (parts == null || parts.Count == 0)
        {
            // Headers are parsed read-only for the top-level case, where the data holds only the
            // stored header text.
            MimeMessage msg = new()
            {
                Content = { ReadOnlyHeaders = true }
            };
            data = data.Replace("\t", " "); //imap4 client does not understand tabulation
            msg.Read(new StringReader(data));
            headers = msg.Headers;
        }
        else
        {
            // For a part path the data is the whole message; a multipart message yields the chosen
            // part's headers, a single-part one yields message and content headers together.
            headers = new MimeHeaders();
            try
            {
                MimeMessage msg = new();
                msg.Read(new StringReader(data));
                if (msg.Content.IsMultipart)
                {
                    MimeItem item = msg.Content;
                    for (int i = 0; i < parts.Count; i++)
                    {
                        item = item.SubItems[parts[i] - 1];
                        if (item == null)
                        {
                            throw new Exception("Part not found");
                        }
                    }

                    foreach (MimeHeader header in item.Headers)
                    {
                        headers.Add(header);
                    }
                }
                else
                {
                    foreach (MimeHeader header in msg.Headers)
                    {
                        headers.Add(header);
                    }

                    foreach (MimeHeader header in msg.Content.Headers)
                    {
                        headers.Add(header);
                    }
                }
            }
            catch
            {
                throw new Exception("Part not found");
            }
        }

        StringBuilder builder = new();
        // With HEADER.FIELDS.NOT every header whose name is not in the list is kept; the
        // comparison is exact, and an empty list keeps nothing.
        if (headersNot == true)
        {
            if (parameters.Count > 0)
            {
                foreach (MimeHeader header in headers)
                {
                    if (!parameters.Contains(header.FieldName))
                    {
                        builder.AppendLine(header.ToString());
                    }
                }
            }
        }
        else
        {
            // Without a field list every header is kept; with one, the order follows the list and
            // each name contributes the header found by GetHeaderByFieldName, when there is one.
            if (parameters.Count == 0)
            {
                foreach (MimeHeader header in headers)
                {
                    builder.AppendLine(header.ToString());
                }
            }
            else
            {
                foreach (string parameter in parameters)
                {
                    MimeHeader? header = headers.GetHeaderByFieldName(parameter);
                    if (header != null)
                    {
                        builder.AppendLine(header.ToString());
                    }
                }
            }
        }
        // The closing empty line marks the end of the header block, as message headers are
        // terminated by a blank line.
        builder.AppendLine();
        return StringUtils.NormalizeText(builder.ToString());
    }

    /// <summary>
    /// The trailing space separates this item from the next one in the FETCH line; the last space
    /// is removed when the line is finished.
    /// </summary>
    private static string MakeInternalDate(DateTime dateTime)
    {
        return $"INTERNALDATE \"{MimeUtils.DateTimeToImapDateTime(dateTime)}\" ";
    }

    /// <summary>
    /// SAVEDATE is taken from the message file's last write time.
    /// </summary>
    private static string MakeSaveDate(string fileName)
    {
        FileInfo info = new(fileName);
        return $"SAVEDATE \"" + MimeUtils.DateTimeToImapDateTime(info.LastWriteTime) + "\"";
    }

    /// <summary>
    /// Flags come in a fixed order: Seen, Answered, Flagged, Deleted, Draft. Example: seen and
    /// flagged give "FLAGS (\\Seen \\Flagged) ", the inner trailing space trimmed and the outer one
    /// kept as separator.
    /// </summary>
    private static string MakeFlags(bool seen, bool answered, bool flagged, bool deleted, bool draft)
    {
        string str = "";
        if (seen)
        {
            str += "\\Seen ";
        }

        if (answered)
        {
            str += "\\Answered ";
        }

        if (flagged)
        {
            str += "\\Flagged ";
        }

        if (deleted)
        {
            str += "\\Deleted ";
        }

        if (draft)
        {
            str += "\\Draft";
        }

        return $"FLAGS ({str.Trim()}) ";
    }

    /// <summary>
    /// Messages over 1048576 bytes are not parsed; their envelope is built from the stored headers
    /// alone, which is also the fallback when parsing the file fails.
    /// </summary>
    private string MakeEnvelope(FetchItem fetchItem, DateTime internalDate)
    {
        MimeMessage msg;
        if (fetchItem.Size > (1048576))
        {
            msg = MimeMessage.LoadHeaders(fetchItem.Headers);
        }
        else
        {
            try
            {
                msg = LoadMimeMessage(fetchItem.FileName);
            }
            catch
            {
                msg = MimeMessage.LoadHeaders(fetchItem.Headers);
            }

        }

        string tmp = imapUtils.MakeEnvelope(msg, internalDate, "UTF-8");
        return $"ENVELOPE ({tmp.Trim()}) ";
    }

    /// <summary>
    /// Parses the message file and renders its MIME content structure through imapUtils; the false
    /// flag is what separates this from BODYSTRUCTURE below.
    /// </summary>
    private string MakeBody(string fileName)
    {
        MimeMessage msg = LoadMimeMessage(fileName);
        string tmp = imapUtils.MakeImapBodyStructure(msg.Content, false);
        return $"BODY ({tmp.Trim()}) ";
    }

    private string MakeBodyStructure(string fileName)
    {
        MimeMessage msg = LoadMimeMessage(fileName);
        string tmp = imapUtils.MakeImapBodyStructure(msg.Content, true);
        return $"BODYSTRUCTURE ({tmp.Trim()}) ";
    }

    /// <summary>
    /// Resolves the sequence set into a condition, loads the matching messages, builds one FETCH
    /// reply per message and finishes with the tagged OK.
    /// </summary>
    private void SendFetchData(ImapCommand imapCommand, string mailboxName, bool isUid, string sequence, List<string> messageDataItems)
    {
        // UID commands are bounded by the highest UID in use, next UID minus one, e.g. next 51
        // gives 50; plain commands by the message count, with the snapshot needed to map
        // positions.
        int maxUID = isUid ? mailHandler.GetUidNext(Account!, CurrentFolder!) - 1 : imapItems.Count;
        string condition = isUid
                 ? sequenceParser.SequenceToSql(sequence, maxUID, null)
                 : sequenceParser.SequenceToSql(sequence, maxUID, imapItems);

        // A condition with OR is wrapped in parentheses so it keeps its meaning when the message
        // query combines it with its other conditions.
        if (condition.IndexOf("OR") > -1)
        {
            condition = "(" + condition + ")";
        }

        mailboxName = SanitizeFolderName(mailboxName);
        // Items come back with their folder number, used below to build the sequence number in
        // each reply.
        mailHandler.GetSimpleFetchItems(condition, Account!, mailboxName, imapItems, out var fetchItems, out List<int> recNumbers);

        foreach (FetchItem item in fetchItems)
        {
            List<byte[]> literalBytes = new();
            StringBuilder messageBuilder = new();
            foreach (string messageDataItem in messageDataItems)
            {
                switch (messageDataItem.ToLower())
                {
                    case "envelope":
                        messageBuilder.Append(MakeEnvelope(item, item.Received));
                        break;
                    case "flags":
                        messageBuilder.Append(MakeFlags(item.Seen, item.Answered, item.Flagged, item.Deleted, item.Draft));
                        break;
                    case "uid":
                        messageBuilder.Append($"UID {item.Uid} ");
                        break;
                    case "rfc822.size":
                        messageBuilder.Append($"RFC822.SIZE {item.Size} ");
                        break;
                    case "internaldate":
                        messageBuilder.Append(MakeInternalDate(item.Received));
                        break;
                    case "savedate":
                        messageBuilder.Append(MakeSaveDate(item.FileName));
                        break;
                    case "bodystructure":
                        messageBuilder.Append(MakeBodyStructure(item.FileName));
                        break;
                    case "body":
                        messageBuilder.Append(MakeBody(item.FileName));
                        break;
                    default:
                        // A non-peek BODY[...] fetch marks the message Seen after building its
                        // data, as IMAP requires for body fetches without PEEK.
                        if (messageDataItem.StartsWith("body[", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[]? bytes = null;
                            messageBuilder.Append(MakeBodyResponse(item.FileName, item.Headers, messageDataItem, false, ref bytes));
                            literalBytes.Add(bytes!);
                            mailHandler.SetSeenFlag(item.Uidl);
                        }
                        else if (messageDataItem.StartsWith("body.peek[]", StringComparison.OrdinalIgnoreCase))
                        {
                            // The "body.peek[]" test must stay ahead of "body.peek[" because the
                            // longer prefix would catch it too; likewise rfc822.header and
                            // rfc822.text must precede rfc822.
                            byte[]? bytes = null;
                            messageBuilder.Append(MakeJustBodyResponse(item.FileName, ref bytes));
                            literalBytes.Add(bytes!);
                        }
                        else if (messageDataItem.StartsWith("body.peek[", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[]? bytes = null;
                            messageBuilder.Append(MakeBodyResponse(item.FileName, item.Headers, messageDataItem, true, ref bytes));
                            literalBytes.Add(bytes!);
                        }
                        else if (messageDataItem.StartsWith("rfc822.header", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[]? bytes = null;
                            messageBuilder.Append(MakeRfc822Header(item.Headers, ref bytes));
                            literalBytes.Add(bytes!);
                        }
                        else if (messageDataItem.StartsWith("rfc822.text", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[]? bytes = null;
                            messageBuilder.Append(MakeRfc822Text(item.FileName, ref bytes));
                            literalBytes.Add(bytes!);
                        }
                        else if (messageDataItem.StartsWith("rfc822", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[]? bytes = null;
                            messageBuilder.Append(MakeRfc822(item.FileName, ref bytes));
                            literalBytes.Add(bytes!);
                        }
                        else
                        {
                            // An unrecognized item is echoed with an empty value instead of
                            // failing the whole fetch.
                            messageBuilder.Append(messageDataItem + " () ");
                        }
                        break;
                }
            }

            // Number is offset by one to give the 1-based sequence number shown to the client.
            string strLine = $"* {item.Number + 1} FETCH ({StringUtils.RemoveTrailingBlanks(StringUtils.NormalizeText(messageBuilder.ToString()))})";

            if (bufferedOutput)
            {
                if (useUTF)
                {
                    SendLineBufferedUTF(strLine);
                }
                else
                {
                    SendLineBuffered(strLine);
                }
            }
            else
            {
                if (useUTF)
                {
                    // With literals, the reply cannot go out as one string: each literal's byte
                    // block must follow the line announcing its size.
                    if (literalBytes.Count > 0)
                    {
                        // Each literal-producing item ends in "{n}\r\n", so splitting on CRLF
                        // yields one text line per literal. Example: "UID 5 BODY[] {120}\r\nFLAGS
                        // (\\Seen) " splits into two lines for one literal, the second being the
                        // items after it.
                        string[] lines = StringUtils.RemoveTrailingBlanks(StringUtils.NormalizeText(messageBuilder.ToString())).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        // Items after the last literal, such as BODY, make one more line
                        if (lines.Length != literalBytes.Count && lines.Length != literalBytes.Count + 1)
                        {
                            throw new Exception("Error processing literals");
                        }

                        // The first line carries the "* n FETCH (" prefix; every line is followed
                        // at once by the raw bytes of its literal.
                        for (int i = 0; i < literalBytes.Count; i++)
                        {
                            if (i == 0)
                            {
                                SendUTF8Line($"* {item.Number + 1} FETCH ({lines[i].Trim()}");
                            }
                            else
                            {
                                SendUTF8Line(lines[i].Trim());
                            }

                            WriteToLog($"<<buffer of {literalBytes[i].Length} bytes>>");
                            Writer!.BaseStream.Write(literalBytes[i], 0, literalBytes[i].Length);
                        }
                        // Closes the parenthesis, putting any items that followed the last literal
                        // before it on the final line.
                        SendUTF8Line(lines.Length > literalBytes.Count ? $" {lines[^1].Trim()})" : ")");
                    }
                    else
                    {
                        SendUTF8Line(strLine);
                    }
                }
                else
                {
                    SendLine(strLine);
                }
            }
        }

        if (bufferedOutput)
        {
            FlushBufferUTF();
        }

        // The tagged completion text names UID FETCH or FETCH to match the request.
        if (isUid == true)
        {
            SendLineTag(imapCommand.Tag, "OK UID FETCH completed");
        }
        else
        {
            SendLineTag(imapCommand.Tag, "OK FETCH completed");
        }
    }

    /// <summary>
    /// Needs a selected folder; the arguments are split into sequence set and data items, and the
    /// item list is expanded, with isUid passed so UID fetches can be treated as such.
    /// </summary>
    private void ProcessFetchCommand(ImapCommand imapCommand, bool isUid)
    {
        if (RequireLoginAndFolder(imapCommand, true) == false)
        {
            return;
        }

        try
        {
            imapUtils.SplitFetchCommandArguments(imapCommand.Arguments, out string sequence, out string messageDataItems);
            var dataItems = imapUtils.FillMessageDataItems(messageDataItems, isUid);
            SendFetchData(imapCommand, CurrentFolder!, isUid, sequence, dataItems);
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// STORE changes flags on the selected messages in the database, reloads the snapshot, then
    /// reports each updated message and forwards the change to other sessions.
    /// </summary>
    private void ProcessStoreCommand(ImapCommand imapCommand, bool isUid)
    {
        if (RequireLoginAndFolder(imapCommand, true) == false)
        {
            return;
        }

        try
        {
            // The bound is the highest UID for UID STORE and the message count otherwise, as in
            // SendFetchData.
            int uidMax = isUid ? mailHandler.GetUidNext(Account!, CurrentFolder!) - 1 : imapItems.Count;

            //break the arguments into sequence|name|operation|flags-list

            imapUtils.ParseFlagsCommandArgument(imapCommand.Arguments, out string sequence, out string name, out List<string> flags);

            //get numbers from the sequence
            string condition = isUid
                 ? sequenceParser.SequenceToSql(sequence, uidMax, null)
                 : sequenceParser.SequenceToSql(sequence, uidMax, imapItems);

            // The operation name gives the mode: "+FLAGS" adds, "-FLAGS" removes, plain "FLAGS"
            // replaces, and a ".SILENT" suffix suppresses the FETCH replies to this client only.
            bool addFlags = !name.Contains('-');
            bool silent = name.ToLower().Contains("silent");
            // The condition is always parenthesized here, so it combines with the folder
            // conditions inside SetTheFlags.
            condition = "(" + condition + ")";

            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger, "SQL Condition: {cond}", condition);
            // Example: "FLAGS (\\Seen)" first clears all five flags and then sets Seen, whereas
            // "+FLAGS (\\Seen)" skips the clearing.
            if (addFlags && !name.StartsWith('+'))
            {
                // FLAGS without + or - replaces the flags: the ones not listed are cleared first
                mailHandler.SetTheFlags(Account!, CurrentFolder!, ["Seen", "Answered", "Flagged", "Deleted", "Draft"], condition, false);
            }
            int affected = mailHandler.SetTheFlags(Account!, CurrentFolder!, flags.ToArray(), condition, addFlags);
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger, "Updated flags for {count} messages", affected);
            // The sequence set is expanded to numbers again here, to pick which messages to report
            // after the update.
            List<long> indexes = sequenceParser.GetNumbersFromSequence(sequence, uidMax);
            // Reloading after the update gives current flags for the replies and for the other
            // sessions.
            imapItems = mailHandler.GetImapItems(Account!, CurrentFolder!);

            if (isUid)
            {
                // For UID STORE the numbers are UIDs; for plain STORE they are sequence numbers,
                // compared against Index plus one.
                var updated = imapItems.Where(item => indexes.Contains(item.Uid));
                foreach (ImapItem item in updated)
                {
                    string info = $"* {item.Index + 1} FETCH ({MakeFlags(item.Seen, item.Answered, item.Flagged, item.Deleted, item.Draft).Trim()} UID {item.Uid})";
                    if (!silent)
                    {
                        SendLine(info);
                    }

                    // Other sessions are told even when SILENT hides the reply from this client.
                    SendStatusChange(info);

                }
                SendLineTag(imapCommand.Tag, "OK UID STORE completed");
            }
            else
            {
                var updated = imapItems.Where(item => indexes.Contains(item.Index + 1));
                foreach (ImapItem item in updated)
                {
                    string info = $"* {item.Index + 1} FETCH ({MakeFlags(item.Seen, item.Answered, item.Flagged, item.Deleted, item.Draft).Trim()})";
                    if (!silent)
                    {
                        SendLine(info);
                    }
                    SendStatusChange(info);
                }
                SendLineTag(imapCommand.Tag, "OK STORE completed");
            }
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// Removes every message flagged Deleted from disk, from imapItems and finally from the
    /// database, reporting each removal as EXPUNGE; silent only suppresses the tagged OK, which
    /// CLOSE uses.
    /// </summary>
    private void ProcessExpungeCommand(ImapCommand imapCommand, bool silent = false)
    {
        // Returns the position of the first message flagged Deleted in the current snapshot, or -1
        // when none is left.
        int GetDeletedMessageIndex()
        {
            for (int index = 0; index < imapItems.Count; index++)
            {
                if (imapItems[index].Deleted == true)
                {
                    return index;
                }
            }

            return -1;
        }

        if (RequireLoginAndFolder(imapCommand, true) == false)
        {
            return;
        }

        try
        {
            List<int> ids = new();
            //process in a loop until every message marked deleted has been removed
            while (true)
            {
                //find a message that is marked Deleted, but process only one at a time in order to
                //allow connected clients to renumber remaining messages properly
                int deletedIndex = GetDeletedMessageIndex();

                //proceed only if there is such a message
                if (deletedIndex > -1)
                {
                    //remove message
                    ids.Add(imapItems[deletedIndex].RecNo);
                    // Example: five messages with numbers 2 and 4 deleted; the first round removes
                    // position 2 and reports "* 2 EXPUNGE", then the old fourth message sits at 3
                    // and is reported as "* 3 EXPUNGE".
                    File.Delete(helpers.GenerateEmailFileName(Account!, imapItems[deletedIndex].Uidl, CurrentFolder!));

                    //remove the item from the imap collection
                    imapItems.RemoveAt(deletedIndex);

                    //inform the client about the change
                    SendLine($"* {deletedIndex + 1} EXPUNGE");
                    SendStatusChange($"* {deletedIndex + 1} EXPUNGE");
                }
                else
                {
                    break;
                }
            }

            // Records are removed in one batch after all files are gone, using the record numbers
            // gathered in the loop.
            int res = mailHandler.DeleteMessagesFromDatabase(ids);
            logger.LogDebug("Deleted {count} records from the \"messages\" table", res);

            //inform the client about the change
            SendLine($"* {imapItems.Count} EXISTS");
            // The EXISTS line above is sent either way; only the tagged OK depends on silent.
            if (silent == false)
            {
                SendLineTag(imapCommand.Tag, "OK EXPUNGE completed");
            }
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// CLOSE sends pending changes, expunges silently, then drops the selection so commands needing
    /// a folder are refused until the next SELECT.
    /// </summary>
    private void ProcessCloseCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, true) == false)
        {
            return;
        }

        try
        {
            CheckStatus();
            ProcessExpungeCommand(imapCommand, true);
            imapItems.Clear();
            // An empty name counts as no selection in RequireLoginAndFolder.
            CurrentFolder = "";
            SendLineTag(imapCommand.Tag, "OK CLOSE completed");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// APPEND stores the literal that Execute read with the command line into the named mailbox,
    /// which need not be the selected one.
    /// </summary>
    private void ProcessAppendCommand(ImapCommand imapCommand, string literal)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }

        try
        {
            imapUtils.ParseAppendCommandArgument(imapCommand.Arguments, out string mailboxName, out List<string> messageFlags, out DateTime messageDateTime, out int literalSize);
            mailboxName = SanitizeFolderName(mailboxName);
            // A size of -1 means the arguments carried no literal marker, so there is no message
            // to store.
            if (literalSize == -1)
            {
                throw new Exception("Invalid arguments");
            }

            int uidValidity = mailHandler.GetUidlValidity(Account!, mailboxName);
            // Delivery returns the new message's UID, which then keys the flag update for this one
            // message.
            int uid = mailHandler.DeliverMailToMailboxAsync(Account!, mailboxName, literal, "").Result;
            if (messageFlags.Count > 0)
                mailHandler.SetTheFlags(Account!, mailboxName, messageFlags.ToArray(), $"Uid={uid}", true);
            SendLineTag(imapCommand.Tag, "OK APPEND completed");

            // The new message count goes to other sessions on the same account and folder as an
            // untagged EXISTS line.
            SendStatusChange($"* {mailHandler.GetCountOfMessages(Account!, mailboxName)} EXISTS");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// UID commands are re-parsed from the tag plus the remaining arguments, so "A1 UID FETCH 1:*
    /// FLAGS" becomes "A1 FETCH 1:* FLAGS" with FETCH as the command.
    /// </summary>
    private void ProcessUidCommand(ImapCommand origImapCommand)
    {
        ImapCommand imapCommand = new(origImapCommand.Tag + " " + origImapCommand.Arguments);
        switch (imapCommand.Command.ToLower())
        {
            case "fetch":
                ProcessFetchCommand(imapCommand, true);
                break;
            case "store":
                ProcessStoreCommand(imapCommand, true);
                break;
            case "copy":
                ProcessCopyCommand(imapCommand, true);
                break;
            case "search":
                ProcessSearchCommand(imapCommand, true);
                break;
            default:
                SendLineTag(imapCommand.Tag, "BAD Unkonwn UID command");
                break;
        }
    }

    /// <summary>
    /// RENAME parses the old and new names, sanitizes both and leaves the actual move to
    /// mailHandler.
    /// </summary>
    private void ProcessRenameCommand(ImapCommand imapCommand)
    {
        if (RequireLoginAndFolder(imapCommand, false) == false)
        {
            return;
        }

        try
        {
            imapUtils.ParseRenameCommand(imapCommand.Arguments, out string oldMailboxName, out string newMailboxName);
            mailHandler.RenameMailbox(Account!, SanitizeFolderName(oldMailboxName), SanitizeFolderName(newMailboxName));

            SendLineTag(imapCommand.Tag, "OK RENAME completed");
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// COPY maps the sequence or UID set to record numbers in the selected folder and copies those
    /// records to an existing destination folder.
    /// </summary>
    private void ProcessCopyCommand(ImapCommand imapCommand, bool isUid)
    {
        if (RequireLoginAndFolder(imapCommand, true) == false)
        {
            return;
        }

        try
        {
            //parse message range and destination mailbox name
            imapUtils.ParseCopyCommand(imapCommand.Arguments, out string messageRange, out string destinationMailboxName);

            //check that the destination folder exists
            destinationMailboxName = SanitizeFolderName(destinationMailboxName);
            // The TRYCREATE code in the error text tells the client the destination must be
            // created first.
            if (!Directory.Exists(helpers.GenerateFolderName(Account!, destinationMailboxName, false)))
            {
                throw new Exception("[TRYCREATE] Destination folder does not exist");
            }

            //figure out the message indexes to work with
            int maxUID = isUid ? mailHandler.GetUidNext(Account!, CurrentFolder!) - 1 : imapItems.Count;
            // The bound follows the same rule as FETCH and STORE: highest UID for UID COPY,
            // message count otherwise.
            List<long> indexes = sequenceParser.GetNumbersFromSequence(messageRange, maxUID);
            imapItems = mailHandler.GetImapItems(Account!, CurrentFolder!);

            List<int> recNumbers = new();
            if (isUid)
            {
                // In UID mode only messages whose UID is in the set are copied; UIDs with no
                // message are skipped.
                for (int i = 0; i < imapItems.Count; i++)
                {
                    int uid = imapItems[i].Uid;
                    if (indexes.Contains(uid))
                    {
                        recNumbers.Add(imapItems[i].RecNo);
                    }
                }

                mailHandler.CopyMessages(Account!, CurrentFolder!, destinationMailboxName, recNumbers);
                SendLineTag(imapCommand.Tag, "OK UID COPY completed");
            }
            else
            {
                // Sequence numbers are 1-based, so number 1 maps to imapItems[0]; a number past
                // the list throws and is reported as BAD.
                foreach (int i in from v in indexes select (int)v)
                {
                    recNumbers.Add(imapItems[i - 1].RecNo);
                }

                mailHandler.CopyMessages(Account!, CurrentFolder!, destinationMailboxName, recNumbers);
                SendLineTag(imapCommand.Tag, "OK COPY completed");
            }
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// SEARCH uses a SQL query when every key is supported by it, and otherwise tests each message
    /// in the snapshot with SearchKeysMatch.
    /// </summary>
    private void ProcessSearchCommand(ImapCommand imapCommand, bool isUid)
    {
        // Maps a UID to its 0-based position in the snapshot, or -1 when the UID is not there.
        int GetMessageNo(int uid)
        {
            for (int i = 0; i < imapItems.Count; i++)
            {
                ImapItem item = imapItems[i];
                if (item.Uid == uid)
                {
                    return i;
                }
            }

            return -1;
        }

        if (RequireLoginAndFolder(imapCommand, true) == false)
        {
            return;
        }

        try
        {
            int maxUid = isUid ? mailHandler.GetUidNext(Account!, CurrentFolder!) : imapItems.Count;
            List<string> strings = imapUtils.ParseSearchCommandArgument(imapCommand.Arguments, maxUid);

            StringBuilder numbersBuilder = new();
            bool fallback = true;

            // Keys that the SQL path cannot handle; when the first word of any parsed key matches
            // one of them, case-insensitively, matching switches to the per-message path.
            string[] unsupportedCommands = new string[]
            {
                "charset",
                "bcc",
                "body",
                "text",
                "cc",
                "keyword",
                "or",
                "sentbefore",
                "senton",
                "sentsince",
                "to",
                "uid",
                "unkeyword",
                "savedbefore",
                "savedon",
                "savedsince",
                "savedatesupported"
            };

            foreach (string s in strings)
            {
                List<string> words = StringUtils.SplitString(s);
                foreach (string unsupportedCommand in unsupportedCommands)
                {
                    if (String.Compare(words[0], unsupportedCommand, true) == 0)
                    {
                        fallback = false;
                        break;
                    }
                }

                if (fallback == false)
                {
                    break;
                }
            }

            // fallback stays true only when no key in the list above was found, and that selects
            // the SQL path.
            if (fallback == true)
            {
                string condition = imapUtils.MakeSqlString(strings, isUid, maxUid, imapItems);
                // The query returns UIDs; UID SEARCH reports them directly, plain SEARCH converts
                // each to its sequence number.
                foreach (int number in mailHandler.GetSearchResults(Account!, CurrentFolder!, condition))
                {
                    if (isUid)
                    {
                        numbersBuilder.Append(number.ToString() + " ");
                    }
                    else
                    {
                        // Example: UIDs 10, 12 and 15 in the snapshot; a hit on UID 12 is at
                        // position 1 and is reported as 2.
                        int index = GetMessageNo(number);
                        numbersBuilder.Append((index + 1).ToString() + " ");
                    }
                }
                string numbers = StringUtils.NormalizeText(numbersBuilder.ToString()).Trim();
                if (numbers.Length > 0)
                {
                    SendLine("* SEARCH " + numbers);
                }
                else
                {
                    SendLine("* SEARCH");
                }
                SendLineTag(imapCommand.Tag, "OK Search completed");
            }
            else if (isUid)
            {
                // Each message is tested on its own with its UID, sequence number and the folder
                // size, and UID SEARCH collects the matching UIDs.
                for (int i = 0; i < imapItems.Count; i++)
                {
                    ImapItem item = imapItems[i];
                    int uid = item.Uid;
                    if (imapUtils.SearchKeysMatch(Account!, imapItems.Count, uid, i + 1, CurrentFolder!, item, strings))
                    {
                        if (numbersBuilder == null)
                        {
                            SendLine("* SEARCH " + uid.ToString());
                        }
                        else
                        {
                            numbersBuilder.Append(uid.ToString() + " ");
                        }
                    }
                }
                if (numbersBuilder != null)
                {
                    string numbers = StringUtils.NormalizeText(numbersBuilder.ToString()).Trim();
                    if (numbers.Length > 0)
                    {
                        SendLine("* SEARCH " + numbers);
                    }
                    else
                    {
                        SendLine("* SEARCH");
                    }
                }
                SendLineTag(imapCommand.Tag, "OK SEARCH completed");
            }
            else
            {
                // The plain SEARCH variant of the loop above collects sequence numbers instead of
                // UIDs.
                for (int i = 0; i < imapItems.Count; i++)
                {
                    int uid = imapItems[i].Uid;
                    if (imapUtils.SearchKeysMatch(Account!, imapItems.Count, uid, i + 1, CurrentFolder!, imapItems[i], strings))
                    {
                        if (numbersBuilder == null)
                        {
                            SendLine("* SEARCH " + (i + 1).ToString());
                        }
                        else
                        {
                            numbersBuilder.Append((i + 1).ToString() + " ");
                        }
                    }
                }

                if (numbersBuilder != null)
                {
                    string numbers = StringUtils.NormalizeText(numbersBuilder.ToString()).Trim();
                    if (numbers.Length > 0)
                    {
                        SendLine("* SEARCH " + numbers);
                    }
                    else
                    {
                        SendLine("* SEARCH");
                    }
                }
                SendLineTag(imapCommand.Tag, "OK SEARCH completed");
            }
        }
        catch (Exception ex)
        {
            SendError(imapCommand.Tag, ex.Message);
        }
    }

    /// <summary>
    /// Answers CHECK with OK alone; no state is read or changed.
    /// </summary>
    private void ProcessCheckCommand(ImapCommand imapCommand)
    {
        SendLineTag(imapCommand.Tag, "OK CHECK completed");
    }

    /// <summary>
    /// NOOP is how a non-idling client picks up queued changes from other sessions.
    /// </summary>
    private void ProcessNoopCommand(ImapCommand imapCommand)
    {
        CheckStatus();
        SendLineTag(imapCommand.Tag, "OK NOOP completed");
    }

    /// <summary>
    /// Runs the whole session: refuses banned, locked-out or excess connections by throwing after a
    /// BAD line, sends the greeting, then handles commands until LOGOUT or a lost connection.
    /// </summary>
    public override void Execute()
    {
        if (IsBanned)
        {
            SendLine("BAD Your IP address is locked out");
            logger.LogError("Attempt to connect from a banned IP address {ipAddress}", Peer);
            throw new Exception("Connection from banned address");
        }

        // The lockout check also yields its expiry time, which is logged with the refusal.
        if (autoLockout.IsLocked(Peer!, out DateTime lockExpires))
        {
            SendLine("BAD Your IP address is locked out");
            logger.LogError("Attempt to connect from a locked out IP address {ipAddress}. Expires at {lockExpires}", Peer, lockExpires);
            throw new Exception("Connection from locked out address");
        }

        // A limit of 0 or less turns the connection cap off.
        int limit = services.Imap.Limit;
        if (limit > 0)
        {
            if (connectionList.GetCount(ProtocolType) > limit)
            {
                SendLine("BAD Server busy, please try later");
                logger.LogWarning("IMAP server is busy: allowed {Allowed}, current {Current}", limit, connectionList.GetCount(ProtocolType));
                throw new Exception("Too many IMAP connections");
            }
        }

        SendLine("* OK " + GenerateGreeting(services.Imap.Greeting));

        bool quitSession = false;

        // Every session starts without TLS switched on by STARTTLS, which CAPABILITY and the
        // starttls case both rely on.
        startTlsActive = false;

        do
        {
            ImapCmd? rc = ReceiveImapCommand();
            string? receivedCommand = rc.CommandData;
            // A null line means the peer disconnected; quitSession ends the loop after this pass.
            if (receivedCommand == null)
            {
                logger.LogError("Connection was unexpectedly interrupted by remote host");
                quitSession = true;
            }
            string strLiteral = rc.Literal;

            ImapCommand imapCommand = new(receivedCommand!);

            // While idling, only the line "done", in any case, is accepted; everything else gets
            // BAD, and continue skips the normal dispatch.
            if (InIdleState)
            {
                if (String.Compare(rc.CommandData, "done", true) == 0)
                {
                    ProcessDoneCommand();
                }
                else
                {
                    SendError(imapCommand.Tag, " Not supported in IDLE state");
                }
                continue;
            }

            switch (imapCommand.Command.ToLower(cultureInfo))
            {
                case "capability":
                    ProcessCapabilityCommand(imapCommand);
                    break;
                case "starttls":
                    // The same conditions as in CAPABILITY: a certificate must exist and TLS must
                    // not be active already.
                    if ((!startTlsActive) && (certificate.Cert != null))
                    {
                        if (IsSecure)
                        {
                            SendError(imapCommand.Tag, "Not supported in TLS mode");
                            break;
                        }
                        else
                        {
                            // The tagged OK must go out before switching, because the client
                            // starts the TLS handshake only after reading it.
                            SendLineTag(imapCommand.Tag, "OK Begin TLS negotiation now");
                            SwitchToSSL();
                            break;
                        }
                    }
                    else
                    {
                        SendError(imapCommand.Tag, "Not supported");
                        break;
                    }
                case "login":
                    ProcessLoginCommand(imapCommand);
                    // Expired messages for the account are removed right after each login attempt.
                    mailHandler.DeleteExpiredMessagesAsync(Account!).Wait();
                    break;
                case "authenticate_plain":
                    ProcessAuthenticatePlainCommand(imapCommand);
                    mailHandler.DeleteExpiredMessagesAsync(Account!).Wait();
                    break;
                case "authenticate_login":
                    ProcessAuthenticateLoginCommand(imapCommand);
                    mailHandler.DeleteExpiredMessagesAsync(Account!).Wait();
                    break;
                case "logout":
                    ProcessLogoutCommand(imapCommand);
                    // quitSession ends the loop once the LOGOUT reply has been sent.
                    quitSession = true;
                    break;
                case "list":
                    ProcessListCommand(imapCommand);
                    break;
                case "obreset":
                    ProcessOBResetCommand(imapCommand);
                    break;
                case "lsub":
                    ProcessLSubCommand(imapCommand);
                    break;
                case "subscribe":
                    ProcessSubscribeCommand(imapCommand);
                    break;
                case "unsubscribe":
                    ProcessUnsubscribeCommand(imapCommand);
                    break;
                case "create":
                    ProcessCreateCommand(imapCommand);
                    break;
                case "delete":
                    ProcessDeleteCommand(imapCommand);
                    break;
                case "select":
                    ProcessSelectCommand(imapCommand, false);
                    break;
                case "examine":
                    ProcessSelectCommand(imapCommand, true);
                    break;
                case "status":
                    ProcessStatusCommand(imapCommand);
                    break;
                case "idle":
                    ProcessIdleCommand(imapCommand);
                    break;
                case "fetch":
                    ProcessFetchCommand(imapCommand, false);
                    break;
                case "store":
                    ProcessStoreCommand(imapCommand, false);
                    break;
                case "expunge":
                    ProcessExpungeCommand(imapCommand);
                    break;
                case "close":
                    ProcessCloseCommand(imapCommand);
                    break;
                case "append":
                    // The literal read with the command line is passed only to APPEND.
                    ProcessAppendCommand(imapCommand, strLiteral);
                    break;
                case "rename":
                    ProcessRenameCommand(imapCommand);
                    break;
                case "copy":
                    ProcessCopyCommand(imapCommand, false);
                    break;
                case "search":
                    ProcessSearchCommand(imapCommand, false);
                    break;
                case "noop":
                    ProcessNoopCommand(imapCommand);
                    break;
                case "check":
                    ProcessCheckCommand(imapCommand);
                    break;
                case "uid":
                    ProcessUidCommand(imapCommand);
                    break;
                default:
                    // Unknown command words get a tagged BAD and the session continues.
                    SendLineTag(imapCommand.Tag, "BAD Unknown command");
                    break;
            }
        } while (!quitSession);
    }
}
