/*
 * Tests the DKIM, SPF and DMARC checks and the AbuseIPDB handler without leaving the machine. Each
 * ChecksTests instance creates the schema and default rows in its own temp folder, and points
 * Options.DnsServers at TestDns, so the handlers resolve only the records a test has added.
 * TestDns is a static UDP responder that binds when first used and answers from one process-wide
 * dictionary, so the tests put their records under different names below mail.checks.test.
 * OutsideServices runs the outside-services program's entry point on a background thread and hands
 * out its URL once it answers HTTP.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using qualetro.abuseipdb;
using qualetro.data;
using qualetro.dkim;
using qualetro.dmarc;
using qualetro.net;
using qualetro.spf;

namespace qualetro.Tests;

/// <summary>
/// DKIM, SPF and DMARC with their records served by TestDns; AbuseIPDB against the stand-in of stubs/outside-services.
/// Each test has a new database in a temp folder.
/// </summary>
public class ChecksTests : IDisposable
{
    /// <summary>
    /// Every record the tests add lives below this name, and Message puts it in the From and
    /// Message-ID headers, so DKIM and DMARC look up this domain.
    /// </summary>
    private const string Domain = "mail.checks.test";
    /// <summary>
    /// A new GUID folder per instance, so tests running in parallel never share a database file;
    /// Dispose deletes it.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "qualetro-checks-" + Guid.NewGuid().ToString("n"));
    private readonly IConfiguration config;
    private readonly Options options;
    private readonly DnsResolver dnsResolver;

    public ChecksTests()
    {
        // The schema and default rows are built synchronously with Wait, because a constructor
        // cannot await.
        config = Config();
        var dbManager = new DbManager(NullLogger<DbManager>.Instance, config);
        dbManager.CreateOrUpdateDatabaseAsync().Wait();
        dbManager.InsertDefaultsAsync().Wait();
        // The initializer runs after the Options constructor, so it replaces whatever DNS servers
        // were read and every lookup goes to TestDns.
        options = new Options(NullLogger<Options>.Instance, config) { DnsServers = [TestDns.Address] };
        dnsResolver = new DnsResolver(NullLogger<IDnsResolver>.Instance, options);
    }

    public void Dispose()
    {
        // Pooled connections keep the SQLite file open, and on systems that lock open files the
        // recursive delete would fail without clearing the pools first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Only the AbuseIPDB test passes an address; the others leave AbuseIPDB:BaseAddress null.
    /// </summary>
    private IConfiguration Config(string? abuseIpDbAddress = null) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["ConnectionStrings:DbConn"] = "Data Source=" + Path.Combine(folder, "qualetro.dat"),
        ["Storage:Data"] = folder + "/",
        ["AbuseIPDB:BaseAddress"] = abuseIpDbAddress,
    }).Build();

    /// <summary>
    /// Headers and body use CRLF line endings, with a blank line between them and a CRLF after the
    /// body, which is the form DKIM canonicalization works on.
    /// </summary>
    private static string Message(string body) =>
        $"From: Alice <alice@{Domain}>\r\nTo: bob@other.test\r\nSubject: Checks\r\nDate: Tue, 01 Jul 2025 10:00:00 +0200\r\nMessage-ID: <1@{Domain}>\r\n\r\n{body}\r\n";

    [Fact]
    public void DkimSignatureMadeWithTheStoredKeyVerifiesWithTheKeyFromDnsAndFailsForAChangedBody()
    {
        // A new key on each run: the public half goes to DNS as base64 SubjectPublicKeyInfo in p=,
        // the private half as PEM into the DKIM settings, so verification really goes through the
        // DNS lookup.
        using var rsa = RSA.Create(2048);
        TestDns.AddTxt($"sel._domainkey.{Domain}", "v=DKIM1; k=rsa; p=" + Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
        var dkim = new DKIM { Enable = true, DomainName = Domain, Selector = "sel", PrivateKey = rsa.ExportRSAPrivateKeyPem() };
        string signed = new DKIMSigner().InsertDKIMSignature(Message("Hello Bob,\r\nsee you."), Domain, dkim);
        var domainKeys = new DomainKeys(NullLogger<IDomainKeys>.Instance, options, dnsResolver);
        string part = "";

        Assert.StartsWith($"DKIM-Signature: v=1; a=rsa-sha256; d={Domain}; s=sel;", signed);
        // With all CRLF pairs removed, no LF may remain, so the signature header is folded with
        // CRLF only.
        Assert.DoesNotContain('\n', signed.Replace("\r\n", ""));
        // The signer only prepends its header; the message itself is left byte for byte.
        Assert.EndsWith(Message("Hello Bob,\r\nsee you."), signed);
        // part is overwritten on each call with the Authentication-Results fragment for that
        // result.
        Assert.Equal(DKIMResult.Pass, domainKeys.CheckDomainKeysStatus(signed, Domain, ref part));
        Assert.Equal($"dkim=pass header.d={Domain} header.s=sel", part);
        // Changing one word of the body no longer matches the signed body hash, so the result is
        // Fail while d= and s= are still reported.
        Assert.Equal(DKIMResult.Fail, domainKeys.CheckDomainKeysStatus(signed.Replace("see you", "see me"), Domain, ref part));
        Assert.Equal($"dkim=fail header.d={Domain} header.s=sel", part);
        // A message with no DKIM-Signature header gives None.
        Assert.Equal(DKIMResult.None, domainKeys.CheckDomainKeysStatus(Message("Hi"), Domain, ref part));
    }

    [Fact]
    public void SpfPassesAddressesTheRecordListsAndFailsOthersUnderDashAll()
    {
        TestDns.AddTxt($"spf.{Domain}", "v=spf1 mx ip4:127.0.1.0/24 ", $"include:_spf.spf.{Domain} -all");
        // The included record can only make the outer record match; its ~all does not decide for
        // unlisted addresses, which the outer -all turns into Fail.
        TestDns.AddTxt($"_spf.spf.{Domain}", "v=spf1 ip4:127.0.2.5 ~all");
        // The mx mechanism goes from this MX host to its A record, 127.0.3.7.
        TestDns.AddMx($"spf.{Domain}", 10, $"mx.spf.{Domain}");
        TestDns.AddA($"mx.spf.{Domain}", "127.0.3.7");
        var spf = new SpfHandler(NullLogger<ISpfHandler>.Instance, options, dnsResolver);
        string part = "";

        Assert.Equal(SPFResult.Pass, spf.CheckSpfStatus("127.0.1.9", "other.test", $"alice@spf.{Domain}", ref part));
        Assert.Equal($"spf=pass smtp.mailfrom=spf.{Domain}", part);
        // A null MAIL FROM is checked for the header sender's domain; a dual-mode listener gives IPv4-mapped peers.
        Assert.Equal(SPFResult.Pass, spf.CheckSpfStatus("::ffff:127.0.2.5", $"spf.{Domain}", "null", ref part));
        // Matches through mx: MX of spf.mail.checks.test, then A of its host.
        Assert.Equal(SPFResult.Pass, spf.CheckSpfStatus("127.0.3.7", "other.test", $"alice@spf.{Domain}", ref part));
        Assert.Equal(SPFResult.Fail, spf.CheckSpfStatus("127.0.4.1", "other.test", $"alice@spf.{Domain}", ref part));
        Assert.Equal($"spf=fail smtp.mailfrom=spf.{Domain}", part);
    }

    [Fact]
    public async Task DmarcRejectUnderPRejectOnlyWhenNeitherSpfNorDkimPassesAndCountsTheResults()
    {
        TestDns.AddTxt($"_dmarc.{Domain}", "v=DMARC1; p=reject; pct=100");
        // A second ServerStats reads the counts that the processor's own instance wrote, so they
        // must be shared through the database.
        var stats = new ServerStats(config).SpamStats["DMARC"];
        var dmarc = new DMARCProcessor(NullLogger<IDMARCProcessor>.Instance, options, dnsResolver, new ServerStats(config));

        // Neither SPF nor DKIM passes under p=reject, so a 550 SMTP reply is produced.
        dmarc.CheckDMARC(SPFResult.Fail, DKIMResult.Fail, Domain, out var response, out var part);
        Assert.StartsWith("550 ", response);
        Assert.Equal($"dmarc=fail (p=reject) header.from={Domain}", part);
        // One passing result, here DKIM, is enough; an empty response means the message is
        // accepted.
        dmarc.CheckDMARC(SPFResult.SoftFail, DKIMResult.Pass, Domain, out response, out part);
        Assert.Equal(("", $"dmarc=pass (p=reject) header.from={Domain}"), (response, part));
        // other.test has no _dmarc record, so the result is none with no response.
        dmarc.CheckDMARC(SPFResult.Fail, DKIMResult.Fail, "other.test", out response, out part);
        Assert.Equal(("", "dmarc=none header.from=other.test"), (response, part));
        // One reject from the first call and one pass from the second; the none result adds to
        // neither count.
        Assert.Equal((1, 1), (await stats.GetRejectedAsync(), await stats.GetPassedAsync()));
    }

    [Fact]
    public void ChecksSwitchedOffDoNothing()
    {
        // A reject policy exists for this name, so a none result shows that no lookup was made at
        // all.
        TestDns.AddTxt($"_dmarc.off.{Domain}", "v=DMARC1; p=reject");
        // The switches are set on this test's own Options before any handler is built.
        options.CheckDKIM = options.CheckSpf = options.CheckDMARC = false;
        string dkimPart = "", spfPart = "";

        Assert.Equal(DKIMResult.None, new DomainKeys(NullLogger<IDomainKeys>.Instance, options, dnsResolver).CheckDomainKeysStatus(Message("Hi"), Domain, ref dkimPart));
        Assert.Equal(SPFResult.None, new SpfHandler(NullLogger<ISpfHandler>.Instance, options, dnsResolver).CheckSpfStatus("127.0.4.1", Domain, "null", ref spfPart));
        new DMARCProcessor(NullLogger<IDMARCProcessor>.Instance, options, dnsResolver, new ServerStats(config))
            .CheckDMARC(SPFResult.None, DKIMResult.None, $"off.{Domain}", out var response, out var dmarcPart);
        Assert.Equal(("dkim=none (no checking performed)", "spf=none (no checking performed)", "", "dmarc=none (no checking performed)"),
            (dkimPart, spfPart, response, dmarcPart));
    }

    [Fact]
    public async Task AbuseIpDbFindsReportedAddressesAtTheMinimumScoreAfterUpdateAndKeepsTheListUntilItIsDue()
    {
        // Reading BaseAddress starts outside-services on first use.
        var abConfig = Config(OutsideServices.BaseAddress);
        var abSettings = new AbuseIPDbSettings(NullLogger<AbuseIPDbSettings>.Instance, abConfig) { Enable = true, Key = "test-key", MinConfidenceScore = 50, UpdateFrequency = 1 };
        var helpers = new Helpers(NullLogger<IHelpers>.Instance, abConfig, options, new AccountOptionsHandler(abConfig, NullLogger<AccountOptionsHandler>.Instance));
        // Each handler gets its own ServerStats and HttpClient but shares configuration and
        // database, so a second one acts like the program after a restart.
        AbuseIPDBHandler NewHandler() => new(NullLogger<IAbuseIPDBHandler>.Instance, abConfig, abSettings, helpers, new ServerStats(abConfig), new HttpClient());
        var handler = NewHandler();

        // The stand-in scores 25 for each report.
        await handler.ReportAddress("127.0.9.1", "11", "Spam");
        Assert.Equal("127.0.9.1: abuse confidence score 50", (await handler.ReportAddress("127.0.9.1", "18", "Brute force"))?.ToString());
        await handler.ReportAddress("127.0.9.2", "11", "Spam");
        await handler.UpdateAbuseDb();
        // The minimum is inclusive: 50 is listed, 25 is not.
        Assert.Equal((true, false), (await handler.InAbuseIPDB("127.0.9.1"), await handler.InAbuseIPDB("127.0.9.2")));

        await handler.ReportAddress("127.0.9.2", "11", "Spam");
        var restarted = NewHandler();
        await restarted.UpdateAbuseDb();
        Assert.Equal((true, false), (await restarted.InAbuseIPDB("127.0.9.1"), await restarted.InAbuseIPDB("127.0.9.2")));
    }
}

/// <summary>
/// A small DNS server for the tests, on UDP Address port 53 (Options.DnsServers takes addresses only, so the
/// port is 53, which needs root). It answers A, MX and TXT queries from the records that tests add (unknown
/// names get NXDOMAIN) until the test run ends. 127.0.0.153 keeps clear of a resolver on 127.0.0.1 or 127.0.0.53.
/// </summary>
public static class TestDns
{
    public static readonly string Address = "127.0.0.153";
    /// <summary>
    /// Keyed by lower-cased name and record type; a bag per key holds several records, and
    /// concurrent types let tests add records while the server thread reads them.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Name, int Type), ConcurrentBag<byte[]>> records = new();
    /// <summary>
    /// Static fields initialize in textual order, so records exists before Start binds; a failing
    /// bind surfaces as a TypeInitializationException on first use of TestDns.
    /// </summary>
    private static readonly UdpClient server = Start();

    /// <summary>
    /// Type 1 (A): the RDATA is the four address bytes.
    /// </summary>
    public static void AddA(string name, string ip) => Add(name, 1, IPAddress.Parse(ip).GetAddressBytes());
    /// <summary>
    /// Type 15 (MX): a big-endian 16-bit preference, whose high byte is always 0 here, so
    /// preferences above 255 do not fit, followed by the uncompressed host name.
    /// </summary>
    public static void AddMx(string name, int preference, string host) => Add(name, 15, [0, (byte)preference, .. Encode(host)]);
    // The text goes out in strings of at most 255 bytes, as a long DKIM key does.
    // Several texts are sent as the several strings of one record.
    public static void AddTxt(string name, params string[] texts) =>
        Add(name, 16, texts.SelectMany(text => Encoding.ASCII.GetBytes(text).Chunk(255)).SelectMany(chunk => chunk.Prepend((byte)chunk.Length)).ToArray());

    /// <summary>
    /// Adding a record for an existing name and type adds one more answer rather than replacing the
    /// old one.
    /// </summary>
    private static void Add(string name, int type, byte[] data) => records.GetOrAdd((name.ToLowerInvariant(), type), _ => []).Add(data);

    /// <summary>
    /// Each label is preceded by its length and a zero byte ends the name: "mx.a" gives 2 'm' 'x' 1
    /// 'a' 0.
    /// </summary>
    private static byte[] Encode(string name) => [.. name.Split('.').SelectMany(label => Encoding.ASCII.GetBytes(label).Prepend((byte)label.Length)), 0];

    private static UdpClient Start()
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), 53));
        // One loop answers queries one at a time for the life of the process; the task is never
        // awaited.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var query = await udp.ReceiveAsync();
                await udp.SendAsync(Answer(query.Buffer), query.RemoteEndPoint);
            }
        });
        return udp;
    }

    private static byte[] Answer(byte[] query)
    {
        var labels = new List<string>();
        // The DNS header is 12 bytes, and the question name follows as length-prefixed labels up
        // to a zero byte; afterwards pos points at that zero byte.
        int pos = 12;
        for (; query[pos] != 0; pos += query[pos] + 1)
            labels.Add(Encoding.ASCII.GetString(query, pos + 1, query[pos]));
        string name = string.Join('.', labels).ToLowerInvariant();
        // QTYPE is the big-endian 16-bit value right after the zero byte.
        int type = query[pos + 1] << 8 | query[pos + 2];
        byte[][] answers = records.TryGetValue((name, type), out var found) ? found.ToArray() : [];
        // Header and question of the query; flags: response, authoritative, recursion-desired copied.
        var reply = new List<byte>(query[..(pos + 5)]);
        // 0x84 sets QR and AA with opcode 0; the low bit of the query's byte 2 is RD, copied
        // unchanged.
        reply[2] = (byte)(0x84 | query[2] & 1);
        // RCODE 3 (NXDOMAIN) only when no record of any type has this name; a known name asked for
        // another type gets NOERROR with no answers.
        reply[3] = (byte)(records.Keys.Any(key => key.Name == name) ? 0 : 3);
        (reply[6], reply[7], reply[8], reply[9], reply[10], reply[11]) = (0, (byte)answers.Length, 0, 0, 0, 0);
        foreach (var data in answers)
            reply.AddRange([0xC0, 12, 0, (byte)type, 0, 1, 0, 0, 0, 60, (byte)(data.Length >> 8), (byte)data.Length, .. data]);
        return [.. reply];
    }
}

/// <summary>
/// The stand-in of stubs/outside-services (a project reference of the tests), started once in this process on a free
/// port of 127.0.0.1 and ended with it. Its content root is an empty folder, so it reads no appsettings.json of the program.
/// </summary>
public static class OutsideServices
{
    /// <summary>
    /// Lazy makes Start run once, on the first read of BaseAddress, even when several tests ask at
    /// the same time.
    /// </summary>
    private static readonly Lazy<string> baseAddress = new(Start);
    public static string BaseAddress => baseAddress.Value;

    private static string Start()
    {
        // Binding to port 0 lets the system choose a free port, which is read and released for the
        // service to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // An empty temp folder as content root leaves the service no configuration files to read;
        // Warning keeps its logs quiet.
        string[] args = ["--urls", url, "--contentRoot", Directory.CreateTempSubdirectory("outside-services-").FullName, "--Logging:LogLevel:Default", "Warning"];
        var entryPoint = Assembly.Load("outside-services").EntryPoint!;
        // Main blocks while the service runs, so it gets a background thread, which does not keep
        // the test process alive.
        new Thread(() => entryPoint.Invoke(null, [args])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        // The service is polled every 100 ms; any HTTP answer, even an error status, counts as up,
        // because GetAsync does not throw on a status code.
        for (var until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(100))
        {
            try
            {
                http.GetAsync(url).Wait();
                return url;
            }
            catch when (DateTime.Now < until)
            {
            }
        }
    }
}
