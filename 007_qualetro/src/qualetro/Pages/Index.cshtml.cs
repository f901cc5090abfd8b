/*
 * Signs users in with a cookie. OnPostAsync first checks the required fields, then checks the
 * password through IAuthentication. It then loads the account options and, when two-factor
 * authentication is set up, accepts either a single-use backup code or a TOTP code. After that it
 * issues a persistent cookie with Name and Role claims whose lifetime comes from the options, and
 * redirects to the account page. Every failure shows the same page again with ErrorMessage set.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using qualetro.data;
using qualetro.models;
using OtpNet;

namespace qualetro.Pages;

/// <summary>
/// The user sign-in page (the cookie LoginPath). Antiforgery validation is switched off, as on
/// AdminLogin.
/// </summary>
[IgnoreAntiforgeryToken]
public class IndexModel(ILogger<IndexModel> logger, IAuthentication authentication, IAccountOptionsHandler accountOptionsHandler) : PageModel
{
    [BindProperty]
    [Required(ErrorMessage = "Username is required")]
    public string? UserName { get; set; }

    [BindProperty]
    [Required(ErrorMessage = "Password is required")]
    public string? Password { get; set; }

    /// <summary>
    /// Optional on the form; it is only checked when the account has two-factor authentication set
    /// up.
    /// </summary>
    [BindProperty]
    public string? TwoFactorCode { get; set; }
    public string? ErrorMessage { get; set; }

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // The Required attributes on UserName and Password are what make this false.
        if (!ModelState.IsValid)
        {
            ErrorMessage = "Please fill in all required fields.";
            return Page();
        }

        logger.LogInformation("User attempted login with username: {UserName}", UserName);
        // null means either an unknown user or a wrong password; both get the same message.
        Account? account = authentication.IsUserAuthenticated(new UserLogin { UserName = UserName, Password = Password });
        if (account == null)
        {
            ErrorMessage = "Invalid username or password.";
            logger.LogWarning("Authentication failed for user: {UserName}", UserName);
            return Page();
        }

        AccountOptions accountOptions = await accountOptionsHandler.GetAccountOptionsAsync(account.Id);
        // Two-factor authentication is enforced only when it is on and a secret is stored;
        // otherwise any code that was sent is ignored.
        if (accountOptions.TFAEnabled && !string.IsNullOrEmpty(accountOptions.TFASecretKey))
        {
            if (string.IsNullOrEmpty(TwoFactorCode))
            {
                ErrorMessage = "Authenticator code is required.";
                return Page();
            }
            // A backup code is single-use: it is removed from the account's codes once used.
            if (accountOptions.TFACodes.Remove(TwoFactorCode))
            {
                // The account options are saved so the used backup code cannot be used again.
                await accountOptionsHandler.SaveAccountOptionsAsync(accountOptions);
                logger.LogInformation("User {UserName} used a backup code for 2FA.", UserName);
            }
            else if (!new Totp(Base32Encoding.ToBytes(accountOptions.TFASecretKey)).VerifyTotp(TwoFactorCode, out _, VerificationWindow.RfcSpecifiedNetworkDelay))
            {
                // Reached when the code is neither a stored backup code nor a valid TOTP for the
                // Base32 secret within the RFC network-delay window.
                ErrorMessage = "Invalid authenticator code.";
                logger.LogWarning("2FA failed for user: {UserName}", UserName);
                return Page();
            }
        }

        // The claims carry the typed user name and the fixed role "User"; no account id is stored.
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.Name, UserName),
            new Claim(ClaimTypes.Role, "User")
        };
        // The cookie outlives the browser session. With LoginExpiryDays set to 30 it expires 30
        // days from now.
        var authProperties = new AuthenticationProperties
        {
            IsPersistent = true,
            ExpiresUtc = DateTimeOffset.UtcNow.AddDays(accountOptions.LoginExpiryDays)
        };
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)), authProperties);

        logger.LogInformation("User {UserName} authenticated successfully.", UserName);
        return RedirectToPage("/user/Account");
    }
}
