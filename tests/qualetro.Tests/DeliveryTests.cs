/*
 * Tests mail delivery through a running program against SMTP servers on this machine. SmtpPeer is
 * a small SMTP server that records what it receives and can be told which replies to give for
 * given addresses. DeliveryFixture starts one ProgramHost shared by all DeliveryTests, with Mx on
 * port 25 for MX delivery and Relay on a free port as smart server and mailbag destination. The
 * tests send mail into the program over SMTP and then poll the peers, the database and the mail
 * files with WaitFor until the delivery queue has caught up. DeliveryDnsTests builds a separate
 * host whose DNS server never answers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using qualetro.data;

namespace qualetro.Tests;

/// <summary>
/// A remote SMTP server on this machine. It records the AUTH PLAIN text, envelope and text of each message it takes.
/// RCPT gets the reply RcptReplies holds for the address (else 250); a message for an address in DataReplies gets that
/// reply after its text, and the connection is closed, as some servers do.
/// </summary>
public sealed class SmtpPeer : IDisposable
{
    private readonly TcpListener listener;
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public ConcurrentDictionary<string, string> RcptReplies { get; } = new();
    public ConcurrentDictionary<string, string> DataReplies { get; } = new();
    /// <summary>
    /// Only messages whose DATA was accepted are queued; refused ones appear nowhere.
    /// </summary>
    public ConcurrentQueue<(string Auth, string From, List<string> To, string Data)> Received { get; } = new();

    public SmtpPeer(string address, int port)
    {
        listener = new TcpListener(IPAddress.Parse(address), port);
        listener.Start();
        // Each connection runs on its own task, so several sessions can be served at once.
        _ = Task.Run(async () => { while (true) { var client = await listener.AcceptTcpClientAsync(); _ = Task.Run(() => Serve(client)); } });
    }

    private void Serve(TcpClient client)
    {
        // The client is disposed on every return from the session.
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream);
        void Send(string reply) => stream.Write(Encoding.ASCII.GetBytes(reply + "\r\n"));
        string auth = "", from = "", line;
        var to = new List<string>();
        Send("220 peer.test ESMTP");
        while ((line = reader.ReadLine()) != null)
        {
            var words = line.Split(' ');
            string address = line.Contains('<') ? line[(line.IndexOf('<') + 1)..line.IndexOf('>')] : "";
            switch (words[0].ToUpperInvariant())
            {
                // A two-line EHLO reply that offers only AUTH PLAIN.
                case "EHLO": Send("250-peer.test\r\n250 AUTH PLAIN"); break;
                // words[2] is the initial response of "AUTH PLAIN", base64 of "\0user\0password",
                // decoded as UTF-8 so non-ASCII passwords come through intact.
                case "AUTH": auth = Encoding.UTF8.GetString(Convert.FromBase64String(words[2])); Send("235 OK"); break;
                // MAIL starts a new recipient list, so tuples queued earlier keep their own list.
                case "MAIL": (from, to) = (address, []); Send("250 OK"); break;
                case "RCPT":
                    string reply = RcptReplies.GetValueOrDefault(address, "250 OK");
                    // Only recipients given a 2xx reply are kept for delivery.
                    if (reply.StartsWith('2')) to.Add(address);
                    Send(reply);
                    break;
                case "DATA":
                    Send("354 Go ahead");
                    var data = new StringBuilder();
                    while ((line = reader.ReadLine()) != ".") data.Append(line + "\r\n");
                    // The first accepted recipient listed in DataReplies gets that reply after the
                    // whole text has been read, and the connection is then closed.
                    if (to.FirstOrDefault(DataReplies.ContainsKey) is string refused)
                    {
                        Send(DataReplies[refused]);
                        return;
                    }
                    Received.Enqueue((auth, from, to, data.ToString()));
                    Send("250 Queued");
                    break;
                case "QUIT": Send("221 Bye"); return;
                default: Send("500 Unknown command"); break;
            }
        }
    }

    /// <summary>
    /// Stops accepting connections; sessions already open go on until their client leaves.
    /// </summary>
    public void Dispose() => listener.Stop();
}

/// <summary>
/// One running program with the local domain example.com and its users alice and erin, relaying for authenticated users,
/// the queue checked every second. The MX of delivery.test is localhost, where Mx listens on port 25; Relay, on a
/// free port, is the smart server (with AUTH) for smart.test and the destination of the mailbag of bag.test (user dan).
/// </summary>
public sealed class DeliveryFixture : IDisposable
{
    /// <summary>
    /// Port 25, because the program delivers to an MX on the standard SMTP port; this needs the
    /// right to bind a privileged port.
    /// </summary>
    public SmtpPeer Mx { get; } = new("127.0.0.1", 25);
    public SmtpPeer Relay { get; } = new("127.0.0.1", 0);
    public ProgramHost Host { get; }

    public DeliveryFixture()
    {
        TestDns.AddMx("delivery.test", 10, "localhost");
        // Setup runs with the program's database connection, and the Relay port is read when it
        // runs.
        Host = new ProgramHost(conn => Setup(conn, Relay.Port));
    }

    /// <summary>
    /// Static, so DeliveryDnsTests can configure its own host the same way.
    /// </summary>
    public static void Setup(SqliteConnection conn, int relayPort)
    {
        var config = ProgramHost.Config(conn);
        var accountList = ProgramHost.Accounts(config, "example.com");
        // The setup callback is synchronous, so the async calls are waited on.
        accountList.AddAccountAsync(new Account { Logins = ["alice"], Password = "alice-Pw1" }).Wait();
        accountList.AddAccountAsync(new Account { Logins = ["erin"], Password = "erin-Pw1" }).Wait();
        new MailbagsData(NullLogger<MailbagsData>.Instance, config).InsertMailbag(
            new Mailbag { Id = "bag", Domains = ["bag.test"], DestinationServer = "127.0.0.1", DestinationPort = relayPort, ValidUsers = ["dan"] }).Wait();
        // The smart server password contains a non-ASCII letter, so the test also covers its UTF-8
        // encoding in AUTH PLAIN.
        new SqliteCommand("UPDATE Options SET AllowRelay=1; UPDATE delivery SET DeliveryQueuePeriod=1; UPDATE smartserver SET Enable=1, " +
            $"Host='127.0.0.1', Port={relayPort}, UserName='relay-user', Password='relay-Pwé', Domains='smart.test'", conn).ExecuteNonQuery();
    }

    public void Dispose()
    {
        // The host stops before the peers it delivers to.
        Host.Dispose();
        Mx.Dispose();
        Relay.Dispose();
    }
}

/// <summary>
/// One DeliveryFixture, and so one program and one queue, serves every test in this class, so each
/// test uses its own addresses and compares counters with values read at its start.
/// </summary>
public class DeliveryTests(DeliveryFixture fixture) : IClassFixture<DeliveryFixture>
{
    private ProgramHost Host => fixture.Host;

    /// <summary>alice, logged in with AUTH PLAIN, sends a message to `to`.</summary>
    public static void SendFromAlice(ProgramHost host, string to) =>
        Assert.StartsWith("250", host.SendMail("alice@example.com", to, $"From: alice@example.com\r\nTo: {to}\r\nSubject: For {to}\r\n\r\nHello\r\n", "alice-Pw1"));

    /// <summary>
    /// Polls every 200 ms for up to 30 seconds and returns the last value found even if done is
    /// false, so the caller's assertion reports what was actually there.
    /// </summary>
    public static T WaitFor<T>(Func<T> find, Func<T, bool> done)
    {
        var until = DateTime.Now.AddSeconds(30);
        T found;
        while (!done(found = find()) && DateTime.Now < until) Thread.Sleep(200);
        return found;
    }

    public static long Query(ProgramHost host, string sql)
    {
        using var conn = new SqliteConnection(host.ConnString);
        conn.Open();
        // SQLite returns integer results as Int64, hence the cast to long.
        return (long)new SqliteCommand(sql, conn).ExecuteScalar()!;
    }

    /// <summary>The texts of alice's INBOX messages, by the messages rows (the file is written just after the row).</summary>
    private List<string> AliceInbox()
    {
        using var conn = new SqliteConnection(Host.ConnString);
        conn.Open();
        using var reader = new SqliteCommand("SELECT m.UserId, m.UIDL FROM messages m JOIN logins l ON l.AccountId = m.UserId WHERE l.Login = 'alice' AND m.FolderName = 'INBOX'", conn).ExecuteReader();
        var texts = new List<string>();
        while (reader.Read())
            texts.Add(Path.Combine(Host.Folder, "data", "mail", "_default", reader.GetString(0), "INBOX", reader.GetString(1) + ".eml"));
        // Rows whose file is not written yet are skipped, so a reader never fails between the row
        // and the file.
        return texts.Where(File.Exists).Select(File.ReadAllText).ToList();
    }

    [Fact]
    public async Task MailForARemoteDomainGoesToItsMxAndLeavesTheQueueWhileThePageHearsStartAndEnd()
    {
        // The delivery queue page's SignalR connection: WebSocket, JSON protocol, messages ending in 0x1E.
        using var hub = new ClientWebSocket();
        await hub.ConnectAsync(new Uri($"ws://127.0.0.1:{Host.Http}/messageHub"), default);
        // The SignalR handshake names the JSON protocol and ends with the 0x1E record separator.
        await hub.SendAsync(Encoding.UTF8.GetBytes("{\"protocol\":\"json\",\"version\":1}\u001e"), WebSocketMessageType.Text, true, default);
        var messages = new StringBuilder();
        _ = Task.Run(async () =>
        {
            var buffer = new byte[4096];
            // Frames are appended under the lock that Heard also takes, so reading never meets a
            // half-written append.
            while (true) { var part = await hub.ReceiveAsync(buffer, default); lock (messages) messages.Append(Encoding.UTF8.GetString(buffer, 0, part.Count)); }
        });
        // The fixture is shared, so the remote delivery count is compared with its value before
        // this test.
        long remote = Query(Host, "SELECT Remote FROM DeliveryStats");

        SendFromAlice(Host, "bob@delivery.test");

        // Before a match arrives, FirstOrDefault gives a default tuple with null Data, which keeps
        // WaitFor polling.
        var received = WaitFor(() => fixture.Mx.Received.FirstOrDefault(m => m.To.Contains("bob@delivery.test")), m => m.Data != null);
        // The program delivers to the MX without AUTH and keeps alice as envelope sender.
        Assert.Equal(("", "alice@example.com"), (received.Auth, received.From));
        Assert.Contains("Subject: For bob@delivery.test\r\n", received.Data);
        // The queue stores the local part, "bob", in ToAddresses.
        Assert.Equal(0, WaitFor(() => Query(Host, "SELECT COUNT(*) FROM deliveryqueue WHERE ToAddresses='bob'"), n => n == 0));
        Assert.Equal(remote + 1, Query(Host, "SELECT Remote FROM DeliveryStats"));
        string Heard() { lock (messages) return messages.ToString(); }
        // Split at 0x1E into single messages, of which exactly one must report a start.
        var started = Assert.Single(WaitFor(Heard, text => text.Contains("DeliveryItemStarted")).Split('\u001e'), m => m.Contains("DeliveryItemStarted"));
        Assert.Matches("""^\{"type":1,"target":"DeliveryItemStarted","arguments":\[\{"recNo":\d+,"status":"None"\}\]\}$""", started);
        // The completion message is expected to carry the same recNo, with status Success instead
        // of None.
        var completed = started.Replace("Started", "Completed").Replace("None", "Success");
        Assert.Contains(completed, WaitFor(Heard, text => text.Contains(completed)));
    }

    [Fact]
    public void SmartServerDomainsGoToTheRelayWithAuthAndMailbagDomainsToTheMailbagServerForItsUsersOnly()
    {
        using (var smtp = new LineClient(Host.Smtp))
        {
            smtp.ReadLine();
            Assert.StartsWith("250", smtp.Ask("HELO client.test"));
            Assert.StartsWith("250", smtp.Ask("MAIL FROM:<someone@elsewhere.test>"));
            // eve is not a valid user of the bag.test mailbag, so an unauthenticated sender is
            // refused at RCPT.
            Assert.StartsWith("550", smtp.Ask("RCPT TO:<eve@bag.test>"));
            // No recipient was accepted, so DATA is refused.
            Assert.StartsWith("502", smtp.Ask("DATA"));
            var silent = new TcpListener(IPAddress.Loopback, 0); // takes the connection, never greets: a mailbag server that is down
            silent.Start();
            // This mailbag accepts mail only when its server is down and has no valid users; its
            // server never greets, so it counts as down and dan is accepted.
            Host.Sql($"INSERT INTO mailbags (Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers) VALUES ('quiet', 'quiet.test', '127.0.0.1', {((IPEndPoint)silent.LocalEndpoint).Port}, 1, '')");
            Assert.StartsWith("250", smtp.Ask("RCPT TO:<dan@quiet.test>"));
            silent.Stop();
        }
        SendFromAlice(Host, "carol@smart.test");
        SendFromAlice(Host, "dan@bag.test");

        var smart = WaitFor(() => fixture.Relay.Received.FirstOrDefault(m => m.To.Contains("carol@smart.test")), m => m.Data != null);
        // The relay receives the smart server credentials in AUTH PLAIN form, with the é intact.
        Assert.Equal("\0relay-user\0relay-Pwé", smart.Auth);
        var mailbag = WaitFor(() => fixture.Relay.Received.FirstOrDefault(m => m.To.Contains("dan@bag.test")), m => m.Data != null);
        // Mailbag delivery uses no AUTH and keeps alice as envelope sender.
        Assert.Equal(("", "alice@example.com"), (mailbag.Auth, mailbag.From));
        Assert.Contains("Subject: For dan@bag.test\r\n", mailbag.Data);
    }

    [Fact]
    public void RefusalsBounceToTheLocalSenderAtOnceTemporaryErrorsWaitForTheNextAttemptUntilTheLast()
    {
        // A 550 at RCPT, a 554 after DATA and a 451 at RCPT: two permanent refusals and one
        // temporary error.
        fixture.Mx.RcptReplies["nobody@delivery.test"] = "550 No such user";
        fixture.Mx.DataReplies["refused@delivery.test"] = "554 Message refused";
        fixture.Mx.RcptReplies["later@delivery.test"] = "451 Try again later";
        long bounced = Query(Host, "SELECT Bounced FROM DeliveryStats");

        SendFromAlice(Host, "nobody@delivery.test");
        SendFromAlice(Host, "refused@delivery.test");
        SendFromAlice(Host, "later@delivery.test");

        // Only the two permanent refusals bounce at once; the 451 stays in the queue.
        var bounces = WaitFor(AliceInbox, texts => texts.Count == 2);
        Assert.Contains(bounces, text => text.Contains("Subject: Mail delivery problems") && text.Contains("rejected:\r\n   nobody@delivery.test"));
        Assert.Contains(bounces, text => text.Contains("to refused@delivery.test\r\ncan not be delivered. Permanent error.") && text.Contains("554 Message refused"));
        Assert.Equal(bounced + 2, Query(Host, "SELECT Bounced FROM DeliveryStats"));
        // After one attempt the 451 recipient waits with Processing cleared and its next attempt
        // more than 9 minutes away.
        Assert.Equal(1, WaitFor(() => Query(Host, "SELECT COUNT(*) FROM deliveryqueue WHERE ToAddresses='later' AND Attempts=1 AND Processing=0 " +
            "AND NextAttemptTime > datetime('now', 'localtime', '+9 minutes')"), n => n == 1));
        Assert.Equal(0, Query(Host, "SELECT COUNT(*) FROM deliveryqueue WHERE ToAddresses IN ('nobody', 'refused')"));

        // Its time come and one attempt left of the default 10, the next 451 bounces it too.
        Host.Sql("UPDATE deliveryqueue SET Attempts=9, NextAttemptTime=datetime('now', 'localtime', '-1 minute') WHERE ToAddresses='later'");
        // The row set to attempt 9 with its time past is tried again; the 451 on this last attempt
        // bounces it to alice as well.
        Assert.Contains(WaitFor(AliceInbox, texts => texts.Count == 3), text => text.Contains("to later@delivery.test\r\nis still undelivered after 10 attempts."));
        Assert.Equal(0, Query(Host, "SELECT COUNT(*) FROM deliveryqueue WHERE ToAddresses='later'"));
    }

    [Fact]
    public void MessagesDeliveredIntoOneFolderAtTheSameMomentGetDistinctUids()
    {
        // Ten sessions each get as far as the message text before any of them ends it, so the ten
        // deliveries into erin's INBOX overlap.
        var sessions = Enumerable.Range(0, 10).Select(_ => new LineClient(Host.Smtp)).ToList();
        foreach (var smtp in sessions)
        {
            smtp.ReadLine();
            smtp.Ask("HELO client.test");
            smtp.Ask("MAIL FROM:<someone@elsewhere.test>");
            Assert.StartsWith("250", smtp.Ask("RCPT TO:<erin@example.com>"));
            Assert.StartsWith("354", smtp.Ask("DATA"));
            smtp.Send("Subject: At once\r\n\r\nHello");
        }
        // All terminating dots go out back to back, and the replies are read only afterwards.
        foreach (var smtp in sessions) smtp.Send(".");
        foreach (var smtp in sessions) using (smtp) Assert.StartsWith("250", smtp.ReadLine());

        const string erin = "FROM messages m JOIN logins l ON l.AccountId = m.UserId WHERE l.Login = 'erin' AND m.FolderName = 'INBOX'";
        Assert.Equal(10, WaitFor(() => Query(Host, "SELECT COUNT(*) " + erin), n => n == 10));
        // Ten distinct UIDs with a largest of 10, and UidNext 11 below, show that concurrent
        // delivery neither repeats nor skips a UID.
        Assert.Equal(10, Query(Host, "SELECT COUNT(DISTINCT Uid) " + erin));
        Assert.Equal(10, Query(Host, "SELECT MAX(Uid) " + erin));
        using var conn = new SqliteConnection(Host.ConnString);
        conn.Open();
        var account = (string)new SqliteCommand("SELECT AccountId FROM logins WHERE Login = 'erin'", conn).ExecuteScalar()!;
        Assert.Equal(11, FolderInfo.Load(Path.Combine(Host.Folder, "data", "mail", "_default", account, "INBOX", "folderinfo.json")).UidNext);
    }
}

public class DeliveryDnsTests
{
    [Fact]
    public void NoAnswerFromDnsIsATemporaryError()
    {
        using var host = new ProgramHost(conn =>
        {
            DeliveryFixture.Setup(conn, 0);
            // Setup gets relay port 0 because this test delivers only to delivery.test.
            new SqliteCommand("UPDATE Options SET DnsServers='127.0.0.154'", conn).ExecuteNonQuery(); // nothing answers there
        });
        DeliveryTests.SendFromAlice(host, "bob@delivery.test");
        // With no DNS answer the attempt is counted and the row stays queued, with the failed MX
        // lookup written in History.
        Assert.Equal(1, DeliveryTests.WaitFor(() => DeliveryTests.Query(host,
            "SELECT COUNT(*) FROM deliveryqueue WHERE Attempts=1 AND Processing=0 AND History LIKE '%delivery.test IN MX%'"), n => n == 1));
    }
}
