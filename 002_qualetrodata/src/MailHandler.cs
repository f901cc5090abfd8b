/*
 * Keeps a SQLite messages table and a deliveryqueue table in step with the .eml files on disk for
 * user mailboxes and for the outbox. Mail delivered to a mailbox, or copied between folders, first
 * gets a row that takes the folder's next UID from its folderinfo.json, then that counter goes up,
 * then the file is written under a new UIDL. POP and IMAP callers read and update these rows by
 * account, folder, UID or UIDL. Outbound mail becomes a queue row plus an outbox file and passes
 * through GetDeliveryItemsAsync, StartDeliveryAsync, then EndDeliveryAsync or
 * RetryDeliveryItemAsync. Every method uses the one injected connection, and AdjustMailboxesAsync
 * re-aligns the table with the files found on disk.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using qualetro.utils;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace qualetro.data
{ 
    /// <summary>
    /// Every database call in this class goes through the shared conn field, and mailbox paths come
    /// from helper. Any caller that runs these methods at the same time shares that one connection.
    /// </summary>
    public class MailHandler : IMailHandler
    {
        private IConfiguration config;
        private IHelpers helper;
        private ILogger<MailHandler> logger;
        private IAccountList accountList;
        /// <summary>
        /// The injected connection is used as given: no method here opens or closes it, so it must
        /// already be open before any call.
        /// </summary>
        private SqliteConnection conn;
        /// <summary>
        /// Absolute or relative directory that holds queued outbound .eml files; it ends in a
        /// separator so that file names can be appended to it by plain concatenation.
        /// </summary>
        private readonly string outbox;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="config"></param>
        /// <param name="helpers"></param>
        /// <param name="logger"></param>
        /// <param name="accountList"></param>
        /// <param name="conn"></param>
        public MailHandler(IConfiguration config, IHelpers helpers, ILogger<MailHandler> logger, 
            IAccountList accountList, SqliteConnection conn)
        {
            this.config = config;
            this.helper = helpers;
            this.logger = logger;
            this.accountList = accountList;
            this.conn = conn;

            // Storage:Data falls back to "data/" when it is not set. Combining with "outbox/"
            // keeps the trailing separator, so AppendToDeliveryQueue and WipeOutbox can both work
            // on this one string.
            outbox = Path.Combine(StringUtils.NormalizePath(config.GetValue<string>("Storage:Data") ?? "data/", false), "outbox/");
        }

        /// <summary>
        /// Get subject from the email
        /// </summary>
        /// <param name="mailData"></param>
        /// <returns></returns>
        private static void RetrieveHeadersAndSubject(string mailData, out string subject, out string headers)
        {
            // Copies raw header lines up to the first blank line, which ends the header block, and
            // pulls out the Subject value along with any folded continuation lines.
            var sHeaders = new StringBuilder();
            subject = "";

            using (var sr = new StringReader(mailData))
            {
                var isSubject = false;
                do
                {
                    var s = sr.ReadLine();
                    // ReadLine returns null at the end of the data, so a message with no blank
                    // line and no body stops here too, and all of its lines count as headers.
                    if (string.IsNullOrEmpty(s)) break;
                    sHeaders.AppendLine(s);
                    if (isSubject)
                    {
                        // A line that starts with a space or tab continues the header above it
                        // (header folding). It is appended untrimmed after an extra space, so
                        // "Subject: Hello" followed by "\tWorld" yields "Hello \tWorld". The first
                        // unindented line ends the subject.
                        if (s.StartsWith(' ') || s.StartsWith('\t'))
                        {
                            subject += " " + s;
                        } else
                        {
                            isSubject = false;
                        }
                    }
                    // The match ignores case, so "SUBJECT:" and "subject:" are both found. A later
                    // Subject line replaces any earlier value.
                    if (s.ToLower().StartsWith("subject"))
                    {
                        // Index 8 skips the eight characters of "Subject:". For "Subject:  Re:
                        // hi", s[8..] is "  Re: hi" and Trim gives "Re: hi".
                        subject = s[8..].Trim();
                        isSubject = true;
                        continue;
                    }
                } while (true);

                headers = sHeaders.ToString();
            }
        }

        /// <summary>
        /// Adjust domain accounts
        /// </summary>
        /// <returns></returns>
        private async Task AdjustFolderAsync(Account account, string folderName)
        {
            // Re-aligns one folder in two passes. First, any .eml file whose UIDL has no row gets
            // a new row. Then any row whose file is gone is deleted. The database FolderName is
            // the last segment of the directory path, for example "INBOX" for ".../user/INBOX".
            try
            {
                // Only the top-level *.eml files count, and the file name without its extension is
                // taken as the UIDL that links the file to its row.
                var files = Directory.GetFiles(folderName, "*.eml");

                logger.LogDebug("Adjusting mail folder {folderName} for account {accountId}. {count} files", folderName, account.Id, files.Length);

                // Iterate the files
                foreach (var fileName in files)
                {
                    // Get the uidl
                    var uidl = Path.GetFileNameWithoutExtension(fileName);

                    // See if we have the uidl recorded
                    if (!await _UidlExistsAsync(uidl))
                    {
                        // The uidl in not recorded, but the file exists, so write into the messages table
                        logger.LogDebug("UIDL {uidl} was not found", uidl);
                        // Rows inserted here take the next UID from folderinfo.json, get the
                        // current time as Received, and have Recent set, exactly like newly
                        // delivered mail.
                        await PutToMessagesTableAsync(account, Path.GetFileName(folderName), File.ReadAllText(fileName), uidl);
                    }
                }

                // Now verify that the files exist that the messages table is pointing to
                var uidls = await _GetUidlsAsync();
                // This pass runs after the insert pass, so rows just added for existing files are
                // listed here too and are kept because their files exist.
                foreach (var uidl in uidls)
                {
                    // Check if the file exists
                    if (!File.Exists(helper.GenerateEmailFileName(account, uidl, Path.GetFileName(folderName))))
                    {
                        // The file does not exist, so delete the entry from the database
                        logger.LogDebug("Deleting uidl {uidl} from the database", uidl);
                        await _DeleteUIDL(uidl);
                    }
                }
            }
            catch (Exception error)
            {
                // Any exception stops the work on this folder and only its message is logged.
                // AdjustMailboxesAsync then goes on with the next folder.
                logger.LogError("Error {error}", error.Message);
            }

            // Check if the uidl exists in the database
            async Task<bool> _UidlExistsAsync(string uidl)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Count(RecNo) from messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND UIDL=@Uidl";
                    // An empty ParentGroupId is stored as "_default". The same mapping is used in
                    // PutToMessagesTableAsync, so rows inserted there are found here.
                    cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
                    cmd.Parameters.AddWithValue("@UserId", account.Id);
                    cmd.Parameters.AddWithValue("@FolderName", Path.GetFileName(folderName));
                    cmd.Parameters.AddWithValue("@Uidl", uidl);
                    var ret = await cmd.ExecuteScalarAsync();
                    // True only when exactly one row matches. A count of 0, or any count above 1,
                    // reads as not recorded.
                    return ret != null && ret != DBNull.Value && Convert.ToInt32(ret) == 1;
                }
            }

            // Get all the uidls from the database
            async Task<List<string>> _GetUidlsAsync()
            {
                // Get all the uidls from the database
                var uidls = new List<string>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT UIDL FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName";
                    cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
                    cmd.Parameters.AddWithValue("@UserId", account.Id);
                    cmd.Parameters.AddWithValue("@FolderName", Path.GetFileName(folderName));
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (rdr.Read())
                        { 
                            // Trim removes padding so that the UIDL can be used as a file name by
                            // GenerateEmailFileName.
                            uidls.Add(rdr["UIDL"].ToString().Trim());
                        }
                    }
                }
                return uidls;
            }

            // Delete the uidl from the database
            async Task _DeleteUIDL(string uidl)
            {
                using (var cmd = conn.CreateCommand())
                {
                    // The delete matches on UIDL alone. UIDLs come from new GUIDs or from file
                    // names, so one value normally names one row.
                    cmd.CommandText = "DELETE FROM messages WHERE UIDL=@Uidl";
                    cmd.Parameters.AddWithValue("@Uidl", uidl);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Adjust mailboxes
        /// </summary>
        /// <returns></returns>
        public async Task AdjustMailboxesAsync()
        {
            // Make sure that outbox folder exists
            if (!Directory.Exists(outbox))
            {
                // The outbox is created before any delivery work, because AppendToDeliveryQueue
                // and WipeOutbox expect the directory to exist.
                logger.LogInformation("Outbox does not exist. Creating {outbox}", outbox);
                Directory.CreateDirectory(outbox);
            }

            // Update the mailboxes for each domain
            logger.LogInformation("Adjusting {Count} accounts", accountList.DomainGroups.Count);

            // Iterate the domain groups
            foreach (var dg in accountList.DomainGroups)
            {
                // Form folder name for the domain
                var dgFolderName = helper.GenerateDomainGroupFolderName(dg);

                // Iterate accounts
                foreach (var account in dg.Accounts)
                {
                    // Iterate the mailbox folders for this account
                    var folderNames = Directory.GetDirectories(StringUtils.NormalizePath(Path.Combine(dgFolderName, account.Id), false));
                    // Each subdirectory of the account's directory counts as a mail folder. Only
                    // the per-folder work is inside a try block, so an error while listing an
                    // account's directory goes up to the caller and ends the sweep.
                    foreach (var folderName in folderNames)
                    {
                        await AdjustFolderAsync(account, folderName);
                    }
                }
            }

            logger.LogInformation("Adjustement has been completed");
        }

        /// <summary>
        /// Clear protocol logs
        /// </summary>
        public void ClearProtocolLogs()
        {
            // Deletes only the files directly inside path and returns how many were deleted.
            // Subdirectories and their contents stay.
            int _WipeFiles(string path)
            {
                // Remove all the files
                string[] files = Directory.GetFiles(path);
                int count = 0;
                foreach (var file in files)
                {
                    File.Delete(file);
                    count++;
                }

                return count;
            }

            // Get the use protocol logs state
            bool useProtocolLogs = config.GetValue<bool?>("Storage:UseProtocolLogs") ?? false;
            string path = config.GetValue<string>("Storage:ProtocolLogsPath") ?? "logs/";

            // Wipe out the protocol logs
            if (Directory.Exists(path))
            {
                // When the logs directory exists, the setting picks what happens to it: if
                // protocol logs are on, the files are emptied but the directory stays; if they are
                // off, the whole directory is removed with everything in it. If the directory is
                // missing, nothing happens.
                if (useProtocolLogs)
                {
                    // Create the directory if it does not exist
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    else
                    {
                        // Wipe out the use protocol logs
                        int count = _WipeFiles(path);
                        logger.LogInformation("Deleted {Count} protocol log files", count);
                    }
                }
                else
                {
                    // Disable the directory
                    if (Directory.Exists(path))
                    {
                        // The recursive flag removes nested files and directories as well, so a
                        // non-empty logs directory is deleted without an error.
                        Directory.Delete(path, true);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror mails
        /// </summary>
        /// <param name="account"></param>
        /// <param name="folderName"></param>
        /// <param name="mailData"></param>
        /// <returns></returns>
        private async Task PutToMessagesTableAsync(Account account, string folderName, string mailData, string uidl)
        {
            // The headers and subject are parsed from the message and stored with the row, so IMAP
            // listings can show them without opening the .eml file.
            RetrieveHeadersAndSubject(mailData, out string subject, out string headers);

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO messages (GroupId,UserId,FolderName,UIDL,Uid,Received,Size,Seen,Answered,Flagged,Deleted,Draft,Recent,Headers,Subject,FromAddress) VALUES 
                                    (@GroupId,@UserId,@FolderName,@UIDL,@Uid,@Received,@Size,false,false,false,false,false,true,@Headers,@Subject,'')";
                cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                cmd.Parameters.AddWithValue("@UIDL", uidl);
                // The UID is read from folderinfo.json before the insert and the counter is raised
                // only after the insert succeeds. If the insert throws, UidNext stays the same and
                // the UID can be used again.
                cmd.Parameters.AddWithValue("@Uid", GetUidNext(account, folderName));
                // DateTime.Now is local time, and it becomes the IMAP internal date that
                // GetInternalDate returns later.
                cmd.Parameters.AddWithValue("@Received", DateTime.Now);
                // Size is the string length in characters. For non-ASCII text that differs from
                // the byte size on disk, and for new deliveries it is measured before
                // NormalizeText rewrites the stored file.
                cmd.Parameters.AddWithValue("@Size", mailData.Length);
                cmd.Parameters.AddWithValue("@Headers", headers);
                cmd.Parameters.AddWithValue("@Subject", subject);
                // Recent is inserted as true and every other flag as false. FromAddress is always
                // stored as an empty string.
                await cmd.ExecuteNonQueryAsync();
                logger.LogDebug("Message with UIDL {uidl} has been inserted into the database for account {account}, folder {folderName}", uidl, account.Id, folderName);

                // Increment the uidnext
                IncrementUidNext(account, folderName);
            }
        }

        /// <summary>
        /// Deliver mail
        /// </summary>
        /// <param name="account"></param>
        /// <param name="folderName"></param>
        /// <param name="mailData"></param>
        /// <returns></returns>
        public async Task<string> DeliverMailToMailboxAsync(Account account, string folderName, string mailData, string mailFrom = "")
        {
            // The UIDL is a new GUID in "n" format (32 hex digits without dashes). It names both
            // the database row and the .eml file, and it is returned so the caller can refer to
            // the stored message.
            var UIDL = Guid.NewGuid().ToString("n");

            // Mirror the mail to the database
            await PutToMessagesTableAsync(account, folderName, mailData, UIDL);

            // Write the mail
            File.WriteAllText(helper.GenerateEmailFileName(account, UIDL, folderName), StringUtils.NormalizeText(mailData));

            return UIDL;
        }

        /// <summary>
        /// Copies messages from one folder to another
        /// </summary>
        /// <param name="srcFolder"></param>
        /// <param name="destFolder"></param>
        /// <param name="recNos"></param>
        public void CopyMessages(Account account, string srcFolder, string destFolder, List<int> recNos)
        {
            // Finds the source file of a record by its UIDL. The RecNo must exist, because
            // ExecuteScalar returns null for a missing row and ToString on that throws.
            string _GetSrcFileName(int recNo)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT UIDL FROM messages WHERE RecNo=@RecNo";
                    cmd.Parameters.AddWithValue("@RecNo", recNo);
                    var uidl = cmd.ExecuteScalar().ToString();
                    return helper.GenerateEmailFileName(account, uidl, srcFolder);
                }
            }

            // Each copy gets a new UIDL and a new UID in the destination folder, so the source
            // rows and files are left untouched. The transaction is committed only after the loop
            // ends, and any file already written stays on disk if a later step throws.
            using (var tx = conn.BeginTransaction())
            {
                // Each record number is copied in list order, so the destination UIDs follow that
                // order. A duplicate RecNo produces a second copy.
                foreach (int recNo in recNos)
                {
                    // Read the .eml file
                    var mailData = File.ReadAllText(_GetSrcFileName(recNo));

                    // Generate a new id
                    var UIDL = Guid.NewGuid().ToString("n");

                    // Mirror the mail into the destination messages table
                    PutToMessagesTableAsync(account, destFolder, mailData, UIDL).Wait();

                    // Write the mail
                    File.WriteAllText(helper.GenerateEmailFileName(account, UIDL, destFolder), StringUtils.NormalizeText(mailData));
                }

                // Reached only when every record has been copied. If an exception leaves the using
                // block first, disposal ends the transaction without committing it.
                tx.Commit();
            }
        }

        /// <summary>
        /// Add message to delivery queue
        /// </summary>
        /// <param name="mailFrom"></param>
        /// <param name="rcptTo"></param>
        /// <param name="msgData"></param>
        public void AppendToDeliveryQueue(string mailFrom, string rcptTo, string msgData)
        {
            // The outbox path already ends in a separator, so the file name becomes outbox + 32
            // hex digits + ".eml". The full path is stored in the row so that EndDeliveryAsync can
            // delete the file later.
            string nameOutboxFile = outbox + Guid.NewGuid().ToString("n") + ".eml";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO deliveryqueue (Created,NextAttemptTime,FromAddress,ToAddress,FileName) VALUES 
                                    (@Created,@NextAttemptTime,@FromAddress,@ToAddress,@FileName)";
                cmd.Parameters.AddWithValue("@Created", DateTime.Now);
                // NextAttemptTime equals Created, so the item is due at once: the next
                // GetDeliveryItemsAsync poll compares it with a later time and finds it with the
                // strict less-than test.
                cmd.Parameters.AddWithValue("@NextAttemptTime", DateTime.Now);
                cmd.Parameters.AddWithValue("@FromAddress", mailFrom);
                cmd.Parameters.AddWithValue("@ToAddress", rcptTo);
                cmd.Parameters.AddWithValue("@FileName", nameOutboxFile);
                cmd.ExecuteNonQuery();
                // The queue row is inserted before the file is written. A poller that runs between
                // the two steps can see a row whose file does not exist yet.
                File.WriteAllText(nameOutboxFile, msgData);
            }
        }

        /// <summary>
        /// Set Journal Mode
        /// </summary>
        /// <returns></returns>
        private async Task SetJournalModeAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                // Switches the SQLite database to write-ahead logging. This mode is persistent for
                // the database file, so running it again on every poll just sets it again.
                cmd.CommandText = "PRAGMA journal_mode=WAL;";
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Get due delivery items
        /// </summary>
        /// <param name="maxDeliveryThreads"></param>
        /// <returns></returns>
        public async Task<List<IDeliveryItem>> GetDeliveryItemsAsync(int maxDeliveryThreads)
        {
            // The journal mode is set before each selection of due items.
            await SetJournalModeAsync();

            List<IDeliveryItem> items = new List<IDeliveryItem>();
            // An item is due when its NextAttemptTime has passed and it is neither being processed
            // nor finished. DESC returns the most recently due items first, so when more are due
            // than the cap allows, the oldest wait for a later poll.
            string sql = "SELECT RecNo,NextAttemptTime,Attempts,ToAddress,FromAddress,FileName,History FROM deliveryqueue " +
                         "WHERE NextAttemptTime<@CurrentTime AND Processing=0 AND Processed=0 " +
                         "ORDER BY NextAttemptTime DESC";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@CurrentTime", DateTime.Now);
                try
                { 
                    using (var rdr = cmd.ExecuteReader())
                    {
                        // The cap is checked before each row is added, so at most
                        // maxDeliveryThreads items come back. With zero or a negative cap the list
                        // is empty.
                        while (rdr.Read() && items.Count < maxDeliveryThreads)
                        {
                            items.Add(new DeliveryItem()
                            {
                                RecNo = Convert.ToInt32(rdr["RecNo"]),
                                NextAttemptTime = Convert.ToDateTime(rdr["NextAttemptTime"]),
                                Attempts = Convert.ToInt32(rdr["Attempts"]),
                                ToAddress = rdr["ToAddress"].ToString().Trim(),
                                FromAddress = rdr["FromAddress"].ToString().Trim(),
                                FileName = rdr["FileName"].ToString().Trim(),
                                History = rdr["History"].ToString().Trim()
                            });
                        }
                    }
                }
                catch (Exception error)
                {
                    // In the message template the doubled braces produce a literal "{mh}". The
                    // method still returns any items it read before the error, possibly none.
                    logger.LogError(error, "{{mh}} Error: {error}", error.Message);
                }
            }

            return items;
        }

        /// <summary>
        /// Start delivery
        /// </summary>
        /// <param name="item"></param>
        public async Task StartDeliveryAsync(IDeliveryItem item)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Setting Processing to 1 keeps the row out of later GetDeliveryItemsAsync results
                // until it is finished or retried.
                cmd.CommandText = "UPDATE deliveryqueue SET ProcessingStarted=@ProcessingStarted,Processing=1 WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@ProcessingStarted", DateTime.Now);
                cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// End delivery
        /// </summary>
        /// <param name="item"></param>
        /// <param name="deleting"></param>
        /// <returns></returns>
        public async Task EndDeliveryAsync(IDeliveryItem item, bool deleting)
        {
            // With deleting false, the row stays in the queue as processed. With deleting true,
            // the row and its outbox file are both removed.
            if (!deleting)
            {
                // Processing has finished, so indicate and leave it
                using (var cmd = conn.CreateCommand())
                {
                    // Processed=1 keeps the row out of the due query for good. ProcessingStarted
                    // is overwritten with the end time.
                    cmd.CommandText = "UPDATE deliveryqueue SET ProcessingStarted=@ProcessingStarted,Processing=0,Processed=1 WHERE RecNo=@RecNo";
                    cmd.Parameters.AddWithValue("@ProcessingStarted", DateTime.Now);
                    cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            else
            {
                // Delete the message from delivery queue and outbox
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
                    cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                    await cmd.ExecuteNonQueryAsync();
                    logger.LogInformation("Delivery item {recNo} has been deleted from outbox", item.RecNo);
                }
                // The file is deleted after the row. If the file is already gone, File.Delete does
                // not throw, but a missing directory would.
                File.Delete(item.FileName);
            }
        }

        /// <summary>
        /// Retry delivery
        /// </summary>
        /// <param name="item"></param>
        public async Task RetryDeliveryItemAsync(IDeliveryItem item)
        {
            // The retry delay comes from Services:Delivery:NextAttempt, in minutes, with a default
            // of 10. The item becomes due again once that many minutes have passed after this
            // call.
            int delay = config.GetValue<int?>("Services:Delivery:NextAttempt") ?? 10;                          // 10-minutes
            using (var cmd = conn.CreateCommand())
            {
                // Two statements run in one command. The first adds one attempt. The second
                // reschedules the row, clears both processing flags so GetDeliveryItemsAsync can
                // select it again, and stores the history text that the caller updated on the
                // item.
                cmd.CommandText = "UPDATE deliveryqueue SET Attempts=Attempts+1 WHERE RecNo=@RecNo; " +
                    "UPDATE deliveryqueue SET NextAttemptTime=@NextAttemptTime,Processing=0,Processed=0,History=@History WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@NextAttemptTime", DateTime.Now.AddMinutes(delay));
                cmd.Parameters.AddWithValue("@History", item.History);
                cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// This is menat to wipe out the outbox messages
        /// </summary>
        public void WipeOutbox()
        {
            // Wipe out the delivery queue
            using (var cmd = conn.CreateCommand())
            {
                // Every queue row is deleted, including rows that are being processed or are
                // already processed.
                cmd.CommandText = "DELETE FROM deliveryqueue";
                cmd.ExecuteNonQuery();
            }

            // Iterate the outbox files
            string[] files = Directory.GetFiles(outbox);
            // Every file directly in the outbox is deleted, whether or not a queue row pointed to
            // it.
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Reset the recent flag of a message
        /// </summary>
        /// <returns></returns>
        private void UpdateRecentFlag(int recNo)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Clears Recent on a single row, found by its database record number.
                cmd.CommandText = "UPDATE messages SET Recent=0 WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", recNo);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Get pop items
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public List<IPopItem> RetrievePopItems(Account account)
        {
            // Initialize
            List<IPopItem> items = new List<IPopItem>();

            // Get the dequeue items
            List<int> indexesOfRecentMessages = new List<int>();
            // Lists the account's INBOX in order of arrival, for POP. The position of each item in
            // the returned list is its order, and messages seen for the first time have their
            // Recent flag cleared.
            using (var cmd = conn.CreateCommand())
            {
                // The group id is passed as stored on the account, with no "_default"
                // substitution. Only the INBOX folder is used for POP.
                cmd.CommandText = "SELECT RecNo,UIDL,Size,Recent FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName='INBOX' ORDER BY RECEIVED";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        items.Add(new PopItem()
                        {
                            UIDL = rdr["UIDL"].ToString().Trim(),
                            Size = Convert.ToInt32(rdr["Size"])
                        });

                        // Only RecNos of recent messages are collected. Their flags are cleared
                        // after the reader is disposed, so a later call sees them as not recent.
                        if (Convert.ToBoolean(rdr["Recent"])) 
                        {
                            indexesOfRecentMessages.Add(Convert.ToInt32(rdr["RecNo"]));
                        }
                    }
                }

                // Iterate the recent messages
                foreach (int recNo in indexesOfRecentMessages)
                {
                    // Update the recentness the flag
                    UpdateRecentFlag(recNo);
                }
            }

            // Return the list of queue items
            return items;
        }

        /// <summary>
        /// Purge POP messages
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public int PurgePopMessages(Account account, List<IPopItem> items)
        {
            // Iterate the items
            List<string> uidls = new List<string>();
            foreach (IPopItem item in items)
            {
                if (item.Deleted)
                {
                    // Only items marked Deleted are removed. Each file is deleted at once, before
                    // any database row is touched.
                    uidls.Add(item.UIDL);

                    // Delete it from the folders
                    File.Delete(helper.GenerateEmailFileName(account, item.UIDL, "INBOX"));
                }
            }

            // Clean up the messages table
            var batchUidls = new List<string>();
            // Rows are deleted in batches of at most ten UIDLs, each passed as its own parameter.
            // For 23 UIDLs, index advances 0→10→20→23, giving batches of 10, 10 and 3. An empty
            // list runs no query.
            int index = 0;
            while (index < uidls.Count)
            {
                batchUidls.Clear();
                // index is not reset per batch: it moves forward through uidls, while i counts
                // only up to the batch limit.
                for (int i = 0; i < 10 && index < uidls.Count; index++, i++)
                {
                    batchUidls.Add(uidls[index]);
                }

                using (var cmd = conn.CreateCommand())
                {
                    var paramNames = new List<string>();
                    for (int i = 0; i < batchUidls.Count; i++)
                    {
                        paramNames.Add("@Uidl" + i);
                        cmd.Parameters.AddWithValue("@Uidl" + i, batchUidls[i]);
                    }

                    // The IN list is built only from parameter names such as @Uidl0,@Uidl1, so the
                    // UIDL values never become part of the SQL text.
                    cmd.CommandText = $"DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName='INBOX' AND UIDL IN ({string.Join(',', paramNames.ToArray())})";
                    cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                    cmd.Parameters.AddWithValue("@UserId", account.Id);
                    cmd.ExecuteNonQuery();
                }
            }

            // Returns how many items were marked deleted, not the number of rows the DELETE
            // statements changed.
            return uidls.Count;
        }

        /// <summary>
        /// Get out box items
        /// </summary>
        /// <returns></returns>
        public List<DisplayDeliveryItem> GetDisplayDeliveryItems()
        {
            List<DisplayDeliveryItem> items = new List<DisplayDeliveryItem>();
            using (var cmd = conn.CreateCommand())
            {
                // Returns every queue row, due or not, processed or not, newest first, for
                // display.
                cmd.CommandText = "SELECT RecNo,Created,NextAttemptTime,FromAddress,ToAddress,Attempts FROM DeliveryQueue ORDER BY Created DESC";
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        items.Add(new DisplayDeliveryItem()
                        {
                            RecNo = Convert.ToInt32(rdr["RecNo"]),
                            Created = Convert.ToDateTime(rdr["Created"]),
                            NextAttemptTime = Convert.ToDateTime(rdr["NextAttemptTime"]),
                            FromAddress = rdr["FromAddress"].ToString().Trim(),
                            ToAddress = rdr["ToAddress"].ToString().Trim(),
                            Attempts = Convert.ToInt32(rdr["Attempts"])
                        });
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Get the UidNext for the specified IMAP folder
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public int GetUidNext(Account account, string folderName)
        {
            // Per-folder UID state is kept in folderinfo.json under the account's mailbox root.
            // This read is not tied to the row insert, so two deliveries to the same folder at the
            // same time can read the same value.
            var path = Path.Combine(helper.GetMailboxRoot(account), folderName, "folderinfo.json");
            return FolderInfo.Load(path).UidNext;
        }

        /// <summary>
        /// Increment the UidNext for the specified IMAP folder
        /// </summary>
        /// <param name="folderName"></param>
        public void IncrementUidNext(Account account, string folderName)
        {
            var path = Path.Combine(helper.GetMailboxRoot(account), folderName, "folderinfo.json");
            FolderInfo folderInfo = FolderInfo.Load(path);
            // Load, change, save: the counter goes up by one and the file is rewritten with the
            // current time.
            folderInfo.UidNext = folderInfo.UidNext + 1;
            folderInfo.LastUpdated = DateTime.Now;
            folderInfo.Save(path);
        }

        /// <summary>
        /// Get the UIDVALIDITY for the specified IMAP folder
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public int GetUidlValidity(Account account, string folderName)
        {
            var path = Path.Combine(helper.GetMailboxRoot(account), folderName, "folderinfo.json");
            return FolderInfo.Load(path).UidlValidity;
        }

        /// <summary>
        /// Set the UidNext for the specified IMAP folder
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="uidNext"></param>
        public void SetUidNext(Account account, string folderName, int uidNext)
        {
            var path = Path.Combine(helper.GetMailboxRoot(account), folderName, "folderinfo.json");
            FolderInfo folderInfo = FolderInfo.Load(path);
            folderInfo.UidNext = uidNext;
            folderInfo.LastUpdated = DateTime.Now;
            folderInfo.Save(path);
        }

        /// <summary>
        /// Reset folder UIDs
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        private int ResetFolderUids(Account account, string folderName)
        {
            // Renumbers the folder's messages 1..n in their current UID order and returns the next
            // number. For three messages the UIDs become 1, 2, 3, and the method returns 4.
            List<int> recNos = GetFolderRecNos(account, folderName);
            int uid = 1;
            foreach (int recNo in recNos)
            {
                // Update the UID
                UpdateUid(recNo, uid);
                uid++;
            }

            // uid is already one past the last UID given out; for an empty folder this is 1.
            return uid;
        }

        /// <summary>
        /// Increment the UidlValidity for the specified IMAP folder
        /// </summary>
        /// <param name="folderName"></param>
        public void IncrementUidValidity(Account account, string folderName)
        {
            var path = Path.Combine(helper.GetMailboxRoot(account), folderName, "folderinfo.json");
            FolderInfo folderInfo = FolderInfo.Load(path);
            // UIDVALIDITY goes up by one, and the UIDs are renumbered in the same step. For a
            // folder of three messages, ResetFolderUids returns 4, so UidNext is saved as 5.
            folderInfo.UidlValidity = folderInfo.UidlValidity + 1;

            // Reset the UID uidNext
            folderInfo.UidNext = ResetFolderUids(account, folderName) + 1;

            // Save it
            folderInfo.LastUpdated = DateTime.Now;
            folderInfo.Save(path);
        }

        /// <summary>
        /// Delete the mailbox allocated for group id and user id
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public async Task DeleteMailboxAsync(Account account)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Only rows are removed. The mailbox's .eml files and folderinfo.json stay on
                // disk.
                cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Delete the folder for the specified domain and user
        /// </summary>
        /// <param name="account"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public async Task DeleteFolderAsync(Account account, string folderName)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Only this folder's rows go. Its directory and files are not touched here.
                cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// The mailbox information: exists, recent, seen, unseen, uidlValidity and uidNext
        /// </summary>
        public void GetImapMailboxInfo(Account account, string folderName, out int uidlValidity, out int exists, out int recent, out int unseen, 
            out int uidNext)
        {
            // The counts come from the current rows, while UIDVALIDITY and UIDNEXT come from the
            // folder's folderinfo.json file.
            List<ImapItem> items = GetImapItems(account, folderName);
            uidlValidity = GetUidlValidity(account, folderName);
            uidNext = GetUidNext(account, folderName);

            // Scan the messages
            exists = items.Count;
            recent = 0;
            unseen = 0;
            foreach (var item in items)
            {
                // A message can be counted both as recent and as unseen. For example, two rows
                // with Recent set and Seen cleared give recent=2 and unseen=2.
                if (item.Recent) recent++;
                if (!item.Seen) unseen++;
            }
        }

        /// <summary>
        /// Retrieve flags for a message
        /// </summary>
        /// <param name="uidl"></param>
        /// <returns></returns>
        public void RetrieveFlags(string uidl, out bool seen, out bool answered, out bool flagged, out bool deleted, out bool draft)
        {
            // The flags stay false when no row has this UIDL. The lookup uses UIDL alone, not
            // account or folder.
            seen = false;
            answered = false;
            flagged = false; 
            deleted = false;
            draft = false;

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Seen, Answered, Flagged, Deleted, Draft FROM messages WHERE UIDL=@UIDL";
                cmd.Parameters.AddWithValue("@UIDL", uidl);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        seen = Convert.ToBoolean(rdr["Seen"]);
                        answered = Convert.ToBoolean(rdr["Answered"]);
                        flagged = Convert.ToBoolean(rdr["Flagged"]);
                        deleted = Convert.ToBoolean(rdr["Deleted"]);
                        draft = Convert.ToBoolean(rdr["Draft"]);
                    }
                }
            }
        }

        /// <summary>
        /// The specified mailbox, flag all unread messages i.e. reset the recent flags
        /// </summary>
        /// <param name="account"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public void ResetRecent(Account account, string folderName)
        {
            // Build the folder name
            if (string.Compare(folderName, "INBOX", true) == 0) 
                folderName = "INBOX";

            // Reset the recent flag
            using (var cmd = conn.CreateCommand())
            {
                // The INBOX name is matched case-insensitively and stored as "INBOX". All other
                // folder names are compared exactly as given.
                cmd.CommandText = "UPDATE messages SET Recent=0 WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The specified mailbox, get the IMAP items
        /// </summary>
        /// <param name="account"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public List<ImapItem> GetImapItems(Account account, string folderName)
        {
            // Build the folder name
            if (string.Compare(folderName, "INBOX", true) == 0) 
                folderName = "INBOX";

            // Get the IMAP items
            List<ImapItem> items = new List<ImapItem>();
            using (var cmd = conn.CreateCommand())
            {
                // Ordering by Uid makes the list position the IMAP message sequence order. Index
                // holds that position starting at 0, so message number 1 is Index 0.
                cmd.CommandText = "SELECT RecNo,Uid,Uidl,Received,Headers,Size,Answered,Flagged,Deleted,Draft,Recent,Seen FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName ORDER BY Uid";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                using (var rdr = cmd.ExecuteReader())
                {
                    // The index counts every row read, so it matches the list position of each
                    // item.
                    var index = 0;
                    while (rdr.Read())
                    {
                        items.Add(new ImapItem()
                        {
                            Index = index,
                            RecNo = Convert.ToInt32(rdr["RecNo"]),
                            Uid = Convert.ToInt32(rdr["Uid"]),
                            Uidl = rdr["Uidl"].ToString().Trim(),
                            Received = Convert.ToDateTime(rdr["Received"]),
                            Size = Convert.ToInt32(rdr["Size"]),
                            Answered = Convert.ToBoolean(rdr["Answered"]),
                            Flagged = Convert.ToBoolean(rdr["Flagged"]),
                            Deleted = Convert.ToBoolean(rdr["Deleted"]),
                            Draft = Convert.ToBoolean(rdr["Draft"]),
                            Recent = Convert.ToBoolean(rdr["Recent"]),
                            Seen = Convert.ToBoolean(rdr["Seen"]),
                            Headers = rdr["Headers"].ToString().Trim()
                        });
                        index++;
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// The specified mailbox, get the RecNos in order of UID
        /// </summary>
        /// <param name="account"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        private List<int> GetFolderRecNos(Account account, string folderName)
        {
            // Get the IMAP items
            List<int> recNos = new List<int>();
            using (var cmd = conn.CreateCommand())
            {
                // RecNos come back in ascending UID order, so ResetFolderUids keeps the existing
                // order when it renumbers.
                cmd.CommandText = "SELECT RecNo FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName ORDER BY Uid";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        recNos.Add(Convert.ToInt32(rdr["RecNo"]));
                    }
                }
            }
            return recNos;
        }

        /// <summary>
        /// Update the UID
        /// </summary>
        /// <param name="recNo"></param>
        /// <param name="uid"></param>
        private void UpdateUid(int recNo, int uid)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Sets the UID of a single row; the folder is not checked here.
                cmd.CommandText = "UPDATE messages SET UID=@Uid WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@Uid", uid);
                cmd.Parameters.AddWithValue("@RecNo", recNo);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Set the seen flag for the specified uidl 
        /// </summary>
        /// <param name="uidl"></param>
        public void SetSeenFlag(string uidl)
        {
            // Set the flag
            using (var cmd = conn.CreateCommand())
            {
                // The match uses UIDL alone, so every row with this UIDL is marked seen.
                cmd.CommandText = "UPDATE messages SET Seen=true WHERE UIDL=@Uidl";
                cmd.Parameters.AddWithValue("@Uidl", uidl);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Set the flags for the specified range
        /// </summary>
        /// <param name="flags"></param>
        /// <param name="sqlCondition"></param>
        /// <param name="onoff"></param>
        /// <returns></returns>
        public int SetTheFlags(Account account, string folderName, string[] flags, 
            string sqlCondition, bool onoff)
        {
            // Flag names become column names: only the five flag columns are set, other flags (keywords) are not kept
            flags = flags.Where(f => new[] { "Seen", "Answered", "Flagged", "Deleted", "Draft" }.Contains(f, StringComparer.OrdinalIgnoreCase)).ToArray();
            // Flags are matched ignoring case and are written as column names, so only these five
            // known names can reach the SQL text; for example {"seen","Junk"} becomes
            // "seen=@OnOff". With no valid flag left, the method returns 0 and runs no query.
            if (flags.Length == 0)
            {
                return 0;
            }

            // Build the flags section
            string MakeFlagsSection()
            {
                // Builds a comma-separated SET list in which every flag takes the same @OnOff
                // value, for example "Seen=@OnOff,Deleted=@OnOff".
                StringBuilder sb = new StringBuilder();

                // Iterate the flags
                for (int i = 0; i < flags.Length; i++)
                {
                    // Build the flags section
                    sb.Append($"{flags[i]}=@OnOff");
                    if (i != flags.Length - 1)
                    {
                        sb.Append(",");
                    }
                }

                // Return the flags section
                return sb.ToString();
            }

            // Set the flags according to the range
            using (var cmd = conn.CreateCommand())
            {
                // sqlCondition is inserted after AND as it stands, so it must be a complete SQL
                // boolean expression that uses no parameters. The return value is the number of
                // rows updated.
                cmd.CommandText = "UPDATE messages SET " + MakeFlagsSection() + " WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND " + sqlCondition;
                cmd.Parameters.AddWithValue("@OnOff", onoff);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Get the message number for the specified IMAP UID
        /// </summary>
        /// <param name="imapUid"></param>
        /// <param name="imapItems"></param>
        /// <returns></returns>
        private static int GetMsgNo(int imapUid, List<ImapItem> imapItems)
        {
            // Linear search that returns the 0-based position of the UID in imapItems, or -1. The
            // position matches Index only when the list comes from GetImapItems.
            for (int i = 0; i < imapItems.Count; i++)
            {
                if (imapItems[i].Uid == imapUid)
                    return i;
            }

            // Message not found
            return -1;
        }

        /// <summary>
        /// Get the count of messages in the specified mailbox/folder
        /// </summary>
        /// <returns></returns>
        public int GetCountOfMessages(Account account, string folderName)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Counts rows only; whether each .eml file exists is not checked.
                cmd.CommandText = "SELECT Count(RecNo) from messages WHERE FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Conduct a simple search
        /// </summary>
        /// <param name="account"></param>
        /// <param name="folderName"></param>
        /// <param name="imapItems"></param>
        /// <param name="fetchItems"></param>
        /// <returns></returns>
        public void GetSimpleFetchItems(string sqlCondition, Account account, string folderName, List<ImapItem> imapItems, out List<FetchItem> fetchItems, out List<int> orphanedItems)
        {
            fetchItems = new List<FetchItem>();
            orphanedItems = new List<int>();
            // sqlCondition is placed after AND as it stands and must be a valid boolean
            // expression. Results are ordered by Uid.
            string sql = @"SELECT RecNo, Uid, Uidl, Received, Size, Answered, Flagged, Deleted, Draft, Recent, Seen, Headers FROM messages 
                WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND " + sqlCondition + @" ORDER BY Uid";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    { 
                        int uid = Convert.ToInt32(rdr["Uid"]);
                        // Rows whose UID is not in the caller's imapItems snapshot are skipped, so
                        // Number is always a valid 0-based position in that list.
                        int msgNo = GetMsgNo(uid, imapItems);
                        if (msgNo > -1)
                        {
                            FetchItem item = new FetchItem()
                            {
                                RecNo = Convert.ToInt32(rdr["RecNo"]),
                                Uid = uid,
                                Number = msgNo,
                                FileName = helper.GenerateEmailFileName(account, rdr["Uidl"].ToString().Trim(), folderName),
                                Uidl = rdr["Uidl"].ToString().Trim(),
                                Received = Convert.ToDateTime(rdr["Received"]),
                                Size = Convert.ToInt32(rdr["Size"]),
                                Answered = Convert.ToBoolean(rdr["Answered"]),
                                Flagged = Convert.ToBoolean(rdr["Flagged"]),
                                Deleted = Convert.ToBoolean(rdr["Deleted"]),
                                Draft = Convert.ToBoolean(rdr["Draft"]),
                                Recent = Convert.ToBoolean(rdr["Recent"]),
                                Seen = Convert.ToBoolean(rdr["Seen"]),
                                Headers = Convert.ToString(rdr["Headers"]).Trim()
                            };
                            // A row whose .eml file is missing does not come back as a fetch item.
                            // Its RecNo goes into orphanedItems instead, in a form
                            // DeleteMessagesFromDatabase accepts.
                            if (File.Exists(item.FileName))
                            {
                                fetchItems.Add(item);
                            }
                            else
                            {
                                // File does not exist
                                orphanedItems.Add(item.RecNo);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delete the specified messages from the database
        /// </summary>
        /// <returns></returns>
        public int DeleteMessagesFromDatabase(List<int> recNos)
        {
            // count adds up the rows each DELETE affected. A RecNo listed twice, or one that does
            // not exist, adds 0.
            int count = 0;
            using (var tx = conn.BeginTransaction())
            {
                // Iterate the record numbers
                foreach (int recNo in recNos)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM messages WHERE RecNo=@RecNo";
                        cmd.Parameters.AddWithValue("@RecNo", recNo);
                        // Each delete is a separate command. tx.Commit runs only after the loop,
                        // so an exception leaves the using block without committing.
                        count += cmd.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }
            return count;
        }

        /// <summary>
        /// Rename mailbox
        /// </summary>
        /// <returns></returns>
        public void RenameMailbox(Account account, string oldFolderName, string newFolderName)
        {
            // Move the folder name
            var oldName = helper.GenerateFolderName(account, oldFolderName, true);
            var newName = helper.GenerateFolderName(account, newFolderName, true);
            // The directory is moved before the rows are updated. If Directory.Move throws, for
            // example because the target already exists, the database is left unchanged.
            Directory.Move(oldName, newName);

            // Rename in the database
            using (var cmd = conn.CreateCommand())
            {
                // Every row in the old folder gets the new name, and the name is matched exactly
                // with no INBOX handling.
                cmd.CommandText = "UPDATE messages SET FolderName=@NewFolderName WHERE UserId=@UserId AND GroupId=@GroupId AND FolderName=@OldFolderName";
                cmd.Parameters.AddWithValue("@NewFolderName", newFolderName);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@OldFolderName", oldFolderName);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Get the internal date for the specified
        /// </summary>
        /// <param name="account"></param>
        /// <param name="uid"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public DateTime GetInternalDate(Account account, int uid, string folderName)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Received FROM messages WHERE UID=@Uid AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@Uid", uid);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                var obj = cmd.ExecuteScalar();
                // SQLite may return the date as a DateTime or as text, so both are accepted. A
                // parseable string is converted to a DateTime.
                if (obj is DateTime || (obj is string text && DateTime.TryParse(text, out _)))
                {
                    return Convert.ToDateTime(obj);
                }
                else
                {
                    // A missing row, a null value or text that cannot be parsed all lead to the
                    // current local time instead of an error.
                    return DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Get the message headers for the specified uid
        /// </summary>
        /// <param name="account"></param>
        /// <param name="uid"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public string GetMessageHeaders(Account account, int uid, string folderName)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Headers FROM messages WHERE UID=@Uid AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@Uid", uid);
                cmd.Parameters.AddWithValue("@FolderName", folderName);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                var obj = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches, and this case becomes the null
                // return below. A database NULL becomes an empty string through Convert.ToString.
                if (obj != null)
                {
                    return Convert.ToString(obj);
                }
            }

            // The message was not found
            return null;
        }

        /// <summary>
        /// Get the body from the mail file
        /// </summary>
        /// <param name="account"></param>
        /// <param name="uidl"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public string GetMessageBody(Account account, string uidl, string folderName)
        {
            // Reads the whole .eml file. It throws if the file does not exist.
            return File.ReadAllText(helper.GenerateEmailFileName(account, uidl, folderName));
        }

        /// <summary>
        /// Get search results
        /// </summary>
        /// <param name="account"></param>
        /// <param name="folderName"></param>
        /// <param name="sqlString"></param>
        public List<int> GetSearchResults(Account account, string folderName, string sqlString)
        {
            // Get the IMAP items
            List<int> uidList = new List<int>();
            using (var cmd = conn.CreateCommand())
            {
                // A null sqlString returns every UID in the folder. Otherwise the condition is put
                // first and joined to the folder and account filters with AND, so it must be a
                // complete boolean expression.
                if (sqlString == null)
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
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        uidList.Add(Convert.ToInt32(rdr["Uid"]));
                    }
                }
            }
            return uidList;
        }
    }
}
