/*
 * Maps accounts and groups onto a folder tree under a configurable data folder, and keeps several
 * named timestamps in a SQLite serverdata table. The constructor resolves and creates the data and
 * mail folders, so every path method afterwards can rely on the mail folder being present. Paths
 * nest as mail folder, then group id, then account id, then mailbox name. The wipe methods rebuild
 * the same group and account paths to remove them. Each Get/Set timestamp pair reads or writes one
 * serverdata row keyed by ServiceType, and every database call opens and closes its own
 * connection.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using qualetro.utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.data;

/// <summary>
/// All fields are readonly and set once in the constructor; afterwards only the file system and the
/// database change.
/// </summary>
public class Helpers : IHelpers
{
    readonly ILogger<IHelpers> logger;

    /// <summary>
    /// Root for all stored data, taken from Storage:Data or defaulting to data/, in either case
    /// passed through NormalizePath.
    /// </summary>
    readonly string dataFolder;

    /// <summary>
    /// The mail subfolder of dataFolder; every group, account and mailbox path in this class is
    /// combined under it.
    /// </summary>
    readonly string mailFolder;

    /// <summary>
    /// Read from ConnectionStrings:DbConn, falling back to a qualetro.dat file under data/; each
    /// database method opens a fresh connection with this string.
    /// </summary>
    readonly string connString;
    /// <summary>
    /// Supplies the LocalHost value that GetLocalhost prefers over the DNS host name.
    /// </summary>
    readonly IOptions options;
    /// <summary>
    /// Queried in AddDirectoriesForNewAccount to learn which extra mailbox folders an account has
    /// configured.
    /// </summary>
    readonly IAccountOptionsHandler accountOptionsHandler;
    
    /// <summary>
    /// Has file-system side effects: the data and mail folders are created here when missing, so
    /// building an instance needs write access to the configured location.
    /// </summary>
    public Helpers(ILogger<IHelpers> logger, IConfiguration config, IOptions options, IAccountOptionsHandler accountOptionsHandler)
    {
        this.logger = logger;
        this.connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
        this.options = options;
        this.accountOptionsHandler = accountOptionsHandler;

        // When Storage:Data is absent the null-conditional call yields null, and the default data/
        // is normalized instead.
        dataFolder = config.GetValue<string>("Storage:Data")?
            .NormalizePath() ?? "data/".NormalizePath();
        logger.LogInformation("Data folder: {dataFolder}", dataFolder);
        if (!Directory.Exists(dataFolder))
        {
            logger.LogInformation("Creating data folder {dataFolder}", dataFolder);
            Directory.CreateDirectory(dataFolder);
        }

        // Combining keeps the trailing slash of mail/; with a data folder of data/ this gives
        // data/mail/ before normalization.
        mailFolder = Path.Combine(dataFolder, "mail/").NormalizePath();
        logger.LogInformation("Mail folder: {mailFolder}", mailFolder);
        if (!Directory.Exists(mailFolder))
        {
            logger.LogInformation("Creating mail folder {mailFolder}", mailFolder);
            Directory.CreateDirectory(mailFolder);
        }

        logger.LogInformation("Connection string: {connString}", config.GetConnectionString("DbConn"));
    }

    // Creates directory if it does not exist
    public string GetMailboxRoot(Account account)
    {
        // For group g1, account a1 and mail folder data/mail/ this is data/mail/g1/a1.
        // CreateDirectory also creates missing parents, so the group folder appears too.
        string folderName = Path.Combine(mailFolder, account.ParentGroupId, account.Id).NormalizePath();
        if (!Directory.Exists(folderName))
        {
            Directory.CreateDirectory(folderName);
        }

        return folderName;
    }

    // Generates the path of the group folder in the mail directory
    public string GenerateDomainGroupFolderName(string groupId)
    {
        // Only computes the path and never touches the disk. WipeDomainGroup builds the same path
        // on its own, so the two must stay in step.
        return Path.Combine(mailFolder, groupId).NormalizePath();
    }

    // Generates the folder name of the user's mailbox folder in the mail directory
    public string GenerateFolderName(Account account, string mailboxName = "INBOX", bool createIfDoesNotExist = true)
    {
        // Adds the mailbox name as a third level, for example data/mail/g1/a1/INBOX. Passing
        // createIfDoesNotExist as false returns the name without creating anything.
        string folderName = Path.Combine(mailFolder, account.ParentGroupId, account.Id, mailboxName).NormalizePath();
        if (createIfDoesNotExist && !Directory.Exists(folderName))
        {
            Directory.CreateDirectory(folderName);
        }

        return folderName;
    }

    // Portal use (create directories if not exists)
    public string GenerateEmailFileName(Account account, string uidl, string mailboxName = "INBOX")
    {
        // Relies on the default createIfDoesNotExist, so asking for a file name creates its
        // mailbox folder as a side effect. For uidl u1 in INBOX the result ends in
        // g1/a1/INBOX/u1.eml before NormalizePath.
        return (GenerateFolderName(account, mailboxName) + "/" + uidl + ".eml").NormalizePath(true);
    }

    /// <summary>
    /// Mutates the passed account: it may fill in Id and ParentGroupId and replace a plain password
    /// with its encrypted form, so the caller's object carries those changes afterwards.
    /// </summary>
    public void AddDirectoriesForNewAccount(Account account)
    {
        if (account == null)
        {
            throw new ArgumentNullException(nameof(account), "Account cannot be null.");
        }

        // An empty Id is built from the normalized group name, an underscore and the first login,
        // so Logins needs at least one entry on this path.
        if (string.IsNullOrEmpty(account.Id))
        {
            account.Id = account.ParentGroupId.NormalizeDomainGroupName() + "_" + account.Logins[0];
        }

        // Accounts without a group are placed in the _default group folder.
        if (string.IsNullOrEmpty(account.ParentGroupId))
        {
            account.ParentGroupId = "_default";
        }

        logger.LogDebug("Creating folder structure for new account {AccountId} to group {GroupId} if it does not exist...", account.Id, account.ParentGroupId);

        // Make sure the domain group folder exists
        string domainGroupFolder = GenerateDomainGroupFolderName(account.ParentGroupId);
        if (!Directory.Exists(domainGroupFolder))
        {
            logger.LogDebug("Creating domain group folder {DomainGroupFolderName}", domainGroupFolder);
            Directory.CreateDirectory(domainGroupFolder);
        }

        // The account folder and its INBOX sit under the group folder, matching the layout
        // GenerateFolderName produces with mailbox INBOX.
        string folderName = Path.Combine(domainGroupFolder, account.Id).NormalizePath();
        string folderNameInbox = Path.Combine(folderName, "INBOX").NormalizePath();
        
        // A newly created account folder gets its INBOX straight away.
        if (!Directory.Exists(folderName))
        {
            logger.LogDebug("Creating account folder {AccountFolderName}", folderName);
            Directory.CreateDirectory(folderName);
            
            logger.LogDebug("Creating INBOX for {accountid}", account.Id);
            // portal use
            Directory.CreateDirectory(Path.Combine(folderName, "INBOX"));
        }

        // Covers an account folder that already existed without an INBOX, so INBOX is present
        // whenever the method completes.
        if (!Directory.Exists(folderNameInbox))
        {
            logger.LogDebug("Creating INBOX for {accountid}", account.Id);
            Directory.CreateDirectory(folderNameInbox);
        }

        //Create sentItems and spam folders if configured
        AccountOptions? ao = accountOptionsHandler.GetAccountOptionsAsync(account.Id).Result;
        // The options lookup waits on .Result, so this method blocks until the options load. A
        // null result skips all three optional folders, and each configured folder name is placed
        // directly under the account folder, beside INBOX rather than inside it.
        if (ao != null)
        {
            if (!string.IsNullOrEmpty(ao.SentItemsFolder))
            {
                string sentItemsFolderName = Path.Combine(folderName, ao.SentItemsFolder).NormalizePath();
                if (!Directory.Exists(sentItemsFolderName))
                {
                    logger.LogDebug("Creating sent items folder {SentItemsFolderName} for account {AccountId}", ao.SentItemsFolder, account.Id);
                    Directory.CreateDirectory(sentItemsFolderName);
                }
            }

            if (!string.IsNullOrEmpty(ao.SpamFolder))
            {
                string spamFolderName = Path.Combine(folderName, ao.SpamFolder).NormalizePath();
                if (!Directory.Exists(spamFolderName))
                {
                    logger.LogDebug("Creating spam folder {SpamFolderName} for account {AccountId}", ao.SpamFolder, account.Id);
                    Directory.CreateDirectory(spamFolderName);
                }
            }

            if (!string.IsNullOrEmpty(ao.DeletedFolder))
            {
                string deletedFolderName = Path.Combine(folderName, ao.DeletedFolder).NormalizePath();
                if (!Directory.Exists(deletedFolderName))
                {
                    logger.LogDebug("Creating deleted folder {DeletedFolderName} for account {AccountId}", ao.DeletedFolder, account.Id);
                    Directory.CreateDirectory(deletedFolderName);
                }
            }
        }

        //Encrypt password if it is not already encrypted
        if (!account.Password.StartsWith("#"))
        {
            // The leading # marks an already encrypted password, which makes this step repeatable:
            // a second call sees the marker and leaves the value as is.
            logger.LogDebug("Encrypting password for account {AccountId}", account.Id);
            account.Password = "#" + Security.Encrypt(account.Password);
        }
    }

    /// <summary>
    /// Creates only the group level; account folders are added by AddDirectoriesForNewAccount.
    /// </summary>
    public void AddDirectoryForNewDomainGroup(string groupId)
    {
        // An empty string is rejected with the same ArgumentNullException as null.
        if (string.IsNullOrEmpty(groupId))
            throw new ArgumentNullException("groupId", "Group ID cannot be null or empty.");
        
        logger.LogDebug("Creating folder structure for new domain group {groupId}", groupId);
        
        // Make sure the domain group folder exists
        string domainGroupFolder = GenerateDomainGroupFolderName(groupId);
        
        if (!Directory.Exists(domainGroupFolder))
        {
            Directory.CreateDirectory(domainGroupFolder);
            logger.LogDebug("Created folder {folderName} for domain group {groupId}", domainGroupFolder, groupId);
        }
    }
    
    /// <summary>
    /// The path matches GenerateDomainGroupFolderName, so it points at the folder holding every
    /// account of the group; what wiping does is left to FileUtils.WipeFolder.
    /// </summary>
    public void WipeDomainGroup(string groupId)
    {
        logger.LogDebug("Wiping domain group {groupId}", groupId);
        // Wipe the domain group folder
        string path = Path.Combine(mailFolder, groupId).NormalizePath();
        FileUtils.WipeFolder(path);
    }

    /// <summary>
    /// Targets mail folder, group, then user, the same folder GetMailboxRoot returns for that
    /// account, which holds all of its mailboxes.
    /// </summary>
    public void WipeAccount(string groupId, string userId)
    {
        logger.LogDebug("Wiping user {userId} of group {groupId}", userId, groupId);
        // Wipe the account folder
        string path = Path.Combine(mailFolder, groupId, userId).NormalizePath();
        FileUtils.WipeFolder(path);
    }

    /// <summary>
    /// A configured LocalHost takes priority; a null or empty value falls back to the machine's DNS
    /// host name.
    /// </summary>
    public string GetLocalhost()
    {
        string localhost = options.LocalHost;

        if (string.IsNullOrEmpty(localhost))
            localhost = System.Net.Dns.GetHostName();

        return localhost;
    }
    
    /// <summary>
    /// Reads the LastAdjustmentDate row of serverdata, a table of ServiceType keys with
    /// DateTimeValue values. LIMIT 1 keeps the result to a single row even if the key is stored
    /// twice.
    /// </summary>
    public async Task<DateTime> GetLastAdjustmentDateAsync()
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT DateTimeValue FROM serverdata WHERE ServiceType='LastAdjustmentDate' LIMIT 1";
                var result = await cmd.ExecuteScalarAsync();
                // No matching row gives null and a NULL column gives DBNull. Both cases return
                // DateTime.MinValue, which is earlier than any stored date.
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToDateTime(result);
                }
                else
                {
                    logger.LogWarning("Last account adjustment date not found in the database, returning default value.");
                    return DateTime.MinValue;
                }
            }
        }
    }
    /// <summary>
    /// Uses the caller's already open connection, so the existence check and the write that follows
    /// run on one connection.
    /// </summary>
    private async Task<bool> DataEntryExistsAsync(SqliteConnection conn, string serviceType)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT COUNT(*) FROM serverdata WHERE ServiceType=@ServiceType";
            cmd.Parameters.AddWithValue("@ServiceType", serviceType);
            var result = await cmd.ExecuteScalarAsync();
            if (result == null || result == DBNull.Value)
            {
                logger.LogWarning("Service type {serviceType} not found in the database.", serviceType);
                return false;
            }
            // COUNT(*) counts every row with the key, so any count above zero, duplicates
            // included, reports true.
            return Convert.ToInt32(result) > 0;
        }
    }
    /// <summary>
    /// Asks DataEntryExistsAsync first, then prepares an INSERT for a missing row or an UPDATE for
    /// an existing one.
    /// </summary>
    public async Task SetLastAdjustmentDateAsync(DateTime date)
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                // Check if a row exists for ServiceType 'LastAdjustmentDate'
                var exists = await DataEntryExistsAsync(conn, "LastAdjustmentDate");
                if (!exists)
                {
                    logger.LogDebug("Last account adjustment date entry does not exist, creating a new one.");
                    cmd.CommandText = @"INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('LastAdjustmentDate',@DateTimeValue)";
                }
                else
                {
                    logger.LogDebug("Last account adjustment date entry does exist, updating.");
                    cmd.CommandText = @"UPDATE serverdata SET DateTimeValue=@DateTimeValue WHERE ServiceType='LastAdjustmentDate'";
                }
                // Both candidate statements use @DateTimeValue, so the parameter is added once,
                // after the text is chosen.
                cmd.Parameters.AddWithValue("@DateTimeValue", date);
                // Runs whichever statement was chosen; the scalar result is discarded.
                await cmd.ExecuteScalarAsync();
                logger.LogInformation("Last adjustment date set to {date}", date);
            }
        }
    }
    /// <summary>
    /// Same read pattern as GetLastAdjustmentDateAsync for the key AbuseDBLastUpdateDate, returning
    /// DateTime.MinValue when the row or value is missing.
    /// </summary>
    public async Task<DateTime> GetAbuseDbLastUpdateDateAsync()
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT DateTimeValue FROM serverdata WHERE ServiceType='AbuseDBLastUpdateDate' LIMIT 1";
                var result = await cmd.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToDateTime(result);
                }
                else
                {
                    logger.LogWarning("Last AbuseIPDBUpdate date not found in the database, returning default value.");
                    return DateTime.MinValue;
                }
            }
        }
    }
    /// <summary>
    /// The key literal here must match the one read in GetAbuseDbLastUpdateDateAsync exactly,
    /// because both sides compare ServiceType against fixed text.
    /// </summary>
    public async Task SetAbuseDbLastUpdateDateAsync(DateTime date)
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                // Check if a row exists for ServiceType 'AbuseDBLastUpdateDate'
                var exists = await DataEntryExistsAsync(conn,"AbuseDBLastUpdateDate"); 
                if (!exists)
                {
                    logger.LogDebug("AbuseDB last update date entry does not exist, creating a new one.");
                    cmd.CommandText = @"INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('AbuseDBLastUpdateDate',@DateTimeValue)";
                }
                else
                {
                    logger.LogDebug("AbuseDB last update date entry does exist, updating.");
                    cmd.CommandText = @"UPDATE serverdata SET DateTimeValue=@DateTimeValue WHERE ServiceType='AbuseDBLastUpdateDate'";
                }
                cmd.Parameters.AddWithValue("@DateTimeValue", date);
                await cmd.ExecuteScalarAsync();
                logger.LogInformation("AbuseIPDb last update date set to {date}", date);
            }
        }
    }

    /// <summary>
    /// Reads LastAutolockoutCleanupDate; a missing row or NULL value yields DateTime.MinValue.
    /// </summary>
    public async Task<DateTime> GetLastAutolockoutCleanupDateAsync()
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT DateTimeValue FROM serverdata WHERE ServiceType='LastAutolockoutCleanupDate' LIMIT 1";
                var result = await cmd.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToDateTime(result);
                }
                else
                {
                    logger.LogWarning("Last autolockout cleanup date not found in the database, returning default value.");
                    return DateTime.MinValue;
                }
            }
        }
    }

    /// <summary>
    /// Reads the LastVacuumDate row, returning DateTime.MinValue when it is absent or NULL.
    /// </summary>
    public async Task<DateTime> GetLastVacuumDateAsync()
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT DateTimeValue FROM serverdata WHERE  ServiceType='LastVacuumDate' LIMIT 1";
                var result = await cmd.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToDateTime(result);
                }
                else
                {
                    logger.LogWarning("Last vacuum date not found in the database, returning default value.");
                    return DateTime.MinValue;
                }
            }
        }
    }
    /// <summary>
    /// Insert-or-update for LastAutolockoutCleanupDate, the key read by
    /// GetLastAutolockoutCleanupDateAsync.
    /// </summary>
    public async Task SetLastAutolockoutCleanupDateAsync(DateTime date)
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();
            using (var cmd = conn.CreateCommand())
            {
                // Check if a row exists for ServiceType 'LastAutolockoutCleanupDate'
                var exists = await DataEntryExistsAsync(conn, "LastAutolockoutCleanupDate");
                if (!exists)
                {
                    logger.LogDebug("Last autolockout cleanup date entry does not exist, creating a new one.");
                    cmd.CommandText = @"INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('LastAutolockoutCleanupDate',@DateTimeValue)";
                }
                else
                {
                    logger.LogDebug("Last autolockout cleanup date entry does exist, updating.");
                    cmd.CommandText = @"UPDATE serverdata SET DateTimeValue=@DateTimeValue WHERE ServiceType='LastAutolockoutCleanupDate'";
                }
                cmd.Parameters.AddWithValue("@DateTimeValue", date);
                await cmd.ExecuteScalarAsync();
                logger.LogInformation("Last autolockout cleanup date set to {date}", date);
            }
        }
    }

     /// <summary>
     /// Returns DateTime.MinValue until SetLastServerStartDateTimeAsync has written the
     /// LastServerStartDateTime row.
     /// </summary>
     public async Task<DateTime> GetLastServerStartDateTimeAsync()
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT DateTimeValue FROM serverdata WHERE ServiceType='LastServerStartDateTime' LIMIT 1";
                var result = await cmd.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToDateTime(result);
                }
                else
                {
                    logger.LogWarning("Last server start date not found in the database, returning default value.");
                    return DateTime.MinValue;
                }
            }
        }
    }
    
    /// <summary>
    /// Stores the caller's DateTime through a Microsoft.Data.Sqlite parameter; the getter reads it
    /// back with Convert.ToDateTime.
    /// </summary>
    public async Task SetLastServerStartDateTimeAsync(DateTime date)
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                // Check if a row exists for ServiceType 'LastServerStartDateTime'
                var exists = await DataEntryExistsAsync(conn, "LastServerStartDateTime");
                if (!exists)
                {
                    logger.LogDebug("Last server start date entry does not exist, creating a new one.");
                    cmd.CommandText = @"INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('LastServerStartDateTime',@DateTimeValue)";
                }
                else
                {
                    logger.LogDebug("Last server start date entry does exist, updating.");
                    cmd.CommandText = @"UPDATE serverdata SET DateTimeValue=@DateTimeValue WHERE ServiceType='LastServerStartDateTime'";
                }
                cmd.Parameters.AddWithValue("@DateTimeValue", date);
                await cmd.ExecuteScalarAsync();
                logger.LogInformation("Last server start date set to {date}", date);
            }
        }
    }
}
