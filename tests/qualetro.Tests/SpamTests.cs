/*
 * Runs the whole program through ProgramHost and checks spam filtering, DKIM, SPF and DMARC
 * handling, and automatic lockout over real SMTP, POP3 and IMAP sessions. The results are then
 * read back from the program's SQLite database and mail files. Start gives each fresh program the
 * two accounts and lets each test store its own settings before the program serves. Message builds
 * a minimal message addressed to rcpt. Stored maps rcpt's rows in the messages table to .eml files
 * under data/mail/_default/<UserId>/<folder>, in Uid order.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using qualetro.data;
using qualetro.services;

namespace qualetro.Tests;

/// <summary>
/// The spam and abuse checks through the running program, for mail from 127.0.0.1, which no address filter trusts.
/// spamd on 127.0.0.1:783 (started by .ci/run), the stand-ins of stubs/outside-services and TestDns take the place
/// of the outside servers. Each program has the domain spam.test with the accounts rcpt and alice.
/// </summary>
public class SpamTests
{
    private const string Domain = "spam.test";

    /// <summary>
    /// The setup callback runs after the two accounts exist, inside the callback given to
    /// ProgramHost. The settings array is passed to ProgramHost unchanged.
    /// </summary>
    private static ProgramHost Start(Action<SqliteConnection, IConfiguration, DbAccountList> setup, params string[] settings) => new(conn =>
    {
        var config = ProgramHost.Config(conn);
        var accountList = ProgramHost.Accounts(config, Domain);
        foreach (var login in new[] { "rcpt", "alice" })
            accountList.AddAccountAsync(new Account { Logins = [login], Password = "s3cret-Pw" }).Wait();
        setup(conn, config, accountList);
    }, settings);

    private static string Message(string subject, string body, string from = "Sender <sender@elsewhere.test>") =>
        $"From: {from}\r\nTo: rcpt@{Domain}\r\nSubject: {subject}\r\n\r\n{body}\r\n";

    /// <summary>The stored messages of rcpt in a folder.</summary>
    private static List<string> Stored(ProgramHost host, string folder)
    {
        using var conn = new SqliteConnection(host.ConnString);
        conn.Open();
        // The join on logins finds rcpt's account id. UserId also names the mail directory, and
        // UIDL names the .eml file.
        using var cmd = new SqliteCommand("SELECT m.UserId, m.UIDL FROM messages m JOIN logins l ON l.AccountId = m.UserId WHERE l.Login = 'rcpt' AND m.FolderName = $folder ORDER BY m.Uid", conn);
        cmd.Parameters.AddWithValue("$folder", folder);
        using var reader = cmd.ExecuteReader();
        var files = new List<string>();
        while (reader.Read())
            files.Add(File.ReadAllText(Path.Combine(host.Folder, "data", "mail", "_default", reader.GetString(0), folder, reader.GetString(1) + ".eml")));
        return files;
    }

    [Theory]
    [InlineData(SpamAction.Reject, SpamAction.Quarantine)]
    [InlineData(SpamAction.Quarantine, SpamAction.Reject)]
    public async Task SpamAssassinAndThenOpenAIRejectOrQuarantineSpamAndPassHamCountingEachOutcome(SpamAction saAction, SpamAction openAIAction)
    {
        // A throwaway connection first checks that spamd is reachable, so a missing daemon fails
        // with a clear message instead of as an unexpected SMTP reply.
        try { new TcpClient("127.0.0.1", 783).Dispose(); }
        catch (SocketException) { Assert.Fail("spamd is not running on 127.0.0.1:783; start it as .ci/run does: spamd -d -L -x -u debian-spamd -i 127.0.0.1 -p 783 -A 127.0.0.1"); }
        using var host = Start((_, config, _) =>
        {
            // Both filters are enabled, each with its own action taken from the theory data.
            new SpamAssassinSettings(NullLogger<SpamAssassinSettings>.Instance, config) { Enable = true, SpamAction = saAction, Server = "127.0.0.1", Port = 783 }.UpdateAsync().Wait();
            new OpenAISettings(NullLogger<OpenAISettings>.Instance, config) { Enable = true, SpamAction = openAIAction, ApiKey = "test-key", EndPoint = OutsideServices.BaseAddress + "/v1/chat/completions" }.UpdateAsync().Wait();
        });
        // Reject is expected to show as a 550 after the data, while Quarantine accepts with 250
        // and files the message in Spam.
        string Reply(SpamAction action) => action == SpamAction.Reject ? "550 " : "250 ";
        // rcpt idles in the Spam folder over IMAP while the messages come in.
        using var imap = new LineClient(host.Imap);
        imap.ReadLine();
        imap.Send($"a LOGIN rcpt@{Domain} s3cret-Pw");
        Assert.StartsWith("a OK", imap.ReadUntil("a ")[^1]);
        imap.Send("b SELECT Spam");
        Assert.StartsWith("b OK", imap.ReadUntil("b ")[^1]);
        // The "+ " continuation reply shows that IDLE has begun.
        Assert.StartsWith("+ ", imap.Ask("c IDLE"));

        Assert.StartsWith(Reply(saAction), host.SendMail("sender@elsewhere.test", $"rcpt@{Domain}", Message("GTUBE", "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X")));
        // The OpenAI stand-in's rule: the word "lottery" makes spam.
        Assert.StartsWith(Reply(openAIAction), host.SendMail("sender@elsewhere.test", $"rcpt@{Domain}", Message("Lucky you", "You have won the lottery, send your bank details.")));
        // In both cases one spam message is rejected and the other quarantined, so Spam ends up
        // with exactly one message and INBOX with only this one.
        Assert.StartsWith("250 ", host.SendMail("sender@elsewhere.test", $"rcpt@{Domain}", Message("Lunch", "See you at noon at the usual place.")));
        // It hears the count of its own folder, not of INBOX.
        Assert.Equal("* 1 EXISTS", imap.ReadLine());

        // INBOX holds only the message that neither filter flagged.
        Assert.Contains("\r\nSubject: Lunch\r\n", Assert.Single(Stored(host, "INBOX")));
        // When SpamAssassin quarantines, the stored copy is expected to carry X-Spam-Flag: YES;
        // otherwise the quarantined message is the lottery one, identified by its subject.
        Assert.Contains(saAction == SpamAction.Quarantine ? "\r\nX-Spam-Flag: YES\r\n" : "\r\nSubject: Lucky you\r\n", Assert.Single(Stored(host, "Spam")));
        async Task<(int, int, int)> Counts(string name)
        {
            // SpamStatsItem reads one filter's counters, by the filter's name, from the program's
            // database.
            var item = new SpamStatsItem(name, host.ConnString);
            return (await item.GetPassedAsync(), await item.GetRejectedAsync(), await item.GetQuarantinedAsync());
        }
        (int, int, int) Expected(int passed, SpamAction action) => (passed, action == SpamAction.Reject ? 1 : 0, action == SpamAction.Quarantine ? 1 : 0);
        // SpamAssassin runs first, and the GTUBE message it catches never reaches OpenAI, so
        // OpenAI counts only two messages. For example, with SpamAssassin set to Reject and OpenAI
        // to Quarantine, the expected counts are (2,1,0) and (1,0,1).
        Assert.Equal((Expected(2, saAction), Expected(1, openAIAction)), (await Counts("SpamAssassin"), await Counts("OpenAI")));
    }

    [Fact]
    public void OutgoingMailIsDkimSignedAndPassesDmarcWhenItComesBackWhileAnUnsignedCopyFromAFailingSpfPeerGetsTheDmarc550()
    {
        // The public half of this key pair is published in TestDns, and the private half goes into
        // the domain's DKIM settings.
        using var rsa = RSA.Create(2048);
        TestDns.AddTxt($"sel._domainkey.{Domain}", "v=DKIM1; k=rsa; p=" + Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
        TestDns.AddTxt(Domain, "v=spf1 ip4:127.0.5.0/24 -all");
        TestDns.AddTxt($"_dmarc.{Domain}", "v=DMARC1; p=reject");
        using var host = Start((conn, _, accountList) =>
        {
            // The selector "sel" must match the DNS name sel._domainkey under which the public key
            // was published.
            accountList.UpdateDKIMForDomainAsync(Domain, new DKIM { Enable = true, DomainName = Domain, Selector = "sel", PrivateKey = rsa.ExportRSAPrivateKeyPem() }).Wait();
            // Relaying for alice; the outbox keeps what she sends.
            new SqliteCommand("UPDATE Options SET AllowRelay=1; UPDATE delivery SET Enable=0", conn).ExecuteNonQuery();
        });
        string message = $"From: Alice <alice@{Domain}>\r\nTo: bob@remote.test\r\nSubject: Signed\r\n\r\nHello Bob,\r\nsee you.\r\n";

        // The fourth argument is alice's password, given so that she can send to a remote address.
        Assert.StartsWith("250 ", host.SendMail($"alice@{Domain}", "bob@remote.test", message, "s3cret-Pw"));
        string signed = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "data", "outbox"))));
        // The signature is expected as the very first header of the outbox copy.
        Assert.StartsWith($"DKIM-Signature: v=1; a=rsa-sha256; d={Domain}; s=sel;", signed);
        Assert.StartsWith("250 ", host.SendMail($"alice@{Domain}", $"rcpt@{Domain}", signed));
        // The unsigned copy fails both SPF and DKIM, so the p=reject policy turns it away at the
        // end of the data.
        Assert.Equal($"550 5.7.1 Rejected by the DMARC policy of {Domain}", host.SendMail($"alice@{Domain}", $"rcpt@{Domain}", message));

        // Only the signed copy is stored, and its Authentication-Results header is expected to be
        // the last header before the body.
        Assert.Matches($@"\r\nAuthentication-Results: [^\r\n]+;\r\n    spf=fail smtp\.mailfrom={Domain};\r\n    dkim=pass header\.d={Domain} header\.s=sel;\r\n    dmarc=pass \(p=reject\) header\.from={Domain}\r\n\r\nHello Bob,",
            Assert.Single(Stored(host, "INBOX")));
    }

    [Fact]
    public async Task AutoLockoutKeepsAnAddressOutOfEveryProtocolAfterErrorCountFailedLoginsUntilTheLockIsDeletedAndReportsItToAbuseIpDbWhichThenRefusesIt()
    {
        // This setting points the program's AbuseIPDB calls at the local service.
        const string abuseIpDb = "AbuseIPDB:BaseAddress=";
        using (var host = Start((_, config, _) =>
        {
            new AutoLockoutSettings(NullLogger<AutoLockoutSettings>.Instance, config) { Enable = true, ErrorCount = 3 }.UpdateAsync().Wait();
            // A score of 25 from one report stays below 100, so in this first program only the
            // lockout refuses the address.
            new AbuseIPDbSettings(NullLogger<AbuseIPDbSettings>.Instance, config) { Enable = true, Key = "test-key", MinConfidenceScore = 100 }.UpdateAsync().Wait();
        }, abuseIpDb + OutsideServices.BaseAddress))
        {
            // This session is opened before any lock exists and stays open after the lock is
            // stored.
            using var early = new LineClient(host.Smtp); // a session from before the lock
            early.ReadLine();
            using (var pop = new LineClient(host.Pop))
            {
                Assert.StartsWith("+OK", pop.ReadLine());
                // Three failed USER/PASS pairs reach ErrorCount 3 and trigger the lock.
                for (int i = 0; i < 3; i++)
                {
                    Assert.StartsWith("+OK", pop.Ask($"USER rcpt@{Domain}"));
                    Assert.StartsWith("-ERR", pop.Ask("PASS wrong"));
                }
                // The server ends the session once the lock is stored.
                Assert.Throws<IOException>(pop.ReadLine);
            }
            // Every protocol refuses a locked address as soon as a client connects.
            foreach (int port in new[] { host.Pop, host.Smtp, host.Imap })
            {
                using var client = new LineClient(port);
                Assert.EndsWith("Your IP address is locked out", client.ReadLine());
            }
            // Its next offense, TimePeriod minutes after the first, leaves the lock in place.
            host.Sql("UPDATE autolockout SET FirstOffense=datetime('now', 'localtime', '-1 day')");
            // The open early session can still try AUTH. The PLAIN payload is an empty
            // authorization id, the login and a wrong password, separated by NUL bytes.
            Assert.StartsWith("535", early.Ask("AUTH PLAIN " + Convert.ToBase64String("\0rcpt@spam.test\0wrong"u8)));
            early.Ask("NOOP"); // answered once the offense is stored
            using (var pop = new LineClient(host.Pop))
                Assert.EndsWith("Your IP address is locked out", pop.ReadLine());

            // The admin pages' calls, on the program's database.
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DbConn"] = host.ConnString }).Build();
            using var conn = new SqliteConnection(host.ConnString);
            conn.Open();
            // AutoLockout is built directly over the program's database connection, so its list
            // and delete calls act on the live lock table.
            var autoLockout = new AutoLockout(NullLogger<IAutoLockout>.Instance, null!, new AutoLockoutSettings(NullLogger<AutoLockoutSettings>.Instance, config), null!, null!, new ServerStats(config), conn);
            var locked = Assert.Single(await autoLockout.GetLockedOutIpAddressesAsync());
            Assert.Equal("127.0.0.1", locked.IPAddress);
            // Deleting the lock row by RecNo lifts the lock, so the next POP connection is greeted
            // with +OK.
            await autoLockout.DeleteLockedOutIpAddressAsync(locked.RecNo);
            using (var pop = new LineClient(host.Pop))
                Assert.StartsWith("+OK", pop.ReadLine());
        }

        // The stand-in scores 25 for the one report.
        using (var host = Start((_, config, _) =>
            new AbuseIPDbSettings(NullLogger<AbuseIPDbSettings>.Instance, config) { Enable = true, Key = "test-key", MinConfidenceScore = 25 }.UpdateAsync().Wait(),
            abuseIpDb + OutsideServices.BaseAddress))
        {
            // The second program has lockout off. The report sent by the first program gives this
            // address a score that meets MinConfidenceScore 25, so SMTP refuses at the greeting.
            using var smtp = new LineClient(host.Smtp);
            Assert.StartsWith("550 ", smtp.ReadLine());
        }
    }
}
