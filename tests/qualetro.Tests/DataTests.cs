/*
 * Tests DbManager and DbAccountList against a SQLite file in a temp folder made per test, with the
 * database under db and mail storage under data. RunDbManagerAsync runs DbManager's steps in the
 * order the tests rely on. Query returns each row as its values joined by "|", and the dump built
 * from it compares the whole database before and after a second run, so repeated runs are shown to
 * add or change nothing. The account test goes through adding, authenticating, updating and
 * deleting, with each step depending on the state the previous one left.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using qualetro.data;

namespace qualetro.Tests;

/// <summary>
/// DbManager and DbAccountList on a new SQLite file in a temp folder.
/// </summary>
public class DataTests : IDisposable
{
    /// <summary>
    /// Every instance gets its own folder, so parallel tests never open the same database file.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "qualetro-data-" + Guid.NewGuid().ToString("n"));
    private readonly string connString;
    private readonly IConfiguration config;

    public DataTests()
    {
        connString = "Data Source=" + Path.Combine(folder, "db", "qualetro.dat");
        config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DbConn"] = connString,
            ["Storage:Data"] = Path.Combine(folder, "data") + "/",
        }).Build();
    }

    public void Dispose()
    {
        // Pooled connections keep the file open; clearing them lets the folder be deleted on
        // systems that lock open files.
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Creation comes first, then the default rows, then adjustments of existing tables, vacuum,
    /// and the admin account, the steps that make up a full DbManager run.
    /// </summary>
    private async Task RunDbManagerAsync()
    {
        var dbManager = new DbManager(NullLogger<DbManager>.Instance, config);
        await dbManager.CreateOrUpdateDatabaseAsync();
        await dbManager.InsertDefaultsAsync();
        await dbManager.AdjustDatabasesAsync();
        await dbManager.VacuumDatabaseAsync();
        await dbManager.AdjustAdminAccountAsync();
    }

    /// <summary>
    /// A new connection per call, so it never shares state with the connection a test holds open.
    /// </summary>
    private List<string> Query(string sql)
    {
        using var conn = new SqliteConnection(connString);
        conn.Open();
        using var cmd = new SqliteCommand(sql, conn);
        using var reader = cmd.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
        {
            // Null values become empty strings (DBNull converts to ""), so "delivery: 1|1|" is a
            // row whose last column is null.
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i])));
        }
        return rows;
    }

    // Every table with its rows; serverdata is left out because each run renews LastVacuumDate.
    private string DumpTables() => string.Join("\n", Query("SELECT name FROM sqlite_master WHERE type='table' AND name NOT IN ('serverdata', 'sqlite_sequence') ORDER BY name")
        .Select(table => table + ": " + string.Join("; ", Query($"SELECT * FROM {table}"))));

    [Fact]
    public async Task DbManagerCreatesTablesAndDefaultsOnceAndTheAdminLogin()
    {
        await RunDbManagerAsync();
        string dump = DumpTables();

        // The outbox folder is created under Storage:Data, which is a separate folder from the
        // database.
        Assert.True(Directory.Exists(Path.Combine(folder, "data", "outbox")));
        // NOCASE sorts the mixed-case table names together; the list must match exactly, so a new
        // table changes this test.
        Assert.Equal("abuseip AccountOptions accounts autolockout autolockoutsettings Bindings ConnectionStats delivery deliveryqueue DeliveryStats dkim domaingroups domains gemini loginoptions logins LoginsLog mailbags messages openai Options serverdata services smartserver spamassassin spamstats tfaoptions",
            string.Join(" ", Query("SELECT name FROM sqlite_master WHERE type='table' AND name<>'sqlite_sequence' ORDER BY name COLLATE NOCASE")));
        // Each expected row is searched in the dump as a piece of text, so only the leading
        // columns are checked where a row ends in "|"; Bindings and services must list all three
        // rows in this form.
        foreach (var row in new[] { "Options: 1|", "delivery: 1|1|", "DeliveryStats: 1|", "tfaoptions: 1|", "smartserver: 1|", "domaingroups: 1|_default",
            "Bindings: 1|smtp|0.0.0.0|25|0|0|0; 2|pop3|0.0.0.0|110|0|0|0; 3|imap|0.0.0.0|143|0|0|0",
            "services: 1|smtp|1|SMTP server ready|0; 2|pop3|1|POP3 server ready|0; 3|imap|1|IMAP server ready|0" })
        {
            Assert.Contains(row, dump);
        }
        Assert.Single(Query("SELECT * FROM serverdata WHERE ServiceType='LastVacuumDate'"));

        // A second full run must leave every table the same, so defaults are not inserted twice.
        await RunDbManagerAsync();
        Assert.Equal(dump, DumpTables());

        using var conn = new SqliteConnection(connString);
        conn.Open();
        var loginOptions = new LoginOptions(NullLogger<ILoginOptions>.Instance, conn);
        // LoginOptions reports admin/admin, yet no dumped row holds "|admin|admin", so the
        // password is not stored in that plain form.
        Assert.Equal(("admin", "admin"), (loginOptions.AdminUserName, loginOptions.AdminPassword));
        Assert.DoesNotContain("|admin|admin", dump);
        loginOptions.AdminPassword = "new-Pw1";
        await loginOptions.UpdateAsync();
        // The new password shows on the saved instance and on a fresh instance that reads it back
        // from the database.
        Assert.Equal(("new-Pw1", "new-Pw1"), (loginOptions.AdminPassword, new LoginOptions(NullLogger<ILoginOptions>.Instance, conn).AdminPassword));
        // Without the rows the defaults hold (admin/admin), and a save fails.
        new SqliteCommand("DROP TABLE loginoptions; DROP TABLE tfaoptions", conn).ExecuteNonQuery();
        Assert.Equal("admin", new LoginOptions(NullLogger<ILoginOptions>.Instance, conn).AdminPassword);
        // The method group UpdateAsync is passed as the Func<Task> that ThrowsAsync invokes.
        await Assert.ThrowsAsync<SqliteException>(loginOptions.UpdateAsync);
        await Assert.ThrowsAsync<SqliteException>(new TFAOptions(NullLogger<ITFAOptions>.Instance, conn).UpdateAsync);
    }

    [Fact]
    public async Task DbManagerUpgradesAnOlderFile()
    {
        // SQLite creates the database file but not its folder, so the folder must exist before the
        // old schema is written.
        Directory.CreateDirectory(Path.Combine(folder, "db"));
        using (var conn = new SqliteConnection(connString))
        {
            conn.Open();
            // An older schema: accounts has no Admin column, delivery has no BindIpAddress column
            // and no row, and no AccountOptions table exists.
            using var cmd = new SqliteCommand(@"CREATE TABLE accounts (RecNo INTEGER PRIMARY KEY AUTOINCREMENT, AccountId TEXT NOT NULL, GroupId TEXT NOT NULL, Logins TEXT, Password TEXT, FirstName TEXT, LastName TEXT, KeepCopies INTEGER NOT NULL, ForwardTo TEXT, MailFrom TEXT);
                CREATE TABLE delivery (RecNo INTEGER PRIMARY KEY, Enable INTEGER, NextAttempt INTEGER, DeliveryQueuePeriod INTEGER, MaxDeliveryThreads INTEGER, MaxDeliveryAttempts INTEGER, MaxMailbagDeliveryAttempts INTEGER);
                INSERT INTO accounts (AccountId, GroupId, Logins, Password, KeepCopies) VALUES ('old_user', '_default', 'old', 'pw', 0);", conn);
            cmd.ExecuteNonQuery();
        }

        await RunDbManagerAsync();

        // The upgrade adds Admin with 0 for the existing account.
        Assert.Equal(new[] { "old_user|0" }, Query("SELECT AccountId, Admin FROM accounts"));
        // The upgraded delivery table has its column and exactly one row.
        Assert.Single(Query("SELECT BindIpAddress FROM delivery"));
        // The existing account gets an AccountOptions row with 25 messages per page and 30 cleanup
        // days.
        Assert.Equal(new[] { "old_user|25|30" }, Query("SELECT AccountId, MessagesPerPage, CleanupDays FROM AccountOptions"));
    }

    [Fact]
    public async Task DbAccountListAuthenticatesAnAddedAccountWithItsPasswordOnly()
    {
        await RunDbManagerAsync();
        var accountOptionsHandler = new AccountOptionsHandler(config, NullLogger<AccountOptionsHandler>.Instance);
        var helpers = new Helpers(NullLogger<IHelpers>.Instance, config, new Options(NullLogger<Options>.Instance, config), accountOptionsHandler);
        var accountList = new DbAccountList(config, NullLogger<DbAccountList>.Instance, helpers, accountOptionsHandler,
            new LoginsLogHandler(config, NullLogger<LoginsLogHandler>.Instance));
        await accountList.AddDomainNameAsync("_default", "example.com");
        // The account is added without a GroupId and is then found under example.com, the domain
        // of _default.
        await accountList.AddAccountAsync(new Account { Logins = ["alice"], Password = "s3cret-Pw" });

        Assert.Equal("alice", accountList.AuthenticateAccount("alice@example.com", "s3cret-Pw")?.Logins[0]);
        Assert.Null(accountList.AuthenticateAccount("alice@example.com", "other-Pw"));
        string stored = Query("SELECT Password FROM accounts").Single();
        // The stored password text does not contain the password as given.
        Assert.DoesNotContain("s3cret-Pw", stored);

        // A login of another account in the group is refused on update, and the account keeps its own.
        await accountList.AddAccountAsync(new Account { Logins = ["bob"], Password = "bob-Pw1" });
        var bob = accountList.FindAccount("bob", "example.com");
        // An empty password on update keeps the stored one, which is why bob-Pw1 still works after
        // both updates.
        bob.Password = "";
        bob.Logins = ["alice", "bob"];
        // "alice" is already a login of another account in the same group, so the whole update is
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => accountList.UpdateAccountAsync(bob));
        Assert.Equal(["bob"], accountList.AuthenticateAccount("bob@example.com", "bob-Pw1")?.Logins);
        bob.Logins = ["bob", "robert"];
        await accountList.UpdateAccountAsync(bob);
        // The new login robert authenticates with bob's unchanged password.
        Assert.Equal("bob", accountList.AuthenticateAccount("robert@example.com", "bob-Pw1")?.Logins[0]);

        // Deleting a domain group deletes its domains and their DKIM rows.
        await accountList.AddDomainGroupAsync("other");
        await accountList.AddDomainNameAsync("other", "other.test");
        // A DKIM row for other.test, which the group deletion must remove along with the domain.
        await accountList.UpdateDKIMForDomainAsync("other.test", new DKIM { Selector = "s1" });
        await accountList.DeleteDomainGroupAsync("other");
        Assert.False(accountList.IsLocalAddress("carol@other.test"));
        Assert.Empty(Query("SELECT * FROM dkim"));
    }
}
