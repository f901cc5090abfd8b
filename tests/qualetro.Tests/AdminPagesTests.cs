/*
 * Drives the running program end to end through its admin pages over HTTP. The tests cover the
 * Services page with bindings and restart, DKIM keys that then sign queued mail, the delivery
 * queue page, the live log hub and log files, and the lockout settings with the list of locked-out
 * addresses. Each test signs in with its own HttpClient and cookie jar, fetches a page for its
 * antiforgery token where the handler needs one, and checks the JSON success flag of each action.
 * Most tests share the Site fixture's host, and the lockout test builds its own.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using qualetro.data;

namespace qualetro.Tests;

/// <summary>
/// The admin pages of the running program over HTTP, signed in as admin. One program serves most tests: the domain
/// example.com with the account carol, relaying for authenticated users and delivery off, so queued mail stays queued.
/// The lockout test has a program of its own, as it locks out 127.0.0.1 and restarts the program.
/// </summary>
public class AdminPagesTests(AdminPagesTests.Site site) : IClassFixture<AdminPagesTests.Site>
{
    public sealed class Site : IDisposable
    {
        public ProgramHost Host { get; } = new(conn =>
        {
            var accountList = ProgramHost.Accounts(ProgramHost.Config(conn), "example.com");
            accountList.AddAccountAsync(new Account { Logins = ["carol"], Password = "s3cret-Pw" }).Wait();
            new SqliteCommand("UPDATE Options SET AllowRelay=1, DeliveryQueuePageSize=1; UPDATE delivery SET Enable=0; " +
                "INSERT INTO deliveryqueue (Created, NextAttemptTime, FromAddress, TargetDomain) VALUES ('2000-01-01', '2000-01-01', 'older@example.com', 'older.test')", conn).ExecuteNonQuery();
        });

        public void Dispose() => Host.Dispose();
    }

    private static HttpClient SignIn(ProgramHost host, CookieContainer? cookies = null)
    {
        var browser = new HttpClient(new HttpClientHandler { CookieContainer = cookies ?? new CookieContainer(), AllowAutoRedirect = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{host.Http}")
        };
        // Redirects are off so the sign-in answer itself can be checked. A 302 means the admin
        // credentials were accepted and the auth cookie is now in the jar.
        Assert.Equal(HttpStatusCode.Redirect, browser.PostAsync("/AdminLogin", Form("UserName", "admin", "Password", "admin")).Result.StatusCode);
        return browser;
    }

    /// <summary>
    /// Pairs alternating names and values, so Form("a", "1", "b", "2") posts a=1&amp;b=2.
    /// </summary>
    private static FormUrlEncodedContent Form(params string[] fields) => new(fields.Chunk(2).Select(f => KeyValuePair.Create(f[0], f[1])));

    private static Task<HttpResponseMessage> PostJsonAsync(HttpClient browser, string path, object body) =>
        browser.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));

    /// <summary>
    /// Awaits the response and parses its body as JSON whatever the status code.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(Task<HttpResponseMessage> response) =>
        JsonDocument.Parse(await (await response).Content.ReadAsStringAsync()).RootElement;

    private static async Task AssertSuccessAsync(Task<HttpResponseMessage> response)
    {
        var json = await JsonAsync(response);
        // The JSON text goes into the failure message, so a false flag shows the server's message.
        Assert.True(json.GetProperty("success").GetBoolean(), json.ToString());
    }

    /// <summary>
    /// Pulls the hidden antiforgery token out of a page's form.
    /// </summary>
    private static string Token(string html) => Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task ServicesPageAddsAnSmtpBindingThatGreetsWithTheSavedGreetingAfterRestart()
    {
        using var browser = SignIn(site.Host);
        int port = ProgramHost.FreePort();
        string token = Token(await browser.GetStringAsync("/auth/Services"));
        // Without the token the post is refused with 400, so this form handler enforces
        // antiforgery, unlike the JSON handlers.
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.PostAsync("/auth/Services?Handler=AddBinding", Form("serviceType", "smtp", "ipAddress", "127.0.0.1", "port", port.ToString()))).StatusCode);
        await AssertSuccessAsync(browser.PostAsync("/auth/Services?Handler=UpdateService", Form("__RequestVerificationToken", token, "serviceType", "smtp", "enable", "on", "greeting", "Admin pages ready", "limit", "0")));
        await AssertSuccessAsync(browser.PostAsync("/auth/Services?Handler=AddBinding", Form("__RequestVerificationToken", token, "serviceType", "smtp", "ipAddress", "127.0.0.1", "port", port.ToString())));
        Assert.Contains($">{port}</td>", await browser.GetStringAsync("/auth/Services"));
        // The new binding is saved but not yet listening, so connecting fails until the restart.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));

        await AssertSuccessAsync(browser.GetAsync("/auth/Services?Handler=RestartServer"));
        // Waits for both the new port and the default SMTP port, because the restart reopens the
        // listeners and other tests use the default one.
        site.Host.WaitForPort(port);
        site.Host.WaitForPort(site.Host.Smtp);
        using var smtp = new LineClient(port);
        // The greeting saved before the restart is the one the new listener sends.
        Assert.Matches("^220 .* Admin pages ready$", smtp.ReadLine());
    }

    [Fact]
    public async Task DkimKeyMadeOnThePageSignsQueuedMailThatTheDeliveryQueuePageShowsReschedulesAndDeletes()
    {
        using var browser = SignIn(site.Host);
        string token = Token(await browser.GetStringAsync("/auth/Dkim?domain=example.com"));
        var generated = await JsonAsync(browser.PostAsync("/auth/Dkim?Handler=GenerateDkim", Form("__RequestVerificationToken", token, "Domain", "example.com", "Selector", "pages", "keyLength", "2048")));
        string privateKey = generated.GetProperty("dkimResult").GetProperty("privateKey").GetString();
        string publicKey = generated.GetProperty("publicKey").GetString();
        await AssertSuccessAsync(browser.PostAsync("/auth/Dkim?Handler=UpdateDKIM", Form("__RequestVerificationToken", token, "SelectedDomain", "example.com",
            "DkimEnable", "on", "DkimRecord.Selector", "pages", "DkimRecord.PrivateKey", privateKey)));
        // Publishes the generated public key in the test DNS so that TestDomainKeys and
        // DisplayDkimRecord can find it.
        TestDns.AddTxt("pages._domainkey.example.com", publicKey);
        await AssertSuccessAsync(browser.PostAsync("/auth/Dkim?Handler=TestDomainKeys", Form("__RequestVerificationToken", token, "selectedDomain", "example.com",
            "dkimSelector", "pages", "privateKey", privateKey)));
        Assert.Equal(publicKey, (await JsonAsync(browser.GetAsync("/auth/Dkim?Handler=DisplayDkimRecord&domain=example.com&selector=pages"))).GetProperty("dkimRecord").GetString());

        // The message is queued after the 250, before the next command is read, so it is there once QUIT is answered.
        Assert.StartsWith("250", site.Host.SendMail("carol@example.com", "friend@remote.test",
            "From: carol@example.com\r\nTo: friend@remote.test\r\nSubject: Queued for the admin\r\n\r\nHello friend\r\n", "s3cret-Pw"));
        // With delivery off, the queued message stays as one file in the outbox, where its
        // signature header can be read.
        string file = Assert.Single(Directory.GetFiles(Path.Combine(site.Host.Folder, "data", "outbox")));
        Assert.Contains("DKIM-Signature: v=1; a=rsa-sha256; d=example.com; s=pages;", File.ReadAllText(file));

        // With page size 1 and newest first, page 1 holds the new message and page 2 the seeded
        // item from 2000.
        const string queuePage = "/auth/DeliveryQueue?Handler=RetrieveDeliveryQueue&page=1&sortColumn=created&sortDirection=desc";
        var record = Assert.Single((await JsonAsync(browser.GetAsync(queuePage))).GetProperty("pageRecords").EnumerateArray());
        string recNo = record.GetProperty("recNo").ToString();
        Assert.Equal(("carol@example.com", "remote.test"), (record.GetProperty("from").GetString(), record.GetProperty("targetDomain").GetString()));
        Assert.Equal("Queued for the admin", (await JsonAsync(browser.GetAsync($"/auth/DeliveryQueue?Handler=ViewItem&recNo={recNo}"))).GetProperty("subject").GetString());
        var secondPage = await JsonAsync(browser.GetAsync(queuePage.Replace("page=1", "page=2")));
        Assert.Equal((2, "older@example.com"), (secondPage.GetProperty("currentPage").GetInt32(), secondPage.GetProperty("pageRecords")[0].GetProperty("from").GetString()));

        // The page sends record numbers as strings and the date as ISO UTC.
        await AssertSuccessAsync(PostJsonAsync(browser, "/auth/DeliveryQueue?Handler=UpdateDate", new { recNo, newDate = "2030-01-02T03:04:00.000Z" }));
        record = (await JsonAsync(browser.GetAsync(queuePage))).GetProperty("pageRecords")[0];
        // The expected text is the posted UTC instant parsed to local time and formatted.
        Assert.Equal(DateTime.Parse("2030-01-02T03:04:00.000Z").ToString("yyyy-MM-dd HH:mm:ss"), record.GetProperty("fNextAttemptTime").GetString());

        await AssertSuccessAsync(PostJsonAsync(browser, "/auth/DeliveryQueue?Handler=DeleteSelected", new { recNos = new[] { recNo } }));
        // Only the seeded item is left, and deleting the queue row also removed its message file.
        Assert.Equal(1, (await JsonAsync(browser.GetAsync(queuePage))).GetProperty("totalRecords").GetInt32());
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task LiveLogReceivesTheLineThatPreviousLogsLogsAndThenShowsInTodaysFile()
    {
        var cookies = new CookieContainer();
        using var browser = SignIn(site.Host, cookies);
        var logEvent = new TaskCompletionSource<JsonElement>();
        // The hub connection reuses the signed-in cookies, so it is authorized like the browser.
        await using var hub = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{site.Host.Http}/messageHub", o => o.Cookies = cookies).Build();
        hub.On<JsonElement>("LogEvent", e =>
        {
            // Other log lines also reach the hub, and only the line PreviousLogs writes on GET
            // completes the task.
            if (e.GetProperty("message").GetString() == "PreviousLogsModel OnGet called") logEvent.TrySetResult(e);
        });
        await hub.StartAsync();

        string page = await browser.GetStringAsync("/auth/PreviousLogs");
        // Waits at most 20 seconds for that line to arrive over the hub.
        Assert.Equal("Information", (await logEvent.Task.WaitAsync(TimeSpan.FromSeconds(20))).GetProperty("level").GetString());
        // Today's file is named by today's local date in the host's logs folder.
        string today = Path.Combine(site.Host.Folder, "logs", $"qualetro-{DateTime.Now:yyyyMMdd}.log");
        Assert.Contains($"data-file=\"{today}\"", page);
        Assert.Contains("PreviousLogsModel OnGet called", await browser.GetStringAsync("/auth/PreviousLogs?Handler=LogContent&fileName=" + Uri.EscapeDataString(today)));
    }

    [Fact]
    public async Task LockoutSettingsFromTheirPageLockAnAddressThatAutoLockoutDbListsAfterRestartAndDeletes()
    {
        using var host = new ProgramHost(conn => new SqliteCommand("UPDATE Options SET AutoLockoutPageSize=1; " +
            "INSERT INTO autolockout (IPAddress, FirstOffense, OffenseCount, LockedOut, LockExpires) VALUES ('192.0.2.7', '2000-01-01', 9, 1, '2999-01-01')", conn).ExecuteNonQuery());
        using (var browser = SignIn(host))
        {
            string token = Token(await browser.GetStringAsync("/auth/AutoLockout"));
            // Sets the error count to 2 so that the two failed AUTH attempts below lock out
            // 127.0.0.1.
            await AssertSuccessAsync(browser.PostAsync("/auth/AutoLockout?Handler=UpdateSettings", Form("__RequestVerificationToken", token,
                "AutoLockoutEnabled", "on", "ErrorCount", "2", "TimePeriod", "10", "lockoutFor", "3")));
            // This settings form is posted without a token and is still expected to succeed.
            await AssertSuccessAsync(browser.PostAsync("/auth/AbuseIPDb?Handler=UpdateSettings", Form("Key", "abuse-key", "UpdateFrequency", "4", "MinConfidenceScore", "60")));
        }
        using (var smtp = new LineClient(host.Smtp))
        {
            smtp.ReadLine();
            smtp.Send("EHLO client.test");
            smtp.ReadUntil("250 ");
            // Each failed AUTH PLAIN is answered 535, and the second one reaches the error count
            // of 2.
            Assert.StartsWith("535", smtp.Ask("AUTH PLAIN " + Base64("\0nobody@example.com\0wrong")));
            Assert.StartsWith("535", smtp.Ask("AUTH PLAIN " + Base64("\0nobody@example.com\0wrong")));
        }
        // The saved settings and the new lock are then checked after a stop and start of the
        // program.
        host.Stop();
        host.Start();

        using var admin = SignIn(host);
        string lockoutPage = await admin.GetStringAsync("/auth/AutoLockout");
        Assert.All(new[] { "name=\"AutoLockoutEnabled\" checked>", "name=\"ErrorCount\" value=\"2\"", "name=\"TimePeriod\" value=\"10\"", "name=\"lockoutFor\" value=\"3\"" },
            field => Assert.Contains(field, lockoutPage));
        string abuseIpDbPage = await admin.GetStringAsync("/auth/AbuseIPDb");
        Assert.All(new[] { "name=\"AbEnable\" >", "name=\"Key\" value=\"abuse-key\"", "name=\"UpdateFrequency\" value=\"4\"", "name=\"MinConfidenceScore\" value=\"60\"" },
            field => Assert.Contains(field, abuseIpDbPage));

        const string lockedPage = "/auth/AutoLockoutDb?Handler=RetrieveAutoLockoutRecords&page=1&sortColumn=lockExpires&sortDirection=asc";
        var locked = Assert.Single((await JsonAsync(admin.GetAsync(lockedPage))).GetProperty("pageRecords").EnumerateArray());
        Assert.Equal("127.0.0.1", locked.GetProperty("ipAddress").GetString());
        Assert.Equal("192.0.2.7", (await JsonAsync(admin.GetAsync(lockedPage.Replace("page=1", "page=2")))).GetProperty("pageRecords")[0].GetProperty("ipAddress").GetString());
        // While the address is locked out, a new connection is greeted with 500 instead of 220.
        using (var smtp = new LineClient(host.Smtp))
            Assert.StartsWith("500 ", smtp.ReadLine());

        await AssertSuccessAsync(PostJsonAsync(admin, "/auth/AutoLockoutDb?Handler=DeleteIpAddresses", new { recNos = new[] { locked.GetProperty("recNo").ToString() } }));
        Assert.Equal(1, (await JsonAsync(admin.GetAsync(lockedPage))).GetProperty("totalRecords").GetInt32());
        using (var smtp = new LineClient(host.Smtp))
            Assert.StartsWith("220 ", smtp.ReadLine());
    }
}
