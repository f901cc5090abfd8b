/*
 * Serves an admin-only page for viewing and editing the DKIM settings of mail domains, with every
 * data call going through the injected API interface. OnGetAsync fills the domain list and loads
 * the stored record for one domain. The remaining handlers answer client-side requests with JSON:
 * update, key test, key generation and DNS lookup. The update handler copies the bound
 * SelectedDomain and checkbox value into the bound DkimRecord before sending it on. Exceptions
 * inside each handler's try block are caught and returned as success false with the message.
 */
using System.Text.RegularExpressions;
using qualetro.data;
using qualetro.models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace qualetro.Pages.auth
{
    /// <summary>
    /// The role check covers the page as a whole, so users outside the Admin role reach none of the
    /// handlers below.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class DkimModel : PageModel
    {
        private readonly ILogger<DkimModel> _logger;
        private readonly QualetroApiInterface _qualetroApiInterface;

        public DkimModel(ILogger<DkimModel> logger, QualetroApiInterface qualetroApiInterface)
        {
            _logger = logger;
            _qualetroApiInterface = qualetroApiInterface;
            // Only OnGetAsync fills Domains, so it starts as an empty list and is never null
            // during rendering.
            Domains = new List<string>();
        }

        /// <summary>
        /// SupportsGet lets this bind from the query string on GET as well as from the form on
        /// POST, and OnPostUpdateDKIMAsync depends on the posted value.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SelectedDomain { get; set; }

        public List<string> Domains { get; set; }

        [BindProperty]
        public DKIM DkimRecord { get; set; } = default!;

        /// <summary>
        /// This holds "checked" or "" when the page renders, but on POST it receives the raw value
        /// the checkbox posts, which OnPostUpdateDKIMAsync compares with "on".
        /// </summary>
        [BindProperty]
        public string DkimEnable { get; set; } = default!;

        // OnGet method that accepts the domain from the query parameters
        public async Task OnGetAsync(string? domain)
        {
            // Fetch domains from the backend
            Domains = await _qualetroApiInterface.GetAllDomainsAsync();

            // Set the selected domain
            SelectedDomain = domain ?? (Domains.Count > 0 ? Domains[0] : null);

            // With no domain argument and an empty domain list, SelectedDomain is null, so no
            // record is fetched and DkimRecord stays unset.
            if (!string.IsNullOrEmpty(SelectedDomain))
            {
                DkimRecord = await _qualetroApiInterface.GetDkimRecordAsync(SelectedDomain);
                // A stored record with Enable true renders the checkbox with the "checked"
                // attribute, and false renders it unchecked.
                DkimEnable = DkimRecord.Enable ? "checked" : ""; // Set the enable checkbox
            }
        }

        public async Task<IActionResult> OnPostUpdateDKIMAsync()
        {
            // log the request
            _logger.LogInformation("OnPostUpdateDKIMAsync called for domain: {Domain}", SelectedDomain);
            try
            {
                // These checks throw inside the try block, so the client gets the message as a
                // JSON error instead of a failed request.
                if (string.IsNullOrEmpty(SelectedDomain))
                {
                    throw new Exception("Selected domain is null");
                }
                if (DkimRecord == null)
                {
                    throw new Exception("DKIM record cannot be null");
                }
                // Ensure the selected domain is set in the DkimRecord
                DkimRecord.DomainName = SelectedDomain;
                // A ticked checkbox posts "on" and sets Enable to true; an unticked one posts
                // nothing, DkimEnable stays unset, and Enable becomes false.
                DkimRecord.Enable = (DkimEnable == "on") ? true : false;

                // Update the DKIM record in the database
                await _qualetroApiInterface.UpdateDkimRecordAsync(SelectedDomain, DkimRecord);

                // Return a JSON response with a success flag
                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                // Return a JSON response with an error message
                return new JsonResult(new { success = false, error = ex.Message });
            }
        }

        // Test the DomainKeys for the selected domain
        public IActionResult OnPostTestDomainKeys(string selectedDomain, string dkimSelector, string privateKey)
        {
            _logger.LogInformation("Testing match of domain keys for the domain {Domain} with selector {Selector}", selectedDomain, dkimSelector);
            try
            {
                // throw an exception if the domain is empty
                if (string.IsNullOrEmpty(selectedDomain))
                {
                    throw new Exception("Domain cannot be empty");
                }

                // Test the DomainKeys
                _qualetroApiInterface.TestDomainKeys(selectedDomain, dkimSelector, privateKey);

                // Here success means only that TestDomainKeys returned without throwing.
                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error testing DKIM for domain: {SelectedDomain}", selectedDomain);
                return new JsonResult(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Checks that a selector is a single DNS label: "s1-mail" passes, while "-s1", "s1-",
        /// "a.b" or a 64-character string fail.
        /// </summary>
        public static bool IsValidSubdomain(string selector)
        {
            if (string.IsNullOrWhiteSpace(selector))
            {
                return false;
            }

            // Enforce global label constraints: 1-63 characters, valid characters, no leading/trailing hyphens
            if (selector.Length < 1 || selector.Length > 63)
            {
                return false;
            }

            // Regex covers characters, hyphen placement, and sufficient length
            Regex regex = new(@"^[a-zA-Z0-9]([a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?$");
            // The pattern needs an alphanumeric first character and can then add up to 61 letters,
            // digits or hyphens plus an alphanumeric last character. That caps a match at 63
            // characters, and the optional group still lets a one-character selector like "a"
            // match.
            return regex.IsMatch(selector);
        }

        // Generate DKIM for the selected domain
        public IActionResult OnPostGenerateDkim(string Domain, string Selector, int keyLength)
        {
            _logger.LogInformation("Generating DKIM for domain: {Domain} with selector: {Selector}", Domain, Selector);
            try
            {
                if (string.IsNullOrEmpty(Domain))
                {
                    throw new Exception("Domain cannot be empty");
                }
                if (string.IsNullOrEmpty(Selector))
                {
                    throw new Exception("DKIM selector cannot be empty");
                }
                if (!IsValidSubdomain(Selector))
                {
                    throw new Exception("DKIM selector is not valid. It must be 1-63 characters long, start and end with an alphanumeric character, and can contain hyphens in between.");
                }

                // Generate DKIM keys
                DkimResult dkimResult = _qualetroApiInterface.GenerateDkimResult(Domain, Selector, keyLength);
                // This is the TXT value to publish, so a public key K yields "v=DKIM1; k=rsa;
                // p=K".
                string publicKey = $"v=DKIM1; k=rsa; p={dkimResult.PublicKey}";

                // Return a JSON response with the public key
                return new JsonResult(new { success = true, dkimResult, publicKey });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating DKIM for domain: {Domain}", Domain);
                return new JsonResult(new { success = false, error = ex.Message });
            }

        }

        // Retrieve the published DKIM record for the selected domain
        public async Task<IActionResult> OnGetDisplayDkimRecordAsync(string domain, string selector)
        {
            // The name logged is the DNS name looked up, so selector "s1" on domain "example.com"
            // gives "s1._domainkey.example.com".
            _logger.LogInformation("Retrieving DKIM record for : {Selector}._domainkey.{Domain}", selector, domain);
            try
            {

                // get dk record
                string dkimRecord = await _qualetroApiInterface.GetDnsDkimRecordAsync(domain, selector);

                return new JsonResult(new { success = true, dkimRecord });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving DKIM record for {Selector}._domainkey.{Domain}", selector, domain);
                return new JsonResult(new { success = false, error = ex.Message });
            }

        }
    }
}
