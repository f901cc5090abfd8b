using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Cryptography;
using qualetro.data;
using OtpNet;
using QRCoder;

namespace qualetro.Pages.user;

/// <summary>
/// The signed-in user's own account (the one behind the login that /Index put in the Name claim):
/// profile, password, FROM address, forwarding and two-factor authentication. The view posts
/// without an antiforgery token.
/// </summary>
[Authorize(Roles = "User")]
[IgnoreAntiforgeryToken]
public class AccountModel(ILogger<AccountModel> logger, IAccountList accountList, IAccountOptionsHandler accountOptionsHandler) : PageModel
{
    public Account Account { get; set; }
    public AccountOptions AccountOptions { get; set; }
    public List<string> EmailAddresses { get; set; } = [];
    // The view writes these strings straight into its checkboxes: "checked" ticks them.
    public string KeepCopies { get; set; } = "";
    public string TFAEnabled { get; set; } = "";

    /// <summary>
    /// Looks the account up by the login name in the Name claim, so every handler here acts on the
    /// caller's own account.
    /// </summary>
    private Account FindSignedInAccount() => accountList.FindAccountByEmailAddress(User.Identity.Name);

    public async Task OnGetAsync()
    {
        Account = FindSignedInAccount();
        AccountOptions = await accountOptionsHandler.GetAccountOptionsAsync(Account.Id);
        EmailAddresses = await accountList.GetAllEmailsForAccount(Account);
        KeepCopies = Account.KeepCopies ? "checked" : "";
        TFAEnabled = AccountOptions.TFAEnabled ? "checked" : "";
    }

    public async Task<JsonResult> OnPostUpdateAccountAsync(string? password, string? confirmPassword, string? firstName, string? lastName, string? mailFrom, string? keepCopies, string? forwardTo)
    {
        try
        {
            // Checked before anything is loaded or changed. Two absent fields compare equal and
            // pass, which through the empty-password rule below keeps the stored password.
            if (password != confirmPassword)
            {
                // The catch hands ex.Message back to the page, so this text is what the user
                // reads.
                throw new Exception("The password and its confirmation differ.");
            }
            Account account = FindSignedInAccount();
            // An empty password leaves the stored one as it is (UpdateAccountAsync).
            account.Password = password ?? "";
            account.FirstName = firstName ?? "";
            account.LastName = lastName ?? "";
            account.MailFrom = mailFrom ?? "";
            // An unticked checkbox sends nothing, a ticked one "on".
            account.KeepCopies = keepCopies == "on";
            account.ForwardTo = forwardTo ?? "";
            await accountList.UpdateAccountAsync(account);
            logger.LogInformation("Account {Name} updated by its user.", User.Identity.Name);
            return new JsonResult(new { success = true, message = "Account has been updated." });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating account {Name}.", User.Identity.Name);
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Turns two-factor authentication on with a new Base32 secret (the form /Index verifies) and
    /// answers the secret and a QR code of its otpauth URI as a PNG in base64.
    /// </summary>
    public async Task<JsonResult> OnGetEnable2FAAsync()
    {
        try
        {
            AccountOptions options = await accountOptionsHandler.GetAccountOptionsAsync(FindSignedInAccount().Id);
            options.TFAEnabled = true;
            // 20 random bytes (160 bits) encode to exactly 32 Base32 characters with no padding. A
            // new secret replaces any earlier one, so authenticators set up before stop matching.
            options.TFASecretKey = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            await accountOptionsHandler.SaveAccountOptionsAsync(options);
            // The name is escaped so characters such as '@' or ':' cannot break the issuer:account
            // label; the Base32 secret needs no escaping.
            string uri = $"otpauth://totp/qualetro:{Uri.EscapeDataString(User.Identity.Name)}?secret={options.TFASecretKey}&issuer=qualetro";
            // Error-correction level Q keeps the code readable with about a quarter of it damaged;
            // each module is drawn 10 pixels wide.
            byte[] png = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q)).GetGraphic(10);
            logger.LogInformation("Two-factor authentication enabled for {Name}.", User.Identity.Name);
            return new JsonResult(new { success = true, secretKey = options.TFASecretKey, qrCodeBase64 = Convert.ToBase64String(png) });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error enabling two-factor authentication for {Name}.", User.Identity.Name);
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    public async Task<JsonResult> OnGetDisable2FAAsync()
    {
        try
        {
            AccountOptions options = await accountOptionsHandler.GetAccountOptionsAsync(FindSignedInAccount().Id);
            options.TFAEnabled = false;
            // The secret and backup codes go with the flag, so turning it back on starts from a
            // fresh secret and no old backup code stays stored.
            options.TFASecretKey = string.Empty;
            options.TFACodes = [];
            await accountOptionsHandler.SaveAccountOptionsAsync(options);
            logger.LogInformation("Two-factor authentication disabled for {Name}.", User.Identity.Name);
            return new JsonResult(new { success = true, message = "Two-factor authentication has been disabled." });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error disabling two-factor authentication for {Name}.", User.Identity.Name);
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Replaces the account's backup codes with ten new ones; /Index removes each as it is used.
    /// </summary>
    public async Task<JsonResult> OnGetGenerateBackupCodesAsync()
    {
        try
        {
            AccountOptions options = await accountOptionsHandler.GetAccountOptionsAsync(FindSignedInAccount().Id);
            // Each code is 10 lowercase hex characters (40 bits from a cryptographic generator).
            // The list is replaced whole, so earlier codes are dropped.
            options.TFACodes = [.. Enumerable.Range(0, 10).Select(_ => RandomNumberGenerator.GetHexString(10, true))];
            await accountOptionsHandler.SaveAccountOptionsAsync(options);
            logger.LogInformation("Backup codes generated for {Name}.", User.Identity.Name);
            return new JsonResult(new { success = true, codes = options.TFACodes });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error generating backup codes for {Name}.", User.Identity.Name);
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }
}
