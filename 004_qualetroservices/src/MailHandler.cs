/*
 * Stores each mailbox message twice: as a .eml file named by its UIDL under the account's folder
 * directory, and as a row in the SQLite messages table holding its per-folder UID, flags, headers
 * and search fields. Delivery and copy paths parse the headers, take the folder's next UID from
 * its folderinfo.json under a lock shared by every instance, insert the row and then write the
 * file. AdjustMailboxesAsync later brings the files and rows back in step. Outgoing mail uses a
 * separate queue of deliveryqueue rows plus outbox files: GetDeliveryItemsAsync picks due rows,
 * StartDeliveryAsync marks them as taken, and EndDeliveryAsync or RetryDeliveryItemAsync closes or
 * reschedules them. POP and IMAP reads, flag changes and searches query the messages table, scoped
 * by group, user and folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using qualetro.data;
using qualetro.mime;
using qualetro.utils;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Text;

namespace qualetro.services
{
    /// <summary>
    /// Every query runs on the one SqliteConnection passed in. Paths that insert, reconcile, look
    /// up by UID or move map an empty ParentGroupId to "_default"; the other queries bind
    /// ParentGroupId exactly as it is.
    /// </summary>
    public class MailHandler : IMailHandler
    {
        private readonly IConfiguration _config;
        private readonly IHelpers _helpers;
        private readonly ILogger<MailHandler> _logger;
        private readonly IAccountList _accountList;
        private readonly IAccountOptionsHandler _accountOptionsHandler;
        private readonly SqliteConnection _sqliteConnection;
        /// <summary>
        /// Outbox directory path, ending in "outbox/". The trailing separator matters because the
        /// queue methods build file paths by plain string concatenation, not Path.Combine.
        /// </summary>
        private readonly string outbox;
        /// <summary>
        /// Static, so one gate covers every MailHandler instance in the process. It is held while a
        /// folder's UidNext is read and advanced, so two callers never get the same UID.
        /// </summary>
        private static readonly SemaphoreSlim uidLock = new(1, 1);

        public MailHandler(IConfiguration config, IHelpers helpers, ILogger<MailHandler> logger, IAccountList accountList, IAccountOptionsHandler accountOptionsHandler, SqliteConnection conn)
        {
            _config = config;
            _helpers = helpers;
            _logger = logger;
            _accountList = accountList;
            _accountOptionsHandler = accountOptionsHandler;
            _sqliteConnection = conn;
            // With no Storage:Data setting, the outbox becomes "data/outbox/" after NormalizePath,
            // relative to the working directory.
            outbox = Path.Combine(StringUtils.NormalizePath(_config.GetValue<string>("Storage:Data") ?? "data/", false), "outbox/");
        }

        /// <summary>
        /// Scans only the header block: reading stops at the first empty line, which separates
        /// headers from body, or at the end of the text. The header lines are returned re-joined
        /// with AppendLine, and the Subject value is returned separately.
        /// </summary>
        private static void RetrieveHeadersAndSubject(string mailData, out string subject, out string headers)
        {
            var sb = new System.Text.StringBuilder();
            subject = "";
            using var sr = new StringReader(mailData);
            var isSubject = false;
            while (true)
            {
                var li = sr.ReadLine();
                // A null line (end of text) and an empty line (end of headers) both end the scan,
                // so headers holds only the lines before the body.
                if (string.IsNullOrEmpty(li)) break;
                sb.AppendLine(li);
                // Folded header lines start with a space or tab. Any such line that follows the
                // subject is joined to it with one extra space, and its own leading whitespace is
                // kept. For example, "Subject: Hello" followed by "\tWorld" gives "Hello \tWorld".
                // The first line that does not start with whitespace ends the subject.
                if (isSubject)
                {
                    if (li.StartsWith(' ') || li.StartsWith('\t'))
                    {
                        subject += " " + li;
                    }
                    else
                    {
                        isSubject = false;
                    }
                }
                // The match ignores case, and li[8..] drops the first eight characters, the length
                // of "Subject:". For example, "Subject: Hi there" gives " Hi there", which is
                // trimmed to "Hi there". If a later header also starts with "subject", it replaces
                // the value.
                if (li.StartsWith("subject", StringComparison.CurrentCultureIgnoreCase))
                {
                    subject = li[8..].Trim();
                    isSubject = true;
                }
            }
            headers = sb.ToString();
        }

        /// <summary>
        /// Reconciles one folder directory with the messages table in two passes. First, every .eml
        /// file with no matching row gets a new row. Then every row whose file is gone is deleted.
        /// folderName is a full directory path here; its last segment is the FolderName stored in
        /// the rows.
        /// </summary>
        private async Task AdjustFolderAsync(Account account, string folderName)
        {
            try
            {
                async Task<bool> IsUidlPresent(string uidl)
                {
                    await using var cmd = _sqliteConnection.CreateCommand();
                    cmd.CommandText = "SELECT Count(RecNo) from messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND UIDL=@Uidl";
                    cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
                    cmd.Parameters.AddWithValue("@UserId", account.Id);
                    cmd.Parameters.AddWithValue("@FolderName", Path.GetFileName(folderName));
                    cmd.Parameters.AddWithValue("@Uidl", uidl);
                    var result = await cmd.ExecuteScalarAsync();
                    // Presence means a count of exactly one. A count of zero, and equally a count
                    // of two or more, reads as absent, so the caller inserts a row for that file.
                    return result != null && result != DBNull.Value && Convert.ToInt32(result) == 1;
                }

                async Task<List<string>> GetAllUidls()
                {
                    await using var cmd = _sqliteConnection.CreateCommand();
                    cmd.CommandText = "SELECT UIDL FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName";
                    cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
                    cmd.Parameters.AddWithValue("@UserId", account.Id);
                    cmd.Parameters.AddWithValue("@FolderName", Path.GetFileName(folderName));

                    var uidls = new List<string>();
                    await using var reader = await cmd.ExecuteReaderAsync();
                    while (reader.Read())
                    {
                        uidls.Add(reader["UIDL"].ToString().Trim());
                    }
                    return uidls;
                }

                async Task DeleteUidl(string uidl)
                {
                    await using var cmd = _sqliteConnection.CreateCommand();
                    // The match is on UIDL alone. UIDLs are new GUIDs for each stored file, so one
                    // value names one message.
                    cmd.CommandText = "DELETE FROM messages WHERE UIDL=@Uidl";
                    cmd.Parameters.AddWithValue("@Uidl", uidl);
                    await cmd.ExecuteNonQueryAsync();
                }

                // The UIDL is the file name without its extension. Only top-level .eml files
                // count; subdirectories and other files are ignored.
                var emailFiles = Directory.GetFiles(folderName, "*.eml");
                _logger.LogDebug("Adjusting mail folder {folderName} for account {accountId}. {count} files", folderName, account.Id, emailFiles.Length);

                foreach (var fileName in emailFiles)
                {
                    var uidl = Path.GetFileNameWithoutExtension(fileName);
                    var isPresent = await IsUidlPresent(uidl);
                    if (!isPresent)
                    {
                        _logger.LogDebug("UIDL {uidl} was not found", uidl);
                        // A row inserted here gets the next UID of the folder and a Received time
                        // of now, not the original arrival time. Seen and the other flags start
                        // false, and Recent starts true.
                        await PutToMessagesTableAsync(account, Path.GetFileName(folderName), File.ReadAllText(fileName), uidl);
                    }
                }

                var lstUidl = await GetAllUidls();
                foreach (var uidl in lstUidl)
                {
                    // The file path is rebuilt from the UIDL and folder name through
                    // GenerateEmailFileName, the same naming used when files are written. A row
                    // with no file on disk is therefore removed.
                    if (!File.Exists(_helpers.GenerateEmailFileName(account, uidl, Path.GetFileName(folderName))))
                    {
                        _logger.LogDebug("Deleting uidl {uidl} from the database", uidl);
                        await DeleteUidl(uidl);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error {error}", ex.Message);
            }
        }

        /// <summary>
        /// Runs at most once per adjustmentDays (10) days. It creates any missing outbox, group and
        /// account directories, then reconciles every subfolder of every account.
        /// </summary>
        public async Task AdjustMailboxesAsync()
        {
            int adjustmentDays = 10;
            DateTime lastAdjustment = await _helpers.GetLastAdjustmentDateAsync();

            // Example: with a last run on the 1st, a call on the 8th compares the 1st with the 8th
            // minus 10 days, which is before the 1st, so it returns. A call on the 12th compares
            // with the 2nd, which is after the 1st, so it runs.
            if (lastAdjustment > DateTime.Now.AddDays(-adjustmentDays))
            {
                _logger.LogInformation("Last account adjustment was done on {date}. Next - after {nextDate}.", lastAdjustment, lastAdjustment.AddDays(adjustmentDays));
                return;
            }

            if (!Directory.Exists(outbox))
            {
                _logger.LogInformation("Outbox does not exist. Creating {outbox}", outbox);
                Directory.CreateDirectory(outbox);
            }

            var lstAccounts = await _accountList.GetAllAccountsAsync();
            _logger.LogInformation("Adjusting {Count} accounts", lstAccounts.Count);

            foreach (var account in lstAccounts)
            {
                var domainGroupFolderName = _helpers.GenerateDomainGroupFolderName(account.ParentGroupId);
                if (!Directory.Exists(domainGroupFolderName))
                {
                    _logger.LogInformation("Domain group folder {dgFolderName} does not exist. Creating it", domainGroupFolderName);
                    Directory.CreateDirectory(domainGroupFolderName);
                }

                string accountMailboxFolder = StringUtils.NormalizePath(Path.Combine(domainGroupFolderName, account.Id), false);

                if (!Directory.Exists(accountMailboxFolder))
                {
                    _logger.LogInformation("Account folder {accountFolderName} does not exist. Creating it", accountMailboxFolder);
                    Directory.CreateDirectory(accountMailboxFolder);
                }


                // Only the direct subdirectories of the account folder are treated as mail
                // folders; nested directories are not visited.
                string[] folders = Directory.GetDirectories(accountMailboxFolder);
                foreach (string folder in folders)
                {
                    await AdjustFolderAsync(account, folder);
                }
            }

            _logger.LogInformation("Adjustement has been completed");
            // The date is stored only after every account has been walked. An exception before
            // this point, for example while listing accounts, leaves the old date, so the next
            // call tries again.
            await _helpers.SetLastAdjustmentDateAsync(DateTime.Now);
        }

        /// <summary>
        /// Creates the protocol log directory only when Storage:UseProtocolLogs is true. The path
        /// defaults to "logs/proto/".
        /// </summary>
        public void CreateProtocolLogsDirectory()
        {
            var useProtoLogs = _config.GetValue<bool?>("Storage:UseProtocolLogs") ?? false;
            var protocolLogsPath = _config.GetValue<string>("Storage:ProtocolLogsPath") ?? "logs/proto/";
            if (useProtoLogs)
            {
                if (!Directory.Exists(protocolLogsPath))
                {
                    Directory.CreateDirectory(protocolLogsPath);
                }
            }
        }

        /// <summary>
        /// Acts only when the protocol log directory already exists. If logging is on, it deletes
        /// the files at its top level and keeps the directory. If logging is off, it removes the
        /// whole directory tree.
        /// </summary>
        public void ClearProtocolLogs()
        {
            // Directory.GetFiles is not recursive, so files in subdirectories are left in place.
            // The count returned is the number of files deleted.
            int WipeFiles(string path)
            {
                var lstFiles = Directory.GetFiles(path);
                int count = 0;
                foreach (var fileName in lstFiles)
                {
                    File.Delete(fileName);
                    count++;
                }
                return count;
            }

            var useProtoLogs = _config.GetValue<bool?>("Storage:UseProtocolLogs") ?? false;
            var protocolLogsPath = _config.GetValue<string>("Storage:ProtocolLogsPath") ?? "logs/proto/";
            if (Directory.Exists(protocolLogsPath))
            {
                if (useProtoLogs)
                {
                    if (!Directory.Exists(protocolLogsPath))
                    {
                        Directory.CreateDirectory(protocolLogsPath);
                    }
                    else
                    {
                        var count = WipeFiles(protocolLogsPath);
                        _logger.LogInformation("Deleted {Count} protocol log files", count);
                    }
                }
                else
                {
                    if (Directory.Exists(protocolLogsPath))
                    {
                        try
                        {
                            // With logging off the directory and everything in it are removed. Any
                            // failure, such as a file in use, is ignored and the directory is
                            // simply left.
                            Directory.Delete(protocolLogsPath, true);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts one messages row and returns the UID it was given. The subject and raw headers
        /// come from RetrieveHeadersAndSubject, and the From value comes from MimeMessage parsing
        /// of those headers. mailFrom is stored in FromAddress and the header From in FromAddr. The
        /// new row starts unseen, unanswered, unflagged, not deleted, not a draft and recent.
        /// </summary>
        private async Task<int> PutToMessagesTableAsync(Account account, string folderName, string mailData, string uidl, string mailFrom = "")
        {
            RetrieveHeadersAndSubject(mailData, out string subject, out string headers);
            var parsedHeaders = MimeMessage.LoadHeaders(headers);
            var from = parsedHeaders.Headers.GetFieldValue("From");

            await using var cmd = _sqliteConnection.CreateCommand();
            // The folder's next UID is read and moved on by one caller at a time, across all MailHandlers
            await uidLock.WaitAsync();
            try
            {
                // folderName is a bare folder name here. It selects folderinfo.json under the
                // mailbox root and also becomes the row's FolderName.
                var uid = GetUidNext(account, folderName);
                cmd.CommandText = "INSERT INTO messages (GroupId,UserId,FolderName,UIDL,Uid,Received,Size,Seen,Answered,Flagged,Deleted,Draft,Recent,Headers,Subject,FromAddress,FromAddr,SXSubject,SXFromAddr) VALUES (@GroupId,@UserId,@FolderName,@UIDL,@Uid,@Received,@Size,false,false,false,false,false,true,@Headers,@Subject,@FromAddress,@FromAddr,@SXSubject,@SXFromAddr)";
                cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                cmd.Parameters.AddWithValue("@UIDL", uidl);
                cmd.Parameters.AddWithValue("@Uid", uid);
                cmd.Parameters.AddWithValue("@Received", DateTime.Now);
                // Size is the UTF-8 byte count of the text as passed in. A two-byte character
                // therefore counts as two.
                cmd.Parameters.AddWithValue("@Size", Encoding.UTF8.GetByteCount(mailData));
                cmd.Parameters.AddWithValue("@Headers", headers);
                cmd.Parameters.AddWithValue("@Subject", subject);
                cmd.Parameters.AddWithValue("@FromAddress", mailFrom);
                cmd.Parameters.AddWithValue("@FromAddr", from);
                // SXSubject and SXFromAddr are filled from StringUtils.GetSoundexForSentence,
                // using the parsed Subject and the From value rather than the raw lines.
                cmd.Parameters.AddWithValue("@SXSubject", StringUtils.GetSoundexForSentence(parsedHeaders.Subject));
                cmd.Parameters.AddWithValue("@SXFromAddr", StringUtils.GetSoundexForSentence(from));
                await cmd.ExecuteNonQueryAsync();

                _logger.LogDebug("Message with UIDL {uidl} has been inserted into the database for account {account}, folder {folderName}", uidl, account.Id, folderName);

                // UidNext advances only after the insert succeeds. If the insert throws, the same
                // UID is handed out again on the next call. Both steps happen inside the lock, so
                // no other caller can read the old value in between.
                IncrementUidNext(account, folderName);
                return uid;
            }
            finally
            {
                uidLock.Release();
            }
        }

        /// <summary>
        /// Stores a new message under a fresh UIDL, 32 hex digits from a GUID in "n" format. It
        /// makes sure the folder directory exists, inserts the row, then writes the file, and
        /// returns the UID assigned in that folder.
        /// </summary>
        public async Task<int> DeliverMailToMailboxAsync(Account account, string folderName, string mailData, string mailFrom = "")
        {
            var UIDL = Guid.NewGuid().ToString("n");
            // Stored, and counted in the messages row, with CRLF line breaks
            mailData = StringUtils.NormalizeText(mailData);

            var mailboxFolder = _helpers.GenerateFolderName(account, folderName, true);
            if (!Directory.Exists(mailboxFolder))
            {
                Directory.CreateDirectory(mailboxFolder);
            }

            // The row is written before the file. If the file write then fails, the row points at
            // a missing file; AdjustFolderAsync removes such rows later, and GetSimpleFetchItems
            // reports them as orphaned.
            var uid = await PutToMessagesTableAsync(account, folderName, mailData, UIDL, mailFrom);

            var fileName = _helpers.GenerateEmailFileName(account, UIDL, folderName);
            File.WriteAllText(fileName, mailData);
            return uid;
        }

        /// <summary>
        /// Copies messages, chosen by RecNo, into destFolder. Each copy gets a new UIDL, its own
        /// row with the next destination UID, and a new file holding the CRLF-normalized text. The
        /// database work sits inside one transaction, committed after the last message.
        /// </summary>
        public void CopyMessages(Account account, string srcFolder, string destFolder, List<int> recNos)
        {
            string GetSrcFileName(int recNo)
            {
                using var cmd = _sqliteConnection.CreateCommand();
                cmd.CommandText = "SELECT UIDL FROM messages WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", recNo);
                // A RecNo with no row makes ExecuteScalar return null, and the null-forgiving
                // operators turn that into an exception that ends the whole copy before Commit.
                var uidl = cmd.ExecuteScalar()!.ToString()!;
                return _helpers.GenerateEmailFileName(account, uidl, srcFolder);
            }

            using var transaction = _sqliteConnection.BeginTransaction();
            foreach (var recNo in recNos)
            {
                var srcFileName = GetSrcFileName(recNo);
                var mailData = File.ReadAllText(srcFileName);
                var newUidl = Guid.NewGuid().ToString("n");

                // The async insert is waited on synchronously, so each message is fully inserted
                // before the next one is read.
                PutToMessagesTableAsync(account, destFolder, mailData, newUidl).Wait();

                // Size in the new row was counted from the source text before normalization, while
                // the file written here holds the normalized text.
                File.WriteAllText(_helpers.GenerateEmailFileName(account, newUidl, destFolder), StringUtils.NormalizeText(mailData));
            }
            transaction.Commit();
        }

        /// <summary>
        /// Finds the UIDL of a message by its UID within one folder. It returns an empty string
        /// when no row matches.
        /// </summary>
        private async Task<string> GetUidlByUid(Account account, string folder, int uid)
        {
            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT UIDL FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND Uid=@Uid";
            cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folder);
            cmd.Parameters.AddWithValue("@Uid", uid);
            return (await cmd.ExecuteScalarAsync())?.ToString().Trim() ?? string.Empty;
        }

        /// <summary>
        /// Copies one message by UID. Nothing happens when the source file is absent, which
        /// includes the case of an unknown UID, where the UIDL is empty. The copy gets a new UIDL
        /// and the next destination UID.
        /// </summary>
        public async Task CopyMessageAsync(Account account, string srcFolder, string destFolder, int uid)
        {
            var srcUidl = await GetUidlByUid(account, srcFolder, uid);
            var srcFileName = _helpers.GenerateEmailFileName(account, srcUidl, srcFolder);
            var destUidl = Guid.NewGuid().ToString("n");
            var destFileName = _helpers.GenerateEmailFileName(account, destUidl, destFolder);
            if (File.Exists(srcFileName))
            {
                var data = File.ReadAllText(srcFileName);
                await PutToMessagesTableAsync(account, destFolder, data, destUidl);
                File.WriteAllText(destFileName, StringUtils.NormalizeText(data));
            }
        }

        /// <summary>
        /// Moves a message by UID. The file keeps its UIDL and changes directory, and the row keeps
        /// its RecNo but gets destFolder and a freshly allocated destination UID.
        /// </summary>
        public async Task MoveMessageAsync(Account account, string srcFolder, string destFolder, int uid)
        {
            var uidl = await GetUidlByUid(account, srcFolder, uid);
            var srcFileName = _helpers.GenerateEmailFileName(account, uidl, srcFolder);
            var destFileName = _helpers.GenerateEmailFileName(account, uidl, destFolder);

            // The file moves first. If File.Move throws, for example because the source is missing
            // or the target already exists, no UID is used up and the row is unchanged.
            File.Move(srcFileName, destFileName);

            int newUid;
            await uidLock.WaitAsync();
            try
            {
                // A UID is reserved by reading and then advancing the destination UidNext under
                // the shared lock, the same way PutToMessagesTableAsync does.
                newUid = GetUidNext(account, destFolder);
                IncrementUidNext(account, destFolder);
            }
            finally
            {
                uidLock.Release();
            }

            await using var cmd = _sqliteConnection.CreateCommand();
            // The row is matched by its old folder and old UID, so this must run after the lookup
            // at the start and must use the source values.
            cmd.CommandText = "UPDATE messages SET FolderName=@DestFolder, Uid=@Uid WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@SrcFolder AND Uid=@SrcUid";
            cmd.Parameters.AddWithValue("@DestFolder", destFolder);
            cmd.Parameters.AddWithValue("@Uid", newUid);
            cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@SrcFolder", srcFolder);
            cmd.Parameters.AddWithValue("@SrcUid", uid);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Queues a message for remote delivery. The deliveryqueue row stores only the bare file
        /// name, and the message text goes to that file in the outbox. The row is due at once and
        /// has IsMailbagDelivery set to 0.
        /// </summary>
        public async Task AppendToDeliveryQueueAsync(RemoteDeliveryItem item)
        {
            var outboxFileName = outbox + Guid.NewGuid().ToString("n") + ".eml";

            await using var cmd = _sqliteConnection.CreateCommand();

            cmd.CommandText = "INSERT INTO deliveryqueue (Created, NextAttemptTime, FromAddress, ToAddresses, TargetDomain, FileName, IsMailbagDelivery, IPAddress, AuthUser)" +
                              " VALUES (@Created, @NextAttemptTime, @From, @To, @TargetDomain, @FileName, 0, @IPAddress, @AuthUser)";
            cmd.Parameters.AddWithValue("@Created", DateTime.Now);
            cmd.Parameters.AddWithValue("@NextAttemptTime", DateTime.Now);
            cmd.Parameters.AddWithValue("@From", item.From);
            // Recipients are joined with commas. GetDeliveryItemsAsync splits on commas again, so
            // an address that itself contains a comma would be cut in two.
            cmd.Parameters.AddWithValue("@To", string.Join<string>(',', item.To));
            cmd.Parameters.AddWithValue("@TargetDomain", item.TargetDomain);
            cmd.Parameters.AddWithValue("@FileName", Path.GetFileName(outboxFileName));
            cmd.Parameters.AddWithValue("@IPAddress", item.IPAddress);
            cmd.Parameters.AddWithValue("@AuthUser", item.AuthUser ?? "");

            await cmd.ExecuteNonQueryAsync();
            // The row is inserted before the file is written. If the write fails, the queue holds
            // a row whose file does not exist.
            File.WriteAllText(outboxFileName, item.Data);
        }

        /// <summary>
        /// Queues a message for one mailbag recipient, with IsMailbagDelivery set to 1 and the
        /// destination server and port taken from the recipient's mailbag. Unlike remote items,
        /// ToAddresses holds only the user part from PickUserName and TargetDomain the part from
        /// PickDomain. AuthUser is not set.
        /// </summary>
        public void AppendToMailbagDeliveryQueue(string ipAddress, string mailFrom, MailbagRecipient recipient, string msgData)
        {
            var fileName = outbox + Guid.NewGuid().ToString("n") + ".eml";

            using var cmd = _sqliteConnection.CreateCommand();

            cmd.CommandText = "INSERT INTO deliveryqueue (Created, NextAttemptTime, FromAddress, ToAddresses, TargetDomain, FileName, IsMailbagDelivery, MailbagServer, MailbagPort, IPAddress)" +
                              " VALUES (@Created, @NextAttemptTime, @From, @To, @TargetDomain, @FileName,1, @MailbagServer, @MailbagPort, @IPAddress)";
            cmd.Parameters.AddWithValue("@Created", DateTime.Now);
            cmd.Parameters.AddWithValue("@NextAttemptTime", DateTime.Now);
            cmd.Parameters.AddWithValue("@From", mailFrom);
            cmd.Parameters.AddWithValue("@To", StringUtils.PickUserName(recipient.EmailAddress));
            cmd.Parameters.AddWithValue("@TargetDomain", StringUtils.PickDomain(recipient.EmailAddress));
            cmd.Parameters.AddWithValue("@FileName", Path.GetFileName(fileName));
            cmd.Parameters.AddWithValue("@MailbagServer", recipient.Mailbag.DestinationServer);
            cmd.Parameters.AddWithValue("@MailbagPort", recipient.Mailbag.DestinationPort);
            cmd.Parameters.AddWithValue("@IPAddress", ipAddress);
            cmd.ExecuteNonQuery();

            //save the email data into the file:
            File.WriteAllText(fileName, msgData);
        }

        /// <summary>
        /// Switches the database to SQLite write-ahead logging. The journal mode is stored in the
        /// database file, so repeating this on every poll leaves it unchanged.
        /// </summary>
        private async Task SetJournalModeAsync()
        {
            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=WAL;";
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns at most maxDeliveryThreads queue items that are due (NextAttemptTime before now)
        /// and are neither being processed nor finished. They are ordered with the latest due time
        /// first. With maxDeliveryThreads at 0 the list is empty.
        /// </summary>
        public async Task<List<IDeliveryItem>> GetDeliveryItemsAsync(int maxDeliveryThreads)
        {
            await SetJournalModeAsync();
            var items = new List<IDeliveryItem>();

            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT RecNo, NextAttemptTime, Attempts, ToAddresses, FromAddress, TargetDomain, FileName, History, IsMailbagDelivery, MailbagServer, MailbagPort" +
                              " FROM deliveryqueue WHERE NextAttemptTime<@CurrentTime AND Processing=0 AND Processed=0 ORDER BY NextAttemptTime DESC";

            cmd.Parameters.AddWithValue("@CurrentTime", DateTime.Now);

            try
            {
                using var reader = cmd.ExecuteReader();
                // Read runs before the count check, so once the limit is reached one more row is
                // read and dropped. The rest of the result is never fetched.
                while (reader.Read() && items.Count < maxDeliveryThreads)
                {
                    items.Add(new DeliveryItem
                    {
                        RecNo = Convert.ToInt32(reader["RecNo"]),
                        NextAttemptTime = Convert.ToDateTime(reader["NextAttemptTime"]),
                        Attempts = Convert.ToInt32(reader["Attempts"]),
                        To = reader["ToAddresses"].ToString().Trim().Split(',', StringSplitOptions.RemoveEmptyEntries).Select((s) => { return s.Trim(); }).ToList(),
                        From = reader["FromAddress"].ToString().Trim(),
                        TargetDomain = reader["TargetDomain"].ToString().Trim(),
                        FileName = reader["FileName"].ToString().Trim(),
                        History = reader["History"].ToString().Trim(),
                        IsMailbagDelivery = Convert.ToBoolean(reader["IsMailbagDelivery"]),
                        MailbagServer = reader["MailbagServer"].ToString().Trim(),
                        MailbagPort = reader["MailbagPort"] == null || reader["MailbagPort"] == DBNull.Value ? 0 : Convert.ToInt32(reader["MailbagPort"])
                    });
                }
            }
            catch (Exception ex)
            {
                // A read or conversion failure is logged and the items gathered so far are still
                // returned. The doubled braces print a literal "{mh}" rather than a placeholder.
                _logger.LogError(ex, "{{mh}} Error: {error}", ex.Message);
            }

            return items;
        }

        /// <summary>
        /// Sets Processing to 1 with a start time. From then on GetDeliveryItemsAsync skips the
        /// item until EndDeliveryAsync or RetryDeliveryItemAsync resets it.
        /// </summary>
        public async Task StartDeliveryAsync(IDeliveryItem item)
        {
            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "UPDATE deliveryqueue SET ProcessingStarted=@ProcessingStarted,Processing=1 WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@ProcessingStarted", DateTime.Now);
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Finishes an item. Without deleting, the row stays with Processing 0 and Processed 1, so
        /// it is never picked again, and ProcessingStarted is overwritten with the end time. With
        /// deleting, both the row and its outbox file are removed.
        /// </summary>
        public async Task EndDeliveryAsync(IDeliveryItem item, bool deleting)
        {
            if (!deleting)
            {
                await using var cmd = _sqliteConnection.CreateCommand();
                cmd.CommandText = "UPDATE deliveryqueue SET ProcessingStarted=@ProcessingStarted,Processing=0,Processed=1 WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@ProcessingStarted", DateTime.Now);
                cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                await using (var cmd = _sqliteConnection.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
                    cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                    await cmd.ExecuteNonQueryAsync();
                    _logger.LogInformation("Delivery item {recNo} has been deleted from outbox", item.RecNo);
                }

                // File.Delete raises no error for a missing file, but it does throw if the outbox
                // directory itself is gone.
                File.Delete(Path.Combine(outbox, item.FileName));
            }
        }

        /// <summary>
        /// Reschedules a failed item. In one command it adds 1 to Attempts, sets the next try to
        /// now plus Services:Delivery:NextAttempt minutes (default 10), clears Processing and
        /// Processed so the item can be picked again, and saves item.History. Example: with no
        /// setting, a retry at 12:00 is due after 12:10.
        /// </summary>
        public async Task RetryDeliveryItemAsync(IDeliveryItem item)
        {
            var NextAttempt = _config.GetValue<int?>("Services:Delivery:NextAttempt") ?? 10;

            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "UPDATE deliveryqueue SET Attempts=Attempts+1 WHERE RecNo=@RecNo;" +
                              " UPDATE deliveryqueue SET NextAttemptTime=@NextAttemptTime,Processing=0,Processed=0,History=@History WHERE RecNo=@RecNo";

            cmd.Parameters.AddWithValue("@NextAttemptTime", DateTime.Now.AddMinutes(NextAttempt));
            cmd.Parameters.AddWithValue("@History", item.History);
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Empties the queue table, then deletes every top-level file in the outbox. It throws if
        /// the outbox directory does not exist.
        /// </summary>
        public void WipeOutbox()
        {
            using (var cmd = _sqliteConnection.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM deliveryqueue";
                cmd.ExecuteNonQuery();
            }
            var files = Directory.GetFiles(outbox);
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }

        private void UpdateRecentFlag(int recNo)
        {
            using var cmd = _sqliteConnection.CreateCommand();

            cmd.CommandText = "UPDATE messages SET Recent=0 WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Lists INBOX messages for POP in order of Received time, giving UIDL and Size. Every row
        /// still flagged Recent is cleared as a side effect, so a later IMAP view no longer counts
        /// these messages as recent.
        /// </summary>
        public List<IPopItem> RetrievePopItems(Account account)
        {
            var items = new List<IPopItem>();
            var lstNewItems = new List<int>();

            using (var cmd = _sqliteConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT RecNo,UIDL,Size,Recent FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName='INBOX' ORDER BY RECEIVED";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    items.Add(new PopItem
                    {
                        UIDL = reader["UIDL"].ToString().Trim(),
                        Size = Convert.ToInt32(reader["Size"]),
                    });
                    if (Convert.ToBoolean(reader["Recent"]))
                    {
                        lstNewItems.Add(Convert.ToInt32(reader["RecNo"]));
                    }
                }
            }

            // The flags are cleared only after the reader's block has ended, so the updates run
            // once the read has finished.
            foreach (var item in lstNewItems)
            {
                UpdateRecentFlag(item);
            }

            return items;
        }

        /// <summary>
        /// Removes the messages that the POP session marked Deleted. Their INBOX files are deleted
        /// first, then the rows, and the count of marked items is returned.
        /// </summary>
        public int PurgePopMessages(Account account, List<IPopItem> items)
        {
            var uidls = new List<string>();
            foreach (var item in items)
            {
                if (item.Deleted)
                {
                    uidls.Add(item.UIDL);
                    File.Delete(_helpers.GenerateEmailFileName(account, item.UIDL, "INBOX"));
                }
            }

            var strSql = new List<string>();
            var cntr = 0;
            while (cntr < uidls.Count)
            {
                strSql.Clear();
                using var cmd = _sqliteConnection.CreateCommand();
                // UIDLs go into the IN list in batches of up to ten, named @Uidl0 to @Uidl9, with
                // a new command for each batch. Example: 23 UIDLs run as batches of 10, 10 and 3.
                // With no deleted items the loop never runs and 0 is returned.
                for (int i = 0; i < 10 && cntr < uidls.Count; cntr++, i++)
                {
                    strSql.Add("@Uidl" + i);
                    cmd.Parameters.AddWithValue("@Uidl" + i, uidls[cntr]);
                }
                cmd.CommandText = $"DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName='INBOX' AND UIDL IN ({string.Join(',', strSql.ToArray())})";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.ExecuteNonQuery();
            }

            return uidls.Count;
        }

        /// <summary>
        /// Returns every queue row, pending or finished, newest Created first, for display. To is
        /// left as the stored comma-joined string.
        /// </summary>
        public async Task<List<DisplayDeliveryItem>> GetDisplayDeliveryItemsAsync()
        {
            var items = new List<DisplayDeliveryItem>();
            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT RecNo, Created, NextAttemptTime, FromAddress, ToAddresses, TargetDomain, Attempts FROM DeliveryQueue ORDER BY Created DESC";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (reader.Read())
            {
                items.Add(new DisplayDeliveryItem
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Created = Convert.ToDateTime(reader["Created"]),
                    NextAttemptTime = Convert.ToDateTime(reader["NextAttemptTime"]),
                    From = reader["FromAddress"].ToString().Trim(),
                    To = reader["ToAddresses"].ToString().Trim(),
                    TargetDomain = reader["TargetDomain"].ToString().Trim(),
                    Attempts = Convert.ToInt32(reader["Attempts"])
                });
            }

            return items;
        }

        /// <summary>
        /// Returns the full outbox path of a queue item's file. For an unknown RecNo the name is
        /// empty, so the result is the outbox directory path itself.
        /// </summary>
        public async Task<string> GetDeliveryItemFileName(int recNo)
        {
            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT FileName FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            var fileName = (await cmd.ExecuteScalarAsync())?.ToString().Trim() ?? string.Empty;
            fileName = Path.Combine(outbox, fileName);
            return fileName;
        }

        public async Task DeleteDeliveryItemAsync(int recNo)
        {
            // For an unknown RecNo the path is the outbox directory, and File.Exists is false for
            // a directory, so nothing is deleted and the DELETE below affects no rows.
            var fileName = await GetDeliveryItemFileName(recNo);
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Overwrites only the due time. Processing and Processed stay as they are, so an item
        /// already taken or finished is not picked again because of this.
        /// </summary>
        public async Task UpdateNextAttemptTimeAsync(int recNo, DateTime nextAttemptTime)
        {
            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "UPDATE deliveryqueue SET NextAttemptTime=@NextAttemptTime WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@NextAttemptTime", nextAttemptTime);
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reads UidNext from the folder's folderinfo.json under the mailbox root. The number is
        /// not reserved, so callers that need a unique UID pair it with IncrementUidNext under
        /// uidLock.
        /// </summary>
        public int GetUidNext(Account account, string folderName)
        {
            var path = Path.Combine(_helpers.GetMailboxRoot(account), folderName, "folderinfo.json");

            var folderInfo = FolderInfo.Load(path);
            return folderInfo.UidNext;
        }

        /// <summary>
        /// Loads folderinfo.json, adds 1 to UidNext, stamps LastUpdated and saves it. It takes no
        /// lock of its own.
        /// </summary>
        public void IncrementUidNext(Account account, string folderName)
        {
            var path = Path.Combine(_helpers.GetMailboxRoot(account), folderName, "folderinfo.json");

            var folderInfo = FolderInfo.Load(path);
            folderInfo.UidNext++;
            folderInfo.LastUpdated = DateTime.Now;
            folderInfo.Save(path);

        }

        public int GetUidlValidity(Account account, string folderName)
        {
            var path = Path.Combine(_helpers.GetMailboxRoot(account), folderName, "folderinfo.json");

            var folderInfo = FolderInfo.Load(path);
            return folderInfo.UidlValidity;
        }

        /// <summary>
        /// Overwrites UidNext with the given value and saves it. It takes no lock and does not
        /// check the value against UIDs already in use.
        /// </summary>
        public void SetUidNext(Account account, string folderName, int uidNext)
        {
            var path = Path.Combine(_helpers.GetMailboxRoot(account), folderName, "folderinfo.json");

            var folderInfo = FolderInfo.Load(path);
            folderInfo.UidNext = uidNext;
            folderInfo.LastUpdated = DateTime.Now;
            folderInfo.Save(path);
        }

        /// <summary>
        /// Renumbers the folder's rows 1, 2, 3 and so on, keeping their current UID order, and
        /// returns one more than the last number given. Example: rows with UIDs 5, 9 and 12 become
        /// 1, 2 and 3, and the result is 4. An empty folder returns 1.
        /// </summary>
        private int ResetFolderUids(Account account, string folderName)
        {
            var lstRecNos = GetFolderRecNos(account, folderName);
            int uidCounter = 1;
            foreach (var recno in lstRecNos)
            {
                UpdateUid(recno, uidCounter);
                uidCounter++;
            }
            return uidCounter;
        }

        /// <summary>
        /// Raises UidlValidity, renumbers the rows through ResetFolderUids and sets UidNext to its
        /// result plus one. Example: three rows leave UidNext at 5. Under IMAP, a change in
        /// UIDVALIDITY tells clients to discard any UIDs they have cached for the folder.
        /// </summary>
        public void IncrementUidValidity(Account account, string folderName)
        {
            var path = Path.Combine(_helpers.GetMailboxRoot(account), folderName, "folderinfo.json");

            var folderInfo = FolderInfo.Load(path);
            folderInfo.UidlValidity++;
            folderInfo.UidNext = ResetFolderUids(account, folderName) + 1;
            folderInfo.LastUpdated = DateTime.Now;
            folderInfo.Save(path);
        }

        /// <summary>
        /// Deletes every messages row of the account in all folders. Files on disk and
        /// folderinfo.json are left in place.
        /// </summary>
        public async Task DeleteMailboxAsync(Account account)
        {
            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Deletes the folder's rows only; its directory and files stay. The name must match the
        /// stored FolderName exactly, with no INBOX case folding.
        /// </summary>
        public async Task DeleteFolderAsync(Account account, string folderName)
        {
            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Gathers the numbers of an IMAP status response. uidlValidity and uidNext come from
        /// folderinfo.json, and exists, recent and unseen are counted from the rows. Example: four
        /// rows, one Recent and three not Seen, give exists 4, recent 1 and unseen 3.
        /// </summary>
        public void GetImapMailboxInfo(Account account, string folderName, out int uidlValidity, out int exists, out int recent, out int unseen, out int uidNext)
        {
            var items = GetImapItems(account, folderName);
            uidlValidity = GetUidlValidity(account, folderName);
            uidNext = GetUidNext(account, folderName);

            exists = items.Count;
            recent = 0;
            unseen = 0;
            foreach (var item in items)
            {
                if (item.Recent) recent++;
                if (!item.Seen) unseen++;
            }
        }

        /// <summary>
        /// Looks up the flags of a message by UIDL alone, across all folders. When no row matches,
        /// every flag comes back false.
        /// </summary>
        public void RetrieveFlags(string uidl, out bool seen, out bool answered, out bool flagged, out bool deleted, out bool draft)
        {
            seen = false;
            answered = false;
            flagged = false;
            deleted = false;
            draft = false;
            using var cmd = _sqliteConnection.CreateCommand();

            cmd.CommandText = "SELECT Seen, Answered, Flagged, Deleted, Draft FROM messages WHERE UIDL=@UIDL";
            cmd.Parameters.AddWithValue("@UIDL", uidl);

            using var reader = cmd.ExecuteReader();

            if (reader.Read())
            {
                seen = Convert.ToBoolean(reader["Seen"]);
                answered = Convert.ToBoolean(reader["Answered"]);
                flagged = Convert.ToBoolean(reader["Flagged"]);
                deleted = Convert.ToBoolean(reader["Deleted"]);
                draft = Convert.ToBoolean(reader["Draft"]);
            }
        }

        /// <summary>
        /// Clears Recent on every row of the folder. Any casing of "inbox" is folded to "INBOX",
        /// the form the rows use; other folder names must match exactly.
        /// </summary>
        public void ResetRecent(Account account, string folderName)
        {
            if (string.Compare(folderName, "INBOX", true) == 0)
            {
                folderName = "INBOX";
            }
            using var cmd = _sqliteConnection.CreateCommand();

            cmd.CommandText = "UPDATE messages SET Recent=0 WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the folder's messages in UID order. Index is each item's 0-based position in
        /// that order, which is its sequence number minus one. "inbox" in any casing is folded to
        /// "INBOX".
        /// </summary>
        public List<ImapItem> GetImapItems(Account account, string folderName)
        {
            if (string.Compare(folderName, "INBOX", true) == 0)
            {
                folderName = "INBOX";
            }
            var lstItems = new List<ImapItem>();

            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT RecNo,Uid,Uidl,Received,Headers,Size,Answered,Flagged,Deleted,Draft,Recent,Seen FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName ORDER BY Uid";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);

            using var reader = cmd.ExecuteReader();

            var index = 0;

            while (reader.Read())
            {
                lstItems.Add(new ImapItem
                {
                    Index = index,
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Uid = Convert.ToInt32(reader["Uid"]),
                    Uidl = reader["Uidl"].ToString().Trim(),
                    Received = Convert.ToDateTime(reader["Received"]),
                    Size = Convert.ToInt32(reader["Size"]),
                    Answered = Convert.ToBoolean(reader["Answered"]),
                    Flagged = Convert.ToBoolean(reader["Flagged"]),
                    Deleted = Convert.ToBoolean(reader["Deleted"]),
                    Draft = Convert.ToBoolean(reader["Draft"]),
                    Recent = Convert.ToBoolean(reader["Recent"]),
                    Seen = Convert.ToBoolean(reader["Seen"]),
                    Headers = reader["Headers"].ToString().Trim()
                });
                index++;
            }

            return lstItems;

        }

        /// <summary>
        /// Returns the folder's RecNos in UID order. ResetFolderUids depends on this order to keep
        /// the relative order of messages when it renumbers them.
        /// </summary>
        private List<int> GetFolderRecNos(Account account, string folderName)
        {
            var internalIds = new List<int>();

            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT RecNo FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName ORDER BY Uid";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                internalIds.Add(Convert.ToInt32(reader["RecNo"]));
            }

            return internalIds;
        }

        private void UpdateUid(int recNo, int uid)
        {
            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "UPDATE messages SET UID=@Uid WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@Uid", uid);
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            cmd.ExecuteNonQuery();
        }


        /// <summary>
        /// Sets Seen on the row with this UIDL, whatever its folder.
        /// </summary>
        public void SetSeenFlag(string uidl)
        {
            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "UPDATE messages SET Seen=true WHERE UIDL=@Uidl";
            cmd.Parameters.AddWithValue("@Uidl", uidl);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets each named flag column to onoff for the folder's rows that match sqlCondition, and
        /// returns the number of rows changed. When no valid flag names remain it returns 0 without
        /// running any query.
        /// </summary>
        public int SetTheFlags(Account account, string folderName, string[] flags, string sqlCondition, bool onoff)
        {
            // Flag names become column names: only the five flag columns are set, other flags (keywords) are not kept
            flags = flags.Where(f => new[] { "Seen", "Answered", "Flagged", "Deleted", "Draft" }.Contains(f, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (flags.Length == 0)
            {
                return 0;
            }

            // Builds the SET list from the filtered names, keeping the casing given. SQLite column
            // names ignore case, so "seen" still matches Seen. Example: ["seen", "Flagged"] gives
            // "seen=@OnOff,Flagged=@OnOff".
            string MakeFlagsSection()
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < flags.Length; i++)
                {
                    sb.Append($"{flags[i]}=@OnOff");
                    if (i != flags.Length - 1)
                    {
                        sb.Append(',');
                    }
                }
                return sb.ToString();
            }

            using var cmd = _sqliteConnection.CreateCommand();
            // sqlCondition is pasted into the statement as written, so it must be valid SQL. Its
            // values must be literal, because only @OnOff, @GroupId, @UserId and @FolderName are
            // bound here.
            cmd.CommandText = "UPDATE messages SET " + MakeFlagsSection() + " WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND " + sqlCondition;
            cmd.Parameters.AddWithValue("@OnOff", onoff);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the 0-based position of the UID in imapItems, or -1 if it is absent. The search
        /// is linear, so the cost grows with the folder size for each row.
        /// </summary>
        private static int GetMsgNo(int imapUid, List<ImapItem> imapItems)
        {
            for (int i = 0; i < imapItems.Count; i++)
            {
                if (imapItems[i].Uid == imapUid)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Counts the folder's rows. The folder name is matched exactly, and an empty folder gives
        /// 0.
        /// </summary>
        public int GetCountOfMessages(Account account, string folderName)
        {
            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT Count(RecNo) from messages WHERE FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Selects the rows matching sqlCondition in UID order and keeps only those whose UID is in
        /// imapItems. Number is taken from that list, so it agrees with the session's sequence
        /// numbers. A row whose file exists becomes a FetchItem; otherwise only its RecNo goes to
        /// orphanedItems, which DeleteMessagesFromDatabase can remove.
        /// </summary>
        public void GetSimpleFetchItems(string sqlCondition, Account account, string folderName, List<ImapItem> imapItems, out List<FetchItem> fetchItems, out List<int> orphanedItems)
        {
            fetchItems = [];
            orphanedItems = [];
            string selectStatement = "SELECT RecNo, Uid, Uidl, Received, Size, Answered, Flagged, Deleted, Draft, Recent, Seen, Headers" +
                                    " FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND " + sqlCondition + " ORDER BY Uid";

            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = selectStatement;
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);

            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                var imapUid = Convert.ToInt32(reader["Uid"]);
                var msgNo = GetMsgNo(imapUid, imapItems);
                if (msgNo > -1)
                {
                    var item = new FetchItem
                    {
                        RecNo = Convert.ToInt32(reader["RecNo"]),
                        Uid = imapUid,
                        Number = msgNo,
                        FileName = _helpers.GenerateEmailFileName(account, reader["Uidl"].ToString().Trim(), folderName),
                        Uidl = reader["Uidl"].ToString().Trim(),
                        Received = Convert.ToDateTime(reader["Received"]),
                        Size = Convert.ToInt32(reader["Size"]),
                        Answered = Convert.ToBoolean(reader["Answered"]),
                        Flagged = Convert.ToBoolean(reader["Flagged"]),
                        Deleted = Convert.ToBoolean(reader["Deleted"]),
                        Draft = Convert.ToBoolean(reader["Draft"]),
                        Recent = Convert.ToBoolean(reader["Recent"]),
                        Seen = Convert.ToBoolean(reader["Seen"]),
                        Headers = Convert.ToString(reader["Headers"]).Trim()
                    };

                    if (File.Exists(item.FileName))
                    {
                        fetchItems.Add(item);
                    }
                    else
                    {
                        orphanedItems.Add(item.RecNo);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes rows by RecNo inside one transaction. The result counts the rows actually
        /// removed, so a repeated or unknown RecNo adds 0. Files are not touched.
        /// </summary>
        public int DeleteMessagesFromDatabase(List<int> recNos)
        {
            int rowsAffected = 0;
            using var transaction = _sqliteConnection.BeginTransaction();
            foreach (int recNo in recNos)
            {
                using var cmd = _sqliteConnection.CreateCommand();
                cmd.CommandText = "DELETE FROM messages WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", recNo);
                rowsAffected += cmd.ExecuteNonQuery();
            }
            transaction.Commit();
            return rowsAffected;
        }

        /// <summary>
        /// Deletes one message, found by UID in the folder, removing its file if present and then
        /// its row. An unknown UID changes nothing.
        /// </summary>
        public async Task DeleteMessageAsync(Account account, string folderName, int uid)
        {
            await using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT UIDL FROM messages WHERE UID=@Uid AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
            cmd.Parameters.AddWithValue("@Uid", uid);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            var result = await cmd.ExecuteScalarAsync();
            if (result != null)
            {
                var uidl = result.ToString().Trim();
                var fileName = _helpers.GenerateEmailFileName(account, uidl, folderName);
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                await using var delCmd = _sqliteConnection.CreateCommand();
                delCmd.CommandText = "DELETE FROM messages WHERE UID=@Uid AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
                delCmd.Parameters.AddWithValue("@Uid", uid);
                delCmd.Parameters.AddWithValue("@FolderName", folderName);
                delCmd.Parameters.AddWithValue("@UserId", account.Id);
                delCmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                await delCmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Removes the folder's messages received more than daysBefore days ago, deleting the file
        /// if present and then the row, one at a time. Example: with daysBefore 30, every message
        /// received before this moment 30 days ago is removed; with 0, everything received before
        /// now.
        /// </summary>
        private async Task DeleteExpiredMessagesFromFolderAsync(Account account, string folderName, int daysBefore)
        {


            async Task<List<(int recNo, string fileName)>> GetExpiredRecNos()
            {
                var recNos = new List<(int recNo, string fileName)>();

                await using var cmd = _sqliteConnection.CreateCommand();
                cmd.CommandText = "SELECT RecNo,UIDL FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND Received<@ExpiryDate";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                cmd.Parameters.AddWithValue("@ExpiryDate", DateTime.Now.AddDays(-daysBefore));

                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var uidl = reader["UIDL"].ToString().Trim();
                    var fileName = _helpers.GenerateEmailFileName(account, uidl, folderName);
                    recNos.Add((Convert.ToInt32(reader["RecNo"]), fileName));
                }
                return recNos;
            }

            // The full list is read first and the deletes run afterwards, so no reader is open on
            // the connection while rows are deleted.
            var recNos = await GetExpiredRecNos();
            _logger.LogInformation("Deleting {count} expired messages from account {accountId} folder {folderName}", recNos.Count, account.Id, folderName);
            foreach (var recNo in recNos)
            {
                if (File.Exists(recNo.fileName))
                {
                    File.Delete(recNo.fileName);
                }

                await using var cmd = _sqliteConnection.CreateCommand();
                cmd.CommandText = "DELETE FROM messages WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", recNo.recNo);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Applies the account's CleanupDays to its deleted and spam folders, as named in its
        /// options. A null account is ignored.
        /// </summary>
        public async Task DeleteExpiredMessagesAsync(Account account)
        {
            if (account == null) return;

            var options = await _accountOptionsHandler.GetAccountOptionsAsync(account.Id);

            await DeleteExpiredMessagesFromFolderAsync(account, options.DeletedFolder, options.CleanupDays);
            await DeleteExpiredMessagesFromFolderAsync(account, options.SpamFolder, options.CleanupDays);
        }

        /// <summary>
        /// Renames a folder by moving its directory, which carries its files and folderinfo.json,
        /// and then repointing the rows. If the move throws, the rows keep the old name.
        /// </summary>
        public void RenameMailbox(Account account, string oldFolderName, string newFolderName)
        {
            var oldFolderPath = _helpers.GenerateFolderName(account, oldFolderName, true);
            var newFolderPath = _helpers.GenerateFolderName(account, newFolderName, false);

            Directory.Move(oldFolderPath, newFolderPath);
            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "UPDATE messages SET FolderName=@NewFolderName WHERE UserId=@UserId AND GroupId=@GroupId AND FolderName=@OldFolderName";
            cmd.Parameters.AddWithValue("@NewFolderName", newFolderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@OldFolderName", oldFolderName);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the Received time of a message found by UID. When there is no row, or the value
        /// is neither a DateTime nor a parseable string, it returns the current time.
        /// </summary>
        public DateTime GetInternalDate(Account account, int uid, string folderName)
        {
            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT Received FROM messages WHERE UID=@Uid AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
            cmd.Parameters.AddWithValue("@Uid", uid);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            var result = cmd.ExecuteScalar();
            return result is DateTime || (result is string text && DateTime.TryParse(text, out _)) ? Convert.ToDateTime(result) : DateTime.Now;
        }

        /// <summary>
        /// Returns the stored headers of a message found by UID, or null when no row matches. A
        /// NULL column comes back as an empty string, since Convert.ToString turns DBNull into "".
        /// </summary>
        public string? GetMessageHeaders(Account account, int uid, string folderName)
        {
            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT Headers FROM messages WHERE UID=@Uid AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
            cmd.Parameters.AddWithValue("@Uid", uid);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            var result = cmd.ExecuteScalar();
            return result == null ? null : Convert.ToString(result);
        }

        /// <summary>
        /// Returns the whole stored file of the message, headers included. It throws if the file is
        /// missing.
        /// </summary>
        public string GetMessageBody(Account account, string uidl, string folderName)
        {
            string fileName = _helpers.GenerateEmailFileName(account, uidl, folderName);
            return File.ReadAllText(fileName);
        }

        /// <summary>
        /// Returns the folder's UIDs in ascending order. A non-empty sqlString is pasted in front
        /// of the folder, user and group filter as raw SQL; a null or empty one returns every UID
        /// in the folder.
        /// </summary>
        public List<int> GetSearchResults(Account account, string folderName, string? sqlString)
        {
            var uidList = new List<int>();
            using var cmd = _sqliteConnection.CreateCommand();
            if (string.IsNullOrEmpty(sqlString))
            {
                cmd.CommandText = "SELECT Uid FROM messages WHERE FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId ORDER BY Uid";
            }
            else
            {
                cmd.CommandText = "SELECT Uid FROM messages WHERE " + sqlString + " AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId ORDER BY Uid";
            }
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                uidList.Add(Convert.ToInt32(reader["Uid"]));
            }
            return uidList;
        }

        /// <summary>
        /// Returns a queue item's delivery history text, or an empty string when the row is missing
        /// or its History is NULL.
        /// </summary>
        public async Task<string> GetDeliveryHistoryAsync(int recNo)
        {
            using var cmd = _sqliteConnection.CreateCommand();
            cmd.CommandText = "SELECT History FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            var result = await cmd.ExecuteScalarAsync();
            return result == null ? string.Empty : Convert.ToString(result)!;
        }
    }
}
