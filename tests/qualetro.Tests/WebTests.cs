/*
 * Signs in through the running program's web pages, using a separate cookie-keeping HttpClient for
 * each visitor, and checks redirects, page contents and JSON replies. The Site fixture starts one
 * program for the whole class. It stores a random TOTP secret and one backup code for the admin
 * and adds two accounts on example.com. Each user test therefore works on its own account. Browser
 * turns off automatic redirects so that AssertRedirect can check where a response points, and
 * SignInAsync posts the same three form fields to either sign-in page.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using OtpNet;
using qualetro.data;
using qualetro.utils;

namespace qualetro.Tests;

/// <summary>
/// The web site of the running program over HTTP: admin and user sign-in, the dashboard, help pages and the
/// user's account page. One program serves every test: the admin has two-factor on with a backup code, and
/// each user test has its own account.
/// </summary>
public class WebTests(WebTests.Site site) : IClassFixture<WebTests.Site>
{
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// The secret is 20 random bytes in Base32, and the same string is stored in the settings
        /// and used by Totp.
        /// </summary>
        public string AdminSecret { get; } = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        public ProgramHost Host { get; }

        public Site()
        {
            // The callback stores two-factor settings and accounts before the program starts
            // serving.
            Host = new ProgramHost(conn =>
            {
                var tfaOptions = new TFAOptions(NullLogger<ITFAOptions>.Instance, conn) { Enabled = true, SecretKey = AdminSecret, Codes = ["admin-backup-1"] };
                tfaOptions.UpdateAsync().Wait();
                var accountList = ProgramHost.Accounts(ProgramHost.Config(conn), "example.com");
                accountList.AddAccountAsync(new Account { Logins = ["alice"], Password = "alice-Pw1", FirstName = "Alice" }).Wait();
                accountList.AddAccountAsync(new Account { Logins = ["bob"], Password = "bob-Pw1", FirstName = "Bob" }).Wait();
            });
        }

        public void Dispose() => Host.Dispose();
    }

    /// <summary>
    /// Each call creates a new cookie jar, so a fresh Browser() is always a signed-out visitor.
    /// </summary>
    private HttpClient Browser() => new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
    {
        BaseAddress = new Uri($"http://127.0.0.1:{site.Host.Http}")
    };

    private static Task<HttpResponseMessage> PostAsync(HttpClient browser, string path, params string[] fields) =>
        browser.PostAsync(path, new FormUrlEncodedContent(fields.Chunk(2).Select(f => KeyValuePair.Create(f[0], f[1]))));

    private static Task<HttpResponseMessage> SignInAsync(HttpClient browser, string page, string user, string password, string code = "") =>
        PostAsync(browser, page, "UserName", user, "Password", password, "TwoFactorCode", code);

    private static void AssertRedirect(string path, HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Location may be relative, so it is resolved against a placeholder base to get just the
        // path for comparison.
        Assert.Equal(path, new Uri(new Uri("http://host"), response.Headers.Location!).AbsolutePath);
    }

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Computes the current code from the same secret the server holds.
    /// </summary>
    private static string Totp(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    private async Task<int> SmtpConnectionsShownAsync(HttpClient browser) =>
        int.Parse(Regex.Match(await browser.GetStringAsync("/auth/Index"), "id=\"conn-Smtp-total\">(\\d+)<").Groups[1].Value);

    [Fact]
    public async Task AnonymousIsSentToIndexAndAdminSignsInWithPasswordAndTotpToDashboardAndHelp()
    {
        using var browser = Browser();
        // An anonymous visitor asking for an admin page is redirected to /Index.
        AssertRedirect("/Index", await browser.GetAsync("/auth/Index"));
        Assert.Contains("Invalid username or password.", await (await SignInAsync(browser, "/AdminLogin", "admin", "wrong")).Content.ReadAsStringAsync());
        // The right password with a bad code still fails, which shows the second factor is
        // checked.
        Assert.Contains("Invalid authenticator code.", await (await SignInAsync(browser, "/AdminLogin", "admin", "admin", "not-a-code")).Content.ReadAsStringAsync());

        AssertRedirect("/auth", await SignInAsync(browser, "/AdminLogin", "admin", "admin", Totp(site.AdminSecret)));
        Assert.Contains(StringUtils.GetVersionNumber(), await browser.GetStringAsync("/auth/Index"));
        int smtpConnections = await SmtpConnectionsShownAsync(browser);
        using (var smtp = new LineClient(site.Host.Smtp))
        {
            Assert.StartsWith("220 ", smtp.ReadLine());
            smtp.Ask("QUIT");
        }
        // Opening and closing one SMTP session is expected to raise the dashboard's total by
        // exactly one.
        Assert.Equal(smtpConnections + 1, await SmtpConnectionsShownAsync(browser));
        foreach (var help in new[] { "IndexHelp", "ServicesHelp", "DeliveryQueueHelp", "AutoLockoutHelp", "AutoLockoutDbHelp", "AbuseIPDbHelp" })
            Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/auth/help/" + help)).StatusCode);
        // The account page is a user's, not the admin's.
        AssertRedirect("/Index", await browser.GetAsync("/user/Account"));
    }

    [Fact]
    public async Task AdminBackupCodeSignsInOnceOnly()
    {
        // Each attempt uses a fresh Browser, so the second one starts signed out and fails only
        // because the first attempt spent the code.
        AssertRedirect("/auth", await SignInAsync(Browser(), "/AdminLogin", "admin", "admin", "admin-backup-1"));
        Assert.Contains("Invalid authenticator code.", await (await SignInAsync(Browser(), "/AdminLogin", "admin", "admin", "admin-backup-1")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UserReachesOwnAccountNotAdminPagesAndChangesNameAndPassword()
    {
        using var browser = Browser();
        // A user signs in on /Index and lands on their own account page.
        AssertRedirect("/user/Account", await SignInAsync(browser, "/Index", "alice@example.com", "alice-Pw1"));
        string page = await browser.GetStringAsync("/user/Account");
        Assert.Contains("value=\"Alice\"", page);
        Assert.Contains("<option value=\"alice@example.com\"", page);
        // A user asking for an admin page is sent back to /Index.
        AssertRedirect("/Index", await browser.GetAsync("/auth/Services"));

        // A password and confirmation that differ are refused with success false.
        var mismatch = await JsonAsync(await PostAsync(browser, "/user/Account?handler=UpdateAccount", "Password", "new-Pw2", "ConfirmPassword", "other", "FirstName", "Alicia"));
        Assert.False(mismatch.GetProperty("success").GetBoolean());
        var updated = await JsonAsync(await PostAsync(browser, "/user/Account?handler=UpdateAccount",
            "Password", "alice-Pw2", "ConfirmPassword", "alice-Pw2", "FirstName", "Alicia", "LastName", "Smith", "MailFrom", "alice@example.com", "ForwardTo", ""));
        Assert.True(updated.GetProperty("success").GetBoolean());

        using var next = Browser();
        // After the update, a new visitor is refused with the old password and accepted with the
        // new one.
        Assert.Contains("Invalid username or password.", await (await SignInAsync(next, "/Index", "alice@example.com", "alice-Pw1")).Content.ReadAsStringAsync());
        AssertRedirect("/user/Account", await SignInAsync(next, "/Index", "alice@example.com", "alice-Pw2"));
        Assert.Contains("value=\"Alicia\"", await next.GetStringAsync("/user/Account"));
    }

    [Fact]
    public async Task UserTwoFactorNeedsTotpOfEnabledSecretAndBackupCodesWorkOnce()
    {
        using var browser = Browser();
        AssertRedirect("/user/Account", await SignInAsync(browser, "/Index", "bob@example.com", "bob-Pw1"));
        // Enable2FA returns the new secret and a QR code; the first four bytes of the image are
        // checked against the PNG file signature.
        var enabled = await JsonAsync(await browser.GetAsync("/user/Account?handler=Enable2FA"));
        string secret = enabled.GetProperty("secretKey").GetString()!;
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(enabled.GetProperty("qrCodeBase64").GetString()!)[..4]);
        Assert.Contains("name=\"SsEnable\" checked>", await browser.GetStringAsync("/user/Account"));

        // Once two-factor is on, the password alone is no longer enough.
        Assert.Contains("Authenticator code is required.", await (await SignInAsync(Browser(), "/Index", "bob@example.com", "bob-Pw1")).Content.ReadAsStringAsync());
        AssertRedirect("/user/Account", await SignInAsync(Browser(), "/Index", "bob@example.com", "bob-Pw1", Totp(secret)));

        // Backup codes are generated in the signed-in session, and the first one is used.
        string code = (await JsonAsync(await browser.GetAsync("/user/Account?handler=GenerateBackupCodes"))).GetProperty("codes")[0].GetString()!;
        AssertRedirect("/user/Account", await SignInAsync(Browser(), "/Index", "bob@example.com", "bob-Pw1", code));
        // The same backup code fails on its second use.
        Assert.Contains("Invalid authenticator code.", await (await SignInAsync(Browser(), "/Index", "bob@example.com", "bob-Pw1", code)).Content.ReadAsStringAsync());

        Assert.True((await JsonAsync(await browser.GetAsync("/user/Account?handler=Disable2FA"))).GetProperty("success").GetBoolean());
        // After Disable2FA, the password alone signs in again.
        AssertRedirect("/user/Account", await SignInAsync(Browser(), "/Index", "bob@example.com", "bob-Pw1"));
    }
}
