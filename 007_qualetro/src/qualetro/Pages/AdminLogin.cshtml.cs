/*
 * Runs the admin sign-in page. A GET shows the form, or sends an already signed-in user to
 * /auth/Index. A POST first checks the username and password, then, if two-factor is enabled and a
 * secret key is set, requires a code that is either a backup code known to the API interface or a
 * valid TOTP for that key. On success it issues a persistent cookie carrying the user name and an
 * Admin role. Every path that re-renders the page recomputes UseTFA from the options.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using qualetro.services;
using qualetro.data;
using qualetro.models;
using OtpNet;
using qualetro.utils;

namespace qualetro.Pages;

[IgnoreAntiforgeryToken]
public class AdminLoginModel(ILogger<IndexModel> logger, ILoginOptions loginOptions, IAuthentication authentication, ITFAOptions tfaOptions, QualetroApiInterface apiInterface) : PageModel
{
    /// <summary>
    /// Each dependency is null-checked at construction and throws if missing, so the page cannot be
    /// built without all five.
    /// </summary>
    private readonly ILogger<IndexModel> logger = logger ?? throw new System.Exception("Logger must be specified");
    private readonly IAuthentication authentication = authentication ?? throw new System.Exception("Authentication must be specified");
    private readonly ILoginOptions loginOptions = loginOptions ?? throw new System.Exception("LoginOptions must be specified");
    private readonly QualetroApiInterface apiInterface = apiInterface ?? throw new System.Exception("QualetroApiInterface must be specified");
    private readonly ITFAOptions tfaOptions = tfaOptions ?? throw new System.Exception("TFAOptions must be specified");

    /// <summary>
    /// The Required attributes feed ModelState, so a missing username or password sends OnPostAsync
    /// to its invalid-model branch.
    /// </summary>
    [BindProperty]
    [Required(ErrorMessage = "Username is required")]
    public string? UserName { get; set; }

    [BindProperty]
    [Required(ErrorMessage = "Password is required")]
    public string? Password { get; set; }

    /// <summary>
    /// Read only when two-factor is configured; the value may be a backup code or a TOTP.
    /// </summary>
    [BindProperty]
    public string? TwoFactorCode { get; set; }
    /// <summary>
    /// Stays null on GET; OnPostAsync sets it before re-rendering the page with an error.
    /// </summary>
    public string? ErrorMessage { get; set; }

    // Controls TFA visibility from the backend.
    [BindProperty]
    public bool UseTFA { get; set; }

    /// <summary>
    /// The code field's visibility comes from the options, not from the request.
    /// </summary>
    public ActionResult OnGet()
    {
        // Set UseTFA based on the TFA settings.
        UseTFA = tfaOptions.Enabled && !string.IsNullOrEmpty(tfaOptions.SecretKey);

        if (User.Identity != null && User.Identity.IsAuthenticated) 
        {
            return RedirectToPage("/auth/Index");
        }
        return Page();
    }
    
    /// <summary>
    /// Flow: model validation, empty check, credential check, optional second factor, then cookie
    /// sign-in and a redirect. Each failure re-renders the page with an ErrorMessage.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        if (ModelState.IsValid)
        {
            // Extra check: Ensure that username and password are not empty.
            if (string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = "Username and password cannot be empty.";
                UseTFA = tfaOptions.Enabled && !string.IsNullOrEmpty(tfaOptions.SecretKey);
                return Page();
            }

            logger?.LogInformation("User attempted login with username: {UserName}", UserName);
            
            // Credentials are checked before any second factor, so a wrong password never reaches
            // the code check.
            if (authentication.IsAdminAuthenticated(new UserLogin { UserName = UserName, Password = Password }))
            {
                if (tfaOptions.Enabled && !string.IsNullOrEmpty(tfaOptions.SecretKey))
                {
                    // The configured secret is Base32 text and is decoded to raw key bytes here.
                    var totp = new Totp(Base32Encoding.ToBytes(tfaOptions.SecretKey));

                    if (string.IsNullOrEmpty(TwoFactorCode))
                    {
                        ErrorMessage = "Authenticator code is required.";
                        UseTFA = tfaOptions.Enabled && !string.IsNullOrEmpty(tfaOptions.SecretKey);
                        return Page();
                    }
                    // A matching backup code is checked first; when one is found, TOTP
                    // verification is skipped entirely.
                    if (await apiInterface.BackupCodeFoundAsync(TwoFactorCode))
                    {
                        logger?.LogInformation("User {UserName} used a backup code for 2FA.", UserName);
                    }
                    else
                    {
                        // Verify the TOTP code using the recommended verification window.
                        if (!totp.VerifyTotp(TwoFactorCode, out _, VerificationWindow.RfcSpecifiedNetworkDelay))
                        {
                            ErrorMessage = "Invalid authenticator code.";
                            logger?.LogWarning("2FA failed for user: {UserName}", UserName);
                            UseTFA = tfaOptions.Enabled && !string.IsNullOrEmpty(tfaOptions.SecretKey);
                            return Page();
                        }
                    }
                }

                // Proceed with authentication.
                var claims = new List<Claim>
                {
                    new Claim(ClaimTypes.Name, UserName),
                    new Claim(ClaimTypes.Role, "Admin")
                };

                // The identity's scheme matches the scheme passed to SignInAsync below.
                var claimsIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
                // A persistent cookie survives browser restarts. For example, a LoginExpiryDays of
                // 7 sets expiry seven days from now.
                var authProperties = new AuthenticationProperties
                {
                    IsPersistent = true,
                    ExpiresUtc = DateTimeOffset.UtcNow.AddDays(loginOptions.LoginExpiryDays)
                };

                await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
                    new ClaimsPrincipal(claimsIdentity), authProperties);

                logger?.LogInformation("User {UserName} authenticated successfully.", UserName);
                return RedirectToPage("/auth/Index");
            }
            else
            {
                ErrorMessage = "Invalid username or password.";
                logger?.LogWarning("Authentication failed for user: {UserName}", UserName);
            }
        }
        else
        {
            ErrorMessage = "Please fill in all required fields.";
        }
        // Reached after invalid model state or bad credentials. UseTFA is recomputed because the
        // bound form value would otherwise replace the configured setting.
        UseTFA = tfaOptions.Enabled && !string.IsNullOrEmpty(tfaOptions.SecretKey);
        return Page();
    }
}
