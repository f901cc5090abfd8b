/*
 * Prepares the SQLite database and its folders so that the rest of the program finds every table,
 * default row and admin login in place. It holds no open connection. The constructor reads the
 * connection string and data folder once, and each statement then opens and closes its own
 * connection through ExecuteAsync. The other methods insert into tables that
 * CreateOrUpdateDatabaseAsync creates, so it has to run before them on a new database file. Each
 * step uses IF NOT EXISTS, OR IGNORE, a column check or an upsert, so running it against a
 * database that is already set up leaves existing rows as they are.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using qualetro.utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.data;

/// <summary>
/// Creates and upgrades the database at startup, before the host is built: folders, tables,
/// default rows and the admin login. Every step can run again without changing what is there.
/// </summary>
public class DbManager
{
    /// <summary>
    /// Used only by the Log calls that report each step.
    /// </summary>
    private readonly ILogger<DbManager> logger;
    /// <summary>
    /// The SQLite connection string that every statement and the column checks use to open a fresh
    /// connection.
    /// </summary>
    private readonly string connString;
    /// <summary>
    /// Root folder for stored data; CreateOrUpdateDatabaseAsync creates it together with its outbox
    /// subfolder.
    /// </summary>
    private readonly string dataFolder;

    // Every table the code's SQL reads or writes.
    private const string CreateTablesSql = @"
        CREATE TABLE IF NOT EXISTS domaingroups (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, GroupId TEXT NOT NULL UNIQUE COLLATE NOCASE);
        CREATE TABLE IF NOT EXISTS domains (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, GroupId TEXT NOT NULL COLLATE NOCASE, DomainName TEXT NOT NULL UNIQUE COLLATE NOCASE);
        CREATE TABLE IF NOT EXISTS accounts (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, AccountId TEXT NOT NULL, GroupId TEXT NOT NULL DEFAULT '_default' COLLATE NOCASE, Logins TEXT NOT NULL DEFAULT '', Password TEXT NOT NULL DEFAULT '', FirstName TEXT NOT NULL DEFAULT '', LastName TEXT NOT NULL DEFAULT '', KeepCopies INTEGER NOT NULL DEFAULT 0, ForwardTo TEXT NOT NULL DEFAULT '', MailFrom TEXT NOT NULL DEFAULT '', Admin INTEGER NOT NULL DEFAULT 0, UNIQUE (AccountId, GroupId));
        CREATE TABLE IF NOT EXISTS logins (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, Login TEXT NOT NULL COLLATE NOCASE, GroupId TEXT NOT NULL COLLATE NOCASE, AccountId TEXT NOT NULL, UNIQUE (Login, GroupId));
        CREATE TABLE IF NOT EXISTS dkim (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, DomainName TEXT NOT NULL UNIQUE COLLATE NOCASE, Enable INTEGER NOT NULL DEFAULT 0, Selector TEXT NOT NULL DEFAULT '', PrivateKey TEXT NOT NULL DEFAULT '', Algorithm TEXT NOT NULL DEFAULT 'rsa-sha256', Canonicalization TEXT NOT NULL DEFAULT 'relaxed/relaxed');
        CREATE TABLE IF NOT EXISTS AccountOptions (AccountId TEXT PRIMARY KEY, MessagesPerPage INTEGER NOT NULL DEFAULT 25, TFAEnabled INTEGER NOT NULL DEFAULT 0, TFASecretKey TEXT NOT NULL DEFAULT '', TFACodes TEXT NOT NULL DEFAULT '', LoginExpiryDays INTEGER NOT NULL DEFAULT 30, RecoveryEmail TEXT NOT NULL DEFAULT '', SentItemsFolder TEXT NOT NULL DEFAULT 'Sent Items', SpamFolder TEXT NOT NULL DEFAULT 'Spam', DeletedFolder TEXT NOT NULL DEFAULT 'Deleted', CleanupDays INTEGER NOT NULL DEFAULT 30);
        CREATE TABLE IF NOT EXISTS LoginsLog (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, AccountId TEXT NOT NULL, LoginDateTime DATETIME NOT NULL, IPAddress TEXT NOT NULL DEFAULT '', Protocol TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS messages (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, GroupId TEXT NOT NULL, UserId TEXT NOT NULL, FolderName TEXT NOT NULL, UIDL TEXT NOT NULL, Uid INTEGER NOT NULL DEFAULT 0, Received DATETIME NOT NULL, Size INTEGER NOT NULL DEFAULT 0, Seen INTEGER NOT NULL DEFAULT 0, Answered INTEGER NOT NULL DEFAULT 0, Flagged INTEGER NOT NULL DEFAULT 0, Deleted INTEGER NOT NULL DEFAULT 0, Draft INTEGER NOT NULL DEFAULT 0, Recent INTEGER NOT NULL DEFAULT 1, Headers TEXT NOT NULL DEFAULT '', Subject TEXT NOT NULL DEFAULT '', FromAddress TEXT NOT NULL DEFAULT '', FromAddr TEXT NOT NULL DEFAULT '', SXSubject TEXT NOT NULL DEFAULT '', SXFromAddr TEXT NOT NULL DEFAULT '');
        CREATE INDEX IF NOT EXISTS ix_messages_folder ON messages (GroupId, UserId, FolderName, Uid);
        CREATE INDEX IF NOT EXISTS ix_messages_uidl ON messages (UIDL);
        CREATE TABLE IF NOT EXISTS deliveryqueue (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, Created DATETIME NOT NULL, NextAttemptTime DATETIME NOT NULL, FromAddress TEXT NOT NULL DEFAULT '', ToAddresses TEXT NOT NULL DEFAULT '', TargetDomain TEXT NOT NULL DEFAULT '', FileName TEXT NOT NULL DEFAULT '', Attempts INTEGER NOT NULL DEFAULT 0, History TEXT NOT NULL DEFAULT '', Processing INTEGER NOT NULL DEFAULT 0, Processed INTEGER NOT NULL DEFAULT 0, ProcessingStarted DATETIME, IsMailbagDelivery INTEGER NOT NULL DEFAULT 0, MailbagServer TEXT NOT NULL DEFAULT '', MailbagPort INTEGER, IPAddress TEXT NOT NULL DEFAULT '', AuthUser TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS serverdata (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, ServiceType TEXT NOT NULL UNIQUE, DateTimeValue DATETIME);
        CREATE TABLE IF NOT EXISTS mailbags (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, Id TEXT NOT NULL UNIQUE, DomainNames TEXT NOT NULL DEFAULT '', DestinationServer TEXT NOT NULL DEFAULT '', DestinationPort INTEGER NOT NULL DEFAULT 25, AcceptOnlyIfDown INTEGER NOT NULL DEFAULT 0, ValidUsers TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS spamstats (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE, Passed INTEGER NOT NULL DEFAULT 0, Rejected INTEGER NOT NULL DEFAULT 0, Quarantined INTEGER NOT NULL DEFAULT 0, Reported INTEGER NOT NULL DEFAULT 0, Error INTEGER NOT NULL DEFAULT 0, LastResetDateTime DATETIME);
        CREATE TABLE IF NOT EXISTS Options (RecNo INTEGER PRIMARY KEY, LocalHost TEXT NOT NULL DEFAULT '', DnsServers TEXT NOT NULL DEFAULT '', ServerName TEXT NOT NULL DEFAULT '', Timeout INTEGER NOT NULL DEFAULT 300, ImapIdleTimeout INTEGER NOT NULL DEFAULT 1800, AllowRelay INTEGER NOT NULL DEFAULT 0, DisableSmtpAuth INTEGER NOT NULL DEFAULT 0, CheckSpf INTEGER NOT NULL DEFAULT 1, CheckDKIM INTEGER NOT NULL DEFAULT 1, CheckDMARC INTEGER NOT NULL DEFAULT 1, BouncesFromName TEXT NOT NULL DEFAULT '', BouncesFromEmail TEXT NOT NULL DEFAULT '', SslProtocols TEXT NOT NULL DEFAULT 'Tls12,Tls13', SpamFolderName TEXT NOT NULL DEFAULT 'Spam', DeliveryQueuePageSize INTEGER NOT NULL DEFAULT 20, AutoLockoutPageSize INTEGER NOT NULL DEFAULT 20);
        CREATE TABLE IF NOT EXISTS spamassassin (RecNo INTEGER PRIMARY KEY, Enable INTEGER NOT NULL DEFAULT 0, SpamAction INTEGER NOT NULL DEFAULT 0, Server TEXT NOT NULL DEFAULT 'localhost', Port INTEGER NOT NULL DEFAULT 783, MaxSize INTEGER NOT NULL DEFAULT 200);
        CREATE TABLE IF NOT EXISTS autolockoutsettings (RecNo INTEGER PRIMARY KEY, Enable INTEGER NOT NULL DEFAULT 0, ErrorCount INTEGER NOT NULL DEFAULT 5, TimePeriod INTEGER NOT NULL DEFAULT 10, LockOutFor INTEGER NOT NULL DEFAULT 180);
        CREATE TABLE IF NOT EXISTS abuseip (RecNo INTEGER PRIMARY KEY, Enable INTEGER NOT NULL DEFAULT 0, Key TEXT NOT NULL DEFAULT '', UpdateFrequency INTEGER NOT NULL DEFAULT 3, MinConfidenceScore INTEGER NOT NULL DEFAULT 80);
        CREATE TABLE IF NOT EXISTS openai (RecNo INTEGER PRIMARY KEY, Enable INTEGER NOT NULL DEFAULT 0, SpamAction INTEGER NOT NULL DEFAULT 0, ApiKey TEXT NOT NULL DEFAULT '', Model TEXT NOT NULL DEFAULT 'gpt-4', EndPoint TEXT NOT NULL DEFAULT 'https://api.openai.com/v1/chat/completions', MaxSize INTEGER NOT NULL DEFAULT 200);
        CREATE TABLE IF NOT EXISTS gemini (RecNo INTEGER PRIMARY KEY, Enable INTEGER NOT NULL DEFAULT 0, SpamAction INTEGER NOT NULL DEFAULT 0, ApiKey TEXT NOT NULL DEFAULT '', Model TEXT NOT NULL DEFAULT 'gemini-2.5-flash', MaxSize INTEGER NOT NULL DEFAULT 200);
        CREATE TABLE IF NOT EXISTS Bindings (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, ServiceType TEXT NOT NULL, IPAddress TEXT NOT NULL DEFAULT '0.0.0.0', Port INTEGER NOT NULL, DualMode INTEGER NOT NULL DEFAULT 0, Secure INTEGER NOT NULL DEFAULT 0, Secondary INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS delivery (RecNo INTEGER PRIMARY KEY, Enable INTEGER NOT NULL DEFAULT 1, NextAttempt INTEGER NOT NULL DEFAULT 10, DeliveryQueuePeriod INTEGER NOT NULL DEFAULT 3, MaxDeliveryThreads INTEGER NOT NULL DEFAULT 3, MaxDeliveryAttempts INTEGER NOT NULL DEFAULT 10, MaxMailbagDeliveryAttempts INTEGER NOT NULL DEFAULT 50, BindIpAddress TEXT);
        CREATE TABLE IF NOT EXISTS DeliveryStats (RecNo INTEGER PRIMARY KEY, Total INTEGER NOT NULL DEFAULT 0, Local INTEGER NOT NULL DEFAULT 0, Remote INTEGER NOT NULL DEFAULT 0, Bounced INTEGER NOT NULL DEFAULT 0, Failed INTEGER NOT NULL DEFAULT 0, LastReset DATETIME NOT NULL DEFAULT (DATETIME('now','localtime')));
        CREATE TABLE IF NOT EXISTS ConnectionStats (Protocol TEXT PRIMARY KEY, Total INTEGER NOT NULL DEFAULT 0, Successful INTEGER NOT NULL DEFAULT 0, LastReset DATETIME NOT NULL DEFAULT (DATETIME('now','localtime')));
        CREATE TABLE IF NOT EXISTS autolockout (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, IPAddress TEXT NOT NULL, FirstOffense DATETIME NOT NULL, OffenseCount INTEGER NOT NULL DEFAULT 0, LockedOut INTEGER NOT NULL DEFAULT 0, LockExpires DATETIME NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_autolockout_ip ON autolockout (IPAddress);
        CREATE TABLE IF NOT EXISTS loginoptions (RecNo INTEGER PRIMARY KEY, LoginExpiryDays INTEGER NOT NULL DEFAULT 30, AdminUserName TEXT NOT NULL DEFAULT 'admin', AdminPassword TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS tfaoptions (RecNo INTEGER PRIMARY KEY, Enabled INTEGER NOT NULL DEFAULT 0, SecretKey TEXT NOT NULL DEFAULT '', Codes TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS services (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, ServiceType TEXT NOT NULL UNIQUE, Enable INTEGER NOT NULL DEFAULT 1, Greeting TEXT NOT NULL DEFAULT '', ""Limit"" INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS smartserver (RecNo INTEGER PRIMARY KEY, Enable INTEGER NOT NULL DEFAULT 0, Host TEXT NOT NULL DEFAULT '', Port INTEGER NOT NULL DEFAULT 25, UserName TEXT NOT NULL DEFAULT '', Password TEXT NOT NULL DEFAULT '', Domains TEXT NOT NULL DEFAULT '');";

    public DbManager(ILogger<DbManager> logger, IConfiguration config)
    {
        this.logger = logger;
        // Without a "DbConn" connection string the database is data/qualetro.dat, a relative path,
        // so it lands under the process's current directory.
        connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
        // Falls back to "data/" when Storage:Data is not configured; this can be a different
        // folder from the one that holds the database file.
        dataFolder = config.GetValue<string>("Storage:Data") ?? "data/";
    }

    /// <summary>
    /// Runs one SQL text (several statements are allowed) on its own connection, binding each
    /// (name, value) pair by name. It returns the affected-row count, which AdjustDatabasesAsync
    /// reports as the number of inserted rows.
    /// </summary>
    private async Task<int> ExecuteAsync(string sql, params (string Name, object Value)[] parameters)
    {
        using var conn = new SqliteConnection(connString);
        await conn.OpenAsync();
        using var cmd = new SqliteCommand(sql, conn);
        foreach (var (name, value) in parameters)
        {
            // AddWithValue picks the SQLite type from the value's .NET type, so a DateTime is
            // stored in the same text form as the other DATETIME values Microsoft.Data.Sqlite
            // writes.
            cmd.Parameters.AddWithValue(name, value);
        }
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Create the database file's folder, the data and outbox folders and every table, and add the
    /// columns that older database files lack.
    /// </summary>
    public async Task CreateOrUpdateDatabaseAsync()
    {
        // Resolves the file's folder from the connection string's Data Source. For example, "Data
        // Source=data/qualetro.dat" gives "data/qualetro.dat", whose full path ends in the data
        // folder. SQLite cannot create a missing folder itself, so it must exist before the first
        // open.
        string dbFolder = Path.GetDirectoryName(Path.GetFullPath(new SqliteConnectionStringBuilder(connString).DataSource));
        logger.LogInformation("Creating folders {dbFolder} and {dataFolder}", dbFolder, dataFolder);
        // Directory.CreateDirectory does nothing when the folder already exists, which keeps this
        // step repeatable.
        Directory.CreateDirectory(dbFolder);
        // Creating dataFolder/outbox also creates dataFolder itself when it is missing, because
        // CreateDirectory makes every missing parent.
        Directory.CreateDirectory(Path.Combine(dataFolder, "outbox"));

        logger.LogInformation("Creating database tables.");
        // CREATE TABLE IF NOT EXISTS leaves an existing table's rows and columns unchanged.
        // Because of that, columns added to the schema later never reach old files this way, and
        // the loop below adds them.
        await ExecuteAsync(CreateTablesSql);

        // Each entry is a table, a column and its definition, matching the one in CreateTablesSql,
        // so a freshly created table already has it. SQLite only adds a NOT NULL column when it
        // has a non-null default, which is why Admin carries DEFAULT 0.
        foreach (var (table, column, definition) in new[] { ("accounts", "Admin", "INTEGER NOT NULL DEFAULT 0"),
            ("deliveryqueue", "MailbagPort", "INTEGER"), ("delivery", "BindIpAddress", "TEXT") })
        {
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var cmd = new SqliteCommand("SELECT COUNT(*) FROM pragma_table_info(@table) WHERE name=@column", conn);
            cmd.Parameters.AddWithValue("@table", table);
            cmd.Parameters.AddWithValue("@column", column);
            // SQLite returns COUNT(*) as a 64-bit integer, so the boxed result has to be unboxed
            // as long; unboxing it as int would throw.
            if ((long)await cmd.ExecuteScalarAsync() == 0)
            {
                logger.LogInformation("Adding column {column} to table {table}", column, table);
                // Table and column names cannot be bound as parameters in SQLite DDL, so they are
                // interpolated from the fixed list above.
                await ExecuteAsync($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
            }
        }
    }

    /// <summary>
    /// Insert the single rows that the code only updates or reads by RecNo 1, the _default domain
    /// group, the services and, into an empty Bindings table, one listener per service.
    /// </summary>
    public async Task InsertDefaultsAsync()
    {
        logger.LogInformation("Inserting default rows.");
        // RecNo 1 is the row that the rest of the code reads and updates, and OR IGNORE skips it
        // when it is already there. The UNIQUE GroupId and ServiceType columns make the group and
        // service inserts repeatable the same way. Bindings has no unique key, so the NOT EXISTS
        // guard adds the three listeners only to an empty table. If the user removed only the imap
        // binding, it stays removed; if they removed all bindings, the next run restores all
        // three.
        await ExecuteAsync(@"
            INSERT OR IGNORE INTO Options (RecNo) VALUES (1);
            INSERT OR IGNORE INTO delivery (RecNo) VALUES (1);
            INSERT OR IGNORE INTO DeliveryStats (RecNo) VALUES (1);
            INSERT OR IGNORE INTO loginoptions (RecNo) VALUES (1);
            INSERT OR IGNORE INTO tfaoptions (RecNo) VALUES (1);
            INSERT OR IGNORE INTO smartserver (RecNo) VALUES (1);
            INSERT OR IGNORE INTO domaingroups (GroupId) VALUES ('_default');
            INSERT OR IGNORE INTO services (ServiceType, Greeting) VALUES
                ('smtp', 'SMTP server ready'), ('pop3', 'POP3 server ready'), ('imap', 'IMAP server ready');
            INSERT INTO Bindings (ServiceType, IPAddress, Port)
                SELECT * FROM (VALUES ('smtp', '0.0.0.0', 25), ('pop3', '0.0.0.0', 110), ('imap', '0.0.0.0', 143))
                WHERE NOT EXISTS (SELECT 1 FROM Bindings);");
    }

    /// <summary>
    /// Give every account without an AccountOptions row the default options, as
    /// AccountOptionsHandler.AddDefaultOptionsAsync stores them.
    /// </summary>
    public async Task AdjustDatabasesAsync()
    {
        // The column defaults are those of AddDefaultOptionsAsync; an empty TFA secret and code
        // list are stored as empty strings, as Security.Encrypt("") gives.
        int added = await ExecuteAsync("INSERT OR IGNORE INTO AccountOptions (AccountId) SELECT AccountId FROM accounts");
        // AccountOptions is keyed on AccountId alone, so accounts that already have options are
        // skipped. For example, 5 accounts of which 3 have options gives added = 2. An AccountId
        // that appears in two groups receives one options row.
        logger.LogInformation("Added default options for {added} accounts.", added);
    }

    /// <summary>
    /// Compact the database file and record the time in serverdata LastVacuumDate.
    /// </summary>
    public async Task VacuumDatabaseAsync()
    {
        logger.LogInformation("Vacuuming database.");
        // VACUUM cannot run inside a transaction; ExecuteAsync opens none, so it runs on its own
        // connection.
        await ExecuteAsync("VACUUM");
        // The first run inserts the LastVacuumDate row, and later runs conflict on the UNIQUE
        // ServiceType and only overwrite its time. DateTime.Now is local time, like the localtime
        // defaults of the statistics tables.
        await ExecuteAsync(@"INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('LastVacuumDate',@DateTimeValue)
            ON CONFLICT(ServiceType) DO UPDATE SET DateTimeValue=excluded.DateTimeValue", ("@DateTimeValue", DateTime.Now));
    }

    /// <summary>
    /// Make sure the loginoptions row holds an admin user name and an encrypted password, using
    /// LoginOptions' defaults (admin/admin) where they are empty.
    /// </summary>
    public async Task AdjustAdminAccountAsync()
    {
        logger.LogInformation("Adjusting admin login.");
        // Inserts row 1 when it is missing. Otherwise it keeps each stored value unless that value
        // is empty or only blanks, in which case it takes the default. The kept value is the
        // trimmed one: ' bob ' becomes 'bob', while '  ' becomes 'admin'. The password row that
        // InsertDefaultsAsync creates is empty, so it is filled here. Encrypt gives the same text
        // each time, so repeated runs store the same password value.
        await ExecuteAsync(@"INSERT INTO loginoptions (RecNo, AdminUserName, AdminPassword) VALUES (1, @AdminUserName, @AdminPassword)
            ON CONFLICT(RecNo) DO UPDATE SET
                AdminUserName = COALESCE(NULLIF(TRIM(AdminUserName), ''), excluded.AdminUserName),
                AdminPassword = COALESCE(NULLIF(TRIM(AdminPassword), ''), excluded.AdminPassword)",
            ("@AdminUserName", "admin"), ("@AdminPassword", Security.Encrypt("admin")));
    }
}
