/*
 * Starts the real program once per test class and talks SMTP, POP3 and IMAP to it line by line,
 * checking the replies and what ends up in the database and the data folder. The fixture writes a
 * self-signed certificate before the host starts, because the host's setup and settings point the
 * program at that file. The setup also adds three local accounts and an implicit-TLS SMTP port.
 * Helpers find each stored message file through the messages table and its UIDL. One test starts a
 * host of its own with a banned address list.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using qualetro.data;

namespace qualetro.Tests;

/// <summary>
/// One running program with the domain example.com, its accounts added by DbAccountList, relaying
/// allowed for authenticated users, a self-signed certificate and a second, Secure SMTP binding.
/// </summary>
public sealed class MailServerFixture : IDisposable
{
    /// <summary>
    /// The name is unique, so fixtures running in parallel don't share a file; Dispose deletes it.
    /// </summary>
    private readonly string certFile = Path.Combine(Path.GetTempPath(), $"qualetro-cert-{Guid.NewGuid():n}.pfx");
    /// <summary>
    /// The port is picked before the program starts, because setup inserts it as a second, secure
    /// SMTP binding.
    /// </summary>
    public int SecureSmtp { get; } = ProgramHost.FreePort();
    public ProgramHost Host { get; }

    public MailServerFixture()
    {
        using (var rsa = RSA.Create(2048))
        {
            // The CN is localhost, the name LineClient.StartTls authenticates against. Its
            // callback accepts any certificate anyway.
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate is valid from a day before to a day after now, so clock differences
            // don't put it out of range.
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // The PFX password has to match the Certificate:Password setting passed to the host
            // below.
            File.WriteAllBytes(certFile, cert.Export(X509ContentType.Pfx, "cert-pw"));
        }
        // Setup runs on the new database before the program starts, so the program sees the
        // accounts and bindings as it loads.
        Host = new ProgramHost(conn =>
        {
            // Accounts go through the program's own account list, so logins and passwords are
            // stored the way the program reads them.
            var accountList = ProgramHost.Accounts(ProgramHost.Config(conn), "example.com");
            foreach (var (login, password) in new[] { ("carol", "s3cret-Pw"), ("dave", "s3cret-Pw"), ("erin", "open sesame") })
                accountList.AddAccountAsync(new Account { Logins = [login], Password = password }).Wait();
            // Relay is switched on, yet the SMTP test still expects relay to be refused until the
            // client authenticates.
            new SqliteCommand($"UPDATE Options SET AllowRelay=1; INSERT INTO Bindings (ServiceType, IPAddress, Port, Secure) VALUES ('smtp', '127.0.0.1', {SecureSmtp}, 1)", conn).ExecuteNonQuery();
        }, $"Certificate:Path={certFile}", "Certificate:Password=cert-pw");
        // ProgramHost waits only for the plain SMTP and HTTP ports, so the secure port is awaited
        // here.
        Host.WaitForPort(SecureSmtp);
    }

    public void Dispose()
    {
        // The program is stopped before the certificate file it uses is deleted.
        Host.Dispose();
        File.Delete(certFile);
    }
}

/// <summary>
/// All tests in this class share one running program. Each test delivers to a different account, so
/// one test's mail doesn't show up in another's mailbox counts.
/// </summary>
public class ProtocolTests(MailServerFixture server) : IClassFixture<MailServerFixture>
{
    private ProgramHost Host => server.Host;

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>Mail from outside, as another server delivers it: no authentication.</summary>
    private void Deliver(string to, string subject, string body) =>
        Assert.StartsWith("250", Host.SendMail("alice@remote.test", to, $"From: Alice Example <alice@remote.test>\r\nTo: {to}\r\nSubject: {subject}\r\n\r\n{body}\r\n"));

    /// <summary>
    /// The caller owns the open connection and must dispose it.
    /// </summary>
    private SqliteConnection Database()
    {
        var conn = new SqliteConnection(Host.ConnString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Mail lives under data/mail/_default/&lt;AccountId&gt;/&lt;folder&gt;, found from the login's
    /// row.
    /// </summary>
    private string Mailbox(string login, string folder)
    {
        using var conn = Database();
        using var cmd = new SqliteCommand("SELECT AccountId FROM logins WHERE Login = $login", conn);
        cmd.Parameters.AddWithValue("$login", login);
        return Path.Combine(Host.Folder, "data", "mail", "_default", (string)cmd.ExecuteScalar()!, folder);
    }

    /// <summary>The stored files of a login's messages in a folder, by the messages rows.</summary>
    private List<string> Stored(string login, string folder)
    {
        using var conn = Database();
        // Rows are ordered by Uid, so the list follows delivery order, and each row's UIDL names
        // its .eml file.
        using var cmd = new SqliteCommand("SELECT m.UIDL FROM messages m JOIN logins l ON l.AccountId = m.UserId WHERE l.Login = $login AND m.FolderName = $folder ORDER BY m.Uid", conn);
        cmd.Parameters.AddWithValue("$login", login);
        cmd.Parameters.AddWithValue("$folder", folder);
        using var reader = cmd.ExecuteReader();
        var files = new List<string>();
        while (reader.Read())
            files.Add(File.ReadAllText(Path.Combine(Mailbox(login, folder), reader.GetString(0) + ".eml")));
        return files;
    }

    [Fact]
    public void SmtpRefusesRelayWithoutAuthenticationAndDeliversToALocalAccountAfterAuthPlain()
    {
        using var smtp = new LineClient(Host.Smtp);
        Assert.StartsWith("220 ", smtp.ReadLine());
        smtp.Send("EHLO client.test");
        // AUTH is advertised on the plain port without STARTTLS.
        Assert.Contains("250-AUTH PLAIN LOGIN", smtp.ReadUntil("250 "));
        Assert.StartsWith("250", smtp.Ask("MAIL FROM:<carol@example.com>"));
        // Before authentication, a remote recipient is refused with 551 even though AllowRelay is
        // on.
        Assert.StartsWith("551", smtp.Ask("RCPT TO:<friend@remote.test>"));
        // A wrong password gives 535 and the session stays open for another try.
        Assert.StartsWith("535", smtp.Ask("AUTH PLAIN " + Base64("\0carol@example.com\0wrong")));
        Assert.StartsWith("235", smtp.Ask("AUTH PLAIN " + Base64("\0carol@example.com\0s3cret-Pw")));
        Assert.StartsWith("250", smtp.Ask("RCPT TO:<carol@example.com>"));
        Assert.StartsWith("354", smtp.Ask("DATA"));
        // The body line "..dotted line" is dot-stuffed; it must be stored as ".dotted line".
        smtp.Send("From: carol@example.com\r\nSubject: Note to self\r\n\r\nfirst line\r\n..dotted line\r\n.");
        Assert.StartsWith("250", smtp.ReadLine());
        // A second mail in the same session goes only to its own recipients.
        Assert.StartsWith("250", smtp.Ask("MAIL FROM:<carol@example.com>"));
        Assert.StartsWith("250", smtp.Ask("RCPT TO:<carol@example.com>"));
        Assert.StartsWith("354", smtp.Ask("DATA"));
        smtp.Send("Subject: Second note\r\n\r\nsecond\r\n.");
        Assert.StartsWith("250", smtp.ReadLine());
        // Each message ends its envelope: RCPT needs a new MAIL FROM.
        Assert.StartsWith("502", smtp.Ask("RCPT TO:<carol@example.com>"));
        // An account forwarding to a local address that has no account.
        Host.Sql("INSERT INTO accounts (AccountId, Logins, ForwardTo) VALUES ('frank', 'frank', 'nobody@example.com'); INSERT INTO logins (Login, GroupId, AccountId) VALUES ('frank', '_default', 'frank')");
        Assert.StartsWith("250", smtp.Ask("MAIL FROM:<carol@example.com>"));
        // The new account's row is added while the session is open, so the lookup happens at RCPT
        // time. Its forward target has no account, so the recipient is refused.
        Assert.StartsWith("551", smtp.Ask("RCPT TO:<frank@example.com>"));
        Assert.StartsWith("221", smtp.Ask("QUIT"));

        var stored = Stored("carol", "INBOX");
        // Only two files exist, because the refused third mail never reached DATA.
        Assert.Equal(2, stored.Count);
        // The server puts a Received header naming the peer's address in front of the stored text.
        Assert.Matches(@"^Received: from \[127\.0\.0\.1\]", stored[0]);
        Assert.Contains("\r\nSubject: Note to self\r\n", stored[0]);
        Assert.EndsWith("\r\n\r\nfirst line\r\n.dotted line\r\n", stored[0]);
    }

    [Fact]
    public void Pop3ListsRetrievesAndDeletesTheDeliveredMessageAndRefusesAWrongPassword()
    {
        // Trailing blanks and UTF-8 text come back byte for byte, and the size is the stored file's.
        Deliver("dave@example.com", "For POP", "Hello over POP3\r\n.with a dot\r\nnaïve café  \r\n-- ");
        // The size is the stored file's length in UTF-8 bytes, which STAT must report.
        int size = Encoding.UTF8.GetByteCount(Assert.Single(Stored("dave", "INBOX")));
        using (var pop = new LineClient(Host.Pop))
        {
            Assert.StartsWith("+OK ", pop.ReadLine());
            Assert.StartsWith("+OK", pop.Ask("USER dave@example.com"));
            // After a failed PASS, a second PASS works without sending USER again.
            Assert.StartsWith("-ERR", pop.Ask("PASS wrong"));
            Assert.StartsWith("+OK", pop.Ask("PASS s3cret-Pw"));
            var stat = pop.Ask("STAT").Split(' ');
            Assert.Equal(("1", size.ToString()), (stat[1], stat[2]));
            pop.Send("LIST");
            Assert.Equal(["+OK", "1 " + stat[2], "."], pop.ReadUntil("."));
            pop.Send("UIDL");
            Assert.Matches("^1 [0-9a-f]{32}$", pop.ReadUntil(".")[1]);
            pop.Send("RETR 1");
            var message = new StringBuilder();
            // ReadLine strips CRLF, so lines are joined with LF until the lone dot ends the reply.
            for (var line = pop.ReadLine(); line != "."; line = pop.ReadLine())
                message.Append(line + "\n");
            Assert.Contains("\nSubject: For POP\n", message.ToString());
            // RETR dot-stuffs, and the client does not undo it, so ".with a dot" comes back as
            // "..with a dot". Trailing blanks survive.
            Assert.EndsWith("\n\nHello over POP3\n..with a dot\nnaïve café  \n-- \n", message.ToString());
            Assert.StartsWith("+OK", pop.Ask("DELE 1"));
            Assert.StartsWith("+OK", pop.Ask("QUIT"));
            // After QUIT the server closes the connection, so the next read throws.
            Assert.Throws<IOException>(() => pop.ReadLine());
        }
        // DELE takes effect at QUIT: both the row and the file are gone.
        Assert.Empty(Stored("dave", "INBOX"));
        Assert.Empty(Directory.GetFiles(Mailbox("dave", "INBOX"), "*.eml"));

        // A message stored over IMAP whose last line has no line break: TOP 1 0 gives its headers, RETR ends with a lone dot.
        using (var imap = new LineClient(Host.Imap))
        {
            imap.ReadLine();
            imap.Send("a LOGIN dave@example.com s3cret-Pw");
            Assert.StartsWith("a OK", imap.ReadUntil("a ")[^1]);
            // 22 is the byte count of the literal below: 10 + 2 + 2 + 8. The CRLF that Ask appends
            // ends the APPEND command.
            Assert.StartsWith("+", imap.Ask("b APPEND INBOX {22}"));
            Assert.StartsWith("b OK", imap.Ask("Subject: x\r\n\r\nno break"));
        }
        using (var pop = new LineClient(Host.Pop))
        {
            pop.ReadLine();
            pop.Ask("USER dave@example.com");
            Assert.StartsWith("+OK", pop.Ask("PASS s3cret-Pw"));
            pop.Send("TOP 1 0");
            // TOP with 0 lines gives the headers, the blank line, then the dot.
            Assert.Equal(["+OK", "Subject: x", "", "."], pop.ReadUntil("."));
            pop.Send("RETR 1");
            // RETR adds the missing line break, so the closing dot still stands on its own line.
            Assert.Equal(["+OK", "Subject: x", "", "no break", "."], pop.ReadUntil("."));
        }
    }

    [Fact]
    public void ImapReadsSearchesFlagsCopiesAppendsExpungesAndIdleSeesNewMail()
    {
        Deliver("erin@example.com", "Quarterly report für Erin", "Numbers inside");
        using var imap = new LineClient(Host.Imap);
        Assert.StartsWith("* OK ", imap.ReadLine());
        int tag = 0;
        // Tags run t1, t2, and so on. Untagged lines are collected up to the tagged reply, which
        // must be OK.
        List<string> Ask(string command)
        {
            imap.Send($"t{++tag} {command}");
            var lines = imap.ReadUntil($"t{tag} ");
            Assert.StartsWith($"t{tag} OK", lines[^1]);
            return lines;
        }

        Ask("LOGIN erin@example.com \"open sesame\"");
        Assert.Contains("* LIST (HasNoChildren) \".\" \"INBOX\"", Ask("LIST \"\" \"*\""));
        Assert.Contains("* 1 EXISTS", Ask("SELECT INBOX"));
        var fetch = string.Join("\n", Ask("FETCH 1 (ENVELOPE BODYSTRUCTURE BODY[])"));
        Assert.Contains("ENVELOPE (", fetch);
        // The subject has non-ASCII text, so the envelope gives it as a UTF-8 B encoded word. The
        // sender comes from the From header's name and address.
        Assert.Contains($"\"=?UTF-8?B?{Base64("Quarterly report für Erin")}?=\" ((\"Alice Example\" NIL \"alice\" \"remote.test\"))", fetch);
        Assert.Contains("BODYSTRUCTURE (\"TEXT\" \"PLAIN\"", fetch);
        Assert.Contains("\nSubject: Quarterly report für Erin\n", fetch);
        Assert.Contains("\n\nNumbers inside\n)", fetch);
        Assert.Contains("* SEARCH 1", Ask("SEARCH FROM \"alice\""));
        Assert.Contains("* SEARCH 1", Ask("SEARCH SUBJECT \"quarterly\""));
        Assert.Contains("* SEARCH 1", Ask("SEARCH NOT ON 1-Jan-2000"));
        // OR matches on the body alone; the search ignores case.
        Assert.Contains("* SEARCH 1", Ask("SEARCH OR BODY \"numbers\" SUBJECT \"nothing\""));
        Assert.Contains("* 1 FETCH (FLAGS ())", Ask("STORE 1 -FLAGS \\Seen"));
        Assert.Contains("* 1 FETCH (FLAGS (\\Seen))", Ask("STORE 1 +FLAGS (\\Seen)"));
        Ask("COPY 1 Spam");
        Assert.Contains("Subject: Quarterly report für Erin", Assert.Single(Stored("erin", "Spam")));

        var appended = "From: erin@example.com\r\nSubject: Draft\r\n\r\nAppended text\r\n";
        // This tag is written by hand, not counted by Ask. The literal's length is the UTF-8 byte
        // count.
        imap.Send($"a1 APPEND INBOX (\\Seen) {{{Encoding.UTF8.GetByteCount(appended)}}}");
        Assert.StartsWith("+", imap.ReadLine());
        imap.Send(appended);
        Assert.StartsWith("a1 OK", imap.ReadLine());
        Ask("STORE 1 +FLAGS.SILENT (\\Deleted)");
        // Expunging message 1 leaves the appended message, which is now number 1 and still carries
        // the \Seen given by APPEND.
        Assert.Equal(["* 1 EXPUNGE", "* 1 EXISTS"], Ask("EXPUNGE")[..2]);
        Assert.Contains("* 1 FETCH (FLAGS (\\Seen))", Ask("FETCH 1 (FLAGS)"));

        // A second session that has not logged in must not keep the notification from this one.
        using var other = new LineClient(Host.Imap);
        other.ReadLine();
        // IDLE answers with a continuation and holds the tag open until DONE.
        imap.Send("i1 IDLE");
        Assert.StartsWith("+ ", imap.ReadLine());
        Deliver("erin@example.com", "While idling", "New mail");
        // The delivery during IDLE is pushed as an EXISTS line for the new count.
        Assert.Equal("* 2 EXISTS", imap.ReadLine());
        imap.Send("DONE");
        Assert.StartsWith("i1 OK", imap.ReadLine());
        Assert.Contains("* SEARCH 1 2", Ask("SEARCH ALL"));
        Assert.StartsWith("* 2 FETCH (FLAGS", Ask("FETCH * (FLAGS)")[0]);
        // With UID FETCH, * still gives the last message, sequence number 2.
        Assert.StartsWith("* 2 FETCH (", Ask("UID FETCH * (FLAGS)")[0]);
        // STORE FLAGS replaces the set, so \Seen is dropped.
        Assert.Contains("* 1 FETCH (FLAGS (\\Flagged))", Ask("STORE 1 FLAGS (\\Flagged)"));
        Assert.Contains("* 1 FETCH (FLAGS (\\Flagged))", Ask("STORE 1 +FLAGS ($Forwarded)")); // a keyword is not kept
        // The line before the tagged reply begins with the BODY structure, which follows the text
        // literal.
        Assert.StartsWith(" BODY (", Ask("FETCH 1 (BODY.PEEK[TEXT] BODY)")[^2]);
        Ask("CREATE INBOX.Sub");
        Ask("COPY 1 INBOX.Sub");
        // The UID set may list UIDs out of order.
        Ask("UID STORE 3,1 +FLAGS.SILENT (\\Answered)");
        Ask("RENAME INBOX.Sub INBOX.Old");
        Assert.Contains("* STATUS \"INBOX.Old\" (MESSAGES 1)", Ask("STATUS INBOX.Old (MESSAGES)"));
        Ask("SELECT INBOX.Old");
        // The copy shows no flags, although the source message had \Flagged when it was copied.
        Assert.Contains("* 1 FETCH (FLAGS ())", Ask("FETCH 1 (FLAGS)"));
        Ask("DELETE INBOX.Old");
        Ask("CREATE INBOX.Old");
        // A folder re-created after DELETE starts empty.
        Assert.Contains("* 0 EXISTS", Ask("SELECT INBOX.Old"));
        Ask("LOGOUT");
    }

    [Fact]
    public void ImplicitTlsBindingHandshakesAndGreetsWhileAnotherClientStaysSilent()
    {
        // This client connects first and never handshakes. The next client must still get its
        // handshake and greeting.
        using var silent = new System.Net.Sockets.TcpClient("127.0.0.1", server.SecureSmtp);
        using var smtp = new LineClient(server.SecureSmtp);
        smtp.StartTls();
        Assert.StartsWith("220 ", smtp.ReadLine());
        smtp.Send("EHLO client.test");
        // The connection is already TLS, so STARTTLS isn't offered.
        Assert.DoesNotContain("250-STARTTLS", smtp.ReadUntil("250 "));
    }

    [Fact]
    public void BannedPeerIsRefusedByEveryService()
    {
        // The filter file sits beside the database and bans the loopback address every test client
        // uses.
        using var host = new ProgramHost(conn => File.WriteAllText(Path.Combine(Path.GetDirectoryName(conn.DataSource)!, "addressfilters.json"),
            "{\"Trusted\": [], \"Banned\": [\"127.0.0.1\"]}"));
        foreach (var (port, refusal) in new[] { (host.Smtp, "500 "), (host.Pop, "-ERR "), (host.Imap, "BAD ") })
        {
            using var client = new LineClient(port);
            Assert.StartsWith(refusal, client.ReadLine());
            // After its refusal line, each service closes the connection.
            Assert.Throws<IOException>(() => client.ReadLine());
        }
    }
}
