/*
 * Renders one domain group as an HTML card: a header with the group id and a delete button, a left
 * column listing the group's domains, and a right column listing its accounts. Each row gets edit
 * or delete buttons. Their inline onclick handlers call page-level JavaScript functions, passing
 * the group id and row values as single-quoted string arguments. Every value placed inside those
 * handlers goes through EncodeJs first, so the quotes around each argument stay balanced.
 * GenerateLogins and IsCatchAllAccount shape the text shown for each account row.
 */
using System;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using qualetro.data;
using Microsoft.AspNetCore.Mvc.Razor;

namespace qualetro.Pages.auth
{
    /// <summary>
    /// Partial view over a dynamic model, so member access such as Model.Domains, Model.Accounts
    /// and Model.catchAllAccountName is bound at run time, and a missing member fails only when the
    /// page renders.
    /// </summary>
    internal sealed class Pages_auth__DomainGroupViewPartial : RazorPage<dynamic>
    {
        /// <summary>
        /// Writes the card top to bottom in one pass. The domain and account sections each take one
        /// of two branches, a table or an empty-state message. Every branch must close the wrappers
        /// it opened, because the final literal only closes the shared outer containers.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Starts the outer card and its fixed-height header row, which holds the group label
            // and the group delete button.
            WriteLiteral("\r\n<div class=\"mb-3 border border-dark\">\r\n    <div class=\"d-flex justify-content-between align-items-center border border-bottom\" style=\"height: 4rem\">\r\n        <span class=\"text-start ms-2\">Domain Group <span class=\"fw-bolder\">");
            // Write HTML-encodes the id for the page body, unlike the onclick values below, which
            // are JavaScript-encoded by EncodeJs.
            Write(Model.DomainGroupId);
            WriteLiteral("</span></span>\r\n        <button type=\"button\"\r\n                class=\"btn btn-danger btn-sm rounded-circle d-flex align-items-center justify-content-center me-4\"\r\n                style=\"width:2rem; height:2rem; padding:0;\"\r\n                title=\"Delete Domain Group\"");
            // The group delete handler is assembled from three pieces: the literal call prefix,
            // the encoded group id and the closing quote and parenthesis. For id "g1" it yields
            // deleteDomainGroup('g1').
            BeginWriteAttribute("onclick", "\r\n                onclick=\"", 798, "\"", 866, 3);
            WriteAttributeValue("", 825, "deleteDomainGroup('", 825, 19, true);
            // The value written here is not marked literal, so the attribute writer also
            // HTML-encodes it after EncodeJs has escaped it for a JavaScript string.
            WriteAttributeValue("", 844, EncodeJs(Model.DomainGroupId), 844, 20, false);
            WriteAttributeValue("", 864, "')", 864, 2, true);
            EndWriteAttribute();
            // Closes the header and opens the body row. The domains column is col-md-4 and starts
            // with its title and a help button.
            WriteLiteral(">\r\n            <i class=\"bi bi-dash\" style=\"font-size:1rem;\"></i>\r\n        </button>\r\n    </div>\r\n    <div class=\"border border-dark\">\r\n        <div class=\"row\">\r\n            <div class=\"col-md-4 border-end text-start\">\r\n                <div class=\"text-primary fw-bold text-start ms-2\">\r\n                    Domains\r\n                    <button type=\"button\"\r\n                            class=\"btn btn-link p-0 ms-2\"\r\n                            onclick=\"showMiniHelpModal('MiniAcctDomainsHelp')\"\r\n                            aria-label=\"Domains Help\">\r\n                        <i class=\"bi bi-question-circle\"></i>\r\n                    </button>\r\n                </div>\r\n");

            // A null list and an empty list both lead to the "No domains" message. Only a list
            // with at least one entry produces the table.
            if (Model.Domains != null && Model.Domains.Count > 0)
            {
                WriteLiteral("                    <div>\r\n                        <table class=\"table table-sm table-borderless text-start ms-2\">\r\n                            <tbody>\r\n");
                // One table row per domain, showing the domain text and a delete button scoped to
                // this group.
                foreach (var domain in Model.Domains)
                {
                    WriteLiteral("                                    <tr class=\"border-bottom\">\r\n                                        <td class=\"text-primary text-start align-middle\">");
                    Write(domain);
                    WriteLiteral("</td>\r\n                                        <td class=\"text-end align-middle me-2\">\r\n                                            <button type=\"button\"\r\n                                                    class=\"btn btn-danger btn-sm rounded-circle align-items-center justify-content-center me-2\"\r\n                                                    style=\"width:2rem; height:2rem; padding:0;\"\r\n                                                    title=\"Delete Domain\"");
                    // The handler takes two arguments, the group id and the domain. For group "g1"
                    // and domain "d1" it becomes deleteDomain('g1','d1').
                    BeginWriteAttribute("onclick", "\r\n                                                    onclick=\"", 2522, "\"", 2631, 5);
                    WriteAttributeValue("", 2585, "deleteDomain('", 2585, 14, true);
                    WriteAttributeValue("", 2599, EncodeJs(Model.DomainGroupId), 2599, 20, false);
                    WriteAttributeValue("", 2619, "','", 2619, 3, true);
                    WriteAttributeValue("", 2622, EncodeJs(domain), 2622, 7, false);
                    WriteAttributeValue("", 2629, "')", 2629, 2, true);
                    EndWriteAttribute();
                    WriteLiteral(">\r\n                                                <i class=\"bi bi-dash\" style=\"font-size:1rem;\"></i>\r\n                                            </button>\r\n                                        </td>\r\n                                    </tr>\r\n");
                }
                // The add-domain button follows the table inside the same wrapper div, with bottom
                // margin. The empty branch places it under the message with top margin instead.
                WriteLiteral("                            </tbody>\r\n                        </table>\r\n                        <button type=\"button\"\r\n                                class=\"btn btn-primary btn-sm rounded-circle d-flex align-items-center justify-content-center mb-4 ms-2\"\r\n                                style=\"width:2rem; height:2rem; padding:0;\"\r\n                                title=\"Add Domain\"");
                BeginWriteAttribute("onclick", "\r\n                                onclick=\"", 3299, "\"", 3384, 3);
                WriteAttributeValue("", 3342, "showAddDomainModal('", 3342, 20, true);
                WriteAttributeValue("", 3362, EncodeJs(Model.DomainGroupId), 3362, 20, false);
                WriteAttributeValue("", 3382, "')", 3382, 2, true);
                EndWriteAttribute();
                WriteLiteral(">\r\n                            <i class=\"bi bi-plus\" style=\"font-size:1rem;\"></i>\r\n                        </button>\r\n                    </div>\r\n");
            }
            else
            {
                // Empty-state markup for domains. It still offers the add button, so a group with
                // no domains can get its first one.
                WriteLiteral("                    <div class=\"text-muted text-start\">No domains</div>\r\n                    <div class=\"text-start\">\r\n                        <button type=\"button\"\r\n                                class=\"btn btn-primary btn-sm rounded-circle d-flex align-items-center justify-content-center mt-4\"\r\n                                style=\"width:2rem; height:2rem; padding:0;\"\r\n                                title=\"Add Domain\"");
                BeginWriteAttribute("onclick", "\r\n                                onclick=\"", 4017, "\"", 4102, 3);
                WriteAttributeValue("", 4060, "showAddDomainModal('", 4060, 20, true);
                WriteAttributeValue("", 4080, EncodeJs(Model.DomainGroupId), 4080, 20, false);
                WriteAttributeValue("", 4100, "')", 4100, 2, true);
                EndWriteAttribute();
                WriteLiteral(">\r\n                            <i class=\"bi bi-plus\" style=\"font-size:1rem;\"></i>\r\n                        </button>\r\n                    </div>\r\n");
            }

            // Closes the domains column and opens the wider accounts column (col-md-8), which has
            // its own help button.
            WriteLiteral("            </div>\r\n            <div class=\"col-md-8 text-start\">\r\n                <div class=\"text-primary fw-bold text-start\">\r\n                    Accounts\r\n                    <button type=\"button\"\r\n                            class=\"btn btn-link p-0 ms-2\"\r\n                            onclick=\"showMiniHelpModal('MiniAcctAccountsHelp')\"\r\n                            aria-label=\"Accounts Help\">\r\n                        <i class=\"bi bi-question-circle\"></i>\r\n                    </button>\r\n                </div>\r\n");

            // Same null-or-empty rule as for domains: an account table only when at least one
            // account exists.
            if (Model.Accounts != null && Model.Accounts.Count > 0)
            {
                WriteLiteral("                    <div>\r\n                        <table class=\"table table-sm table-borderless text-start\">\r\n                            <tbody>\r\n");
                foreach (var account in Model.Accounts)
                {
                    WriteLiteral("                                    <tr class=\"border-bottom\">\r\n                                        <td class=\"text-primary text-start\">");
                    // Shows all of the account's logins joined with a comma and a space. The
                    // "(Catch-All)" tag follows when any login matches the model's catch-all name.
                    Write(GenerateLogins(account));
                    WriteLiteral(" ");
                    // account comes from a dynamic sequence, so this call is resolved at run time
                    // and needs the element to be an Account.
                    if (IsCatchAllAccount(account))
                    {
                        WriteLiteral("                                                <span class=\"text-muted\">(Catch-All)</span>\r\n");
                    }
                    WriteLiteral("                                    </td>\r\n                                    <td class=\"text-start d-flex gap-2 align-items-center\">\r\n                                        <button type=\"button\"\r\n                                                class=\"btn btn-primary btn-sm rounded-circle d-flex align-items-center justify-content-center\"\r\n                                                style=\"width:2rem; height:2rem; padding:0;\"\r\n                                                title=\"Edit Account\"");
                    // The edit handler receives eight quoted arguments in a fixed order: group id,
                    // account id, logins, first name, last name, keep-copies, forward-to and
                    // admin. The JavaScript showEditAccountModal must read them in this same
                    // order.
                    BeginWriteAttribute("onclick", "\r\n                                                onclick=\"", 6169, "\"", 6430, 24);
                    WriteAttributeValue("", 6228, "showEditAccountModal('", 6228, 22, true);
                    WriteAttributeValue("", 6250, EncodeJs(Model.DomainGroupId), 6250, 20, false);
                    WriteAttributeValue("", 6270, "',", 6270, 2, true);
                    WriteAttributeValue(" ", 6272, "'", 6273, 2, true);
                    WriteAttributeValue("", 6274, EncodeJs(account.Id), 6274, 11, false);
                    WriteAttributeValue("", 6285, "',", 6285, 2, true);
                    WriteAttributeValue(" ", 6287, "'", 6288, 2, true);
                    // The logins are joined with a bare comma here, unlike the ", " used for
                    // display. For logins a and b, the handler gets 'a,b' while the row shows "a,
                    // b".
                    WriteAttributeValue("", 6289, EncodeJs(string.Join(",", account.Logins)), 6289, 33, false);
                    WriteAttributeValue("", 6322, "',", 6322, 2, true);
                    WriteAttributeValue(" ", 6324, "'", 6325, 2, true);
                    WriteAttributeValue("", 6326, EncodeJs(account.FirstName), 6326, 18, false);
                    WriteAttributeValue("", 6344, "',", 6344, 2, true);
                    WriteAttributeValue(" ", 6346, "'", 6347, 2, true);
                    WriteAttributeValue("", 6348, EncodeJs(account.LastName), 6348, 17, false);
                    WriteAttributeValue("", 6365, "',", 6365, 2, true);
                    WriteAttributeValue(" ", 6367, "'", 6368, 2, true);
                    // Non-string values are turned into text by Convert.ToString before escaping.
                    // A bool, for example, arrives in the handler as the string 'True' or 'False',
                    // not as a JavaScript boolean.
                    WriteAttributeValue("", 6369, EncodeJs(account.KeepCopies), 6369, 19, false);
                    WriteAttributeValue("", 6388, "',", 6388, 2, true);
                    WriteAttributeValue(" ", 6390, "'", 6391, 2, true);
                    WriteAttributeValue("", 6392, EncodeJs(account.ForwardTo), 6392, 18, false);
                    WriteAttributeValue("", 6410, "',", 6410, 2, true);
                    WriteAttributeValue(" ", 6412, "'", 6413, 2, true);
                    WriteAttributeValue("", 6414, EncodeJs(account.Admin), 6414, 14, false);
                    WriteAttributeValue("", 6428, "')", 6428, 2, true);
                    EndWriteAttribute();
                    WriteLiteral(">\r\n                                            <i class=\"bi bi-pencil\" style=\"font-size:1rem;\"></i>\r\n                                        </button>\r\n                                        <button type=\"button\"\r\n                                                class=\"btn btn-danger btn-sm rounded-circle d-flex align-items-center justify-content-center\"\r\n                                                style=\"width:2rem; height:2rem; padding:0;\"\r\n                                                title=\"Delete Account\"");
                    // Account deletion is keyed by the group id and the account id only. For group
                    // "g1" and account "7" it becomes deleteAccount('g1','7').
                    BeginWriteAttribute("onclick", "\r\n                                                onclick=\"", 6952, "\"", 7062, 5);
                    WriteAttributeValue("", 7011, "deleteAccount('", 7011, 15, true);
                    WriteAttributeValue("", 7026, EncodeJs(Model.DomainGroupId), 7026, 20, false);
                    WriteAttributeValue("", 7046, "','", 7046, 3, true);
                    WriteAttributeValue("", 7049, EncodeJs(account.Id), 7049, 11, false);
                    WriteAttributeValue("", 7060, "')", 7060, 2, true);
                    EndWriteAttribute();
                    WriteLiteral(">\r\n                                            <i class=\"bi bi-dash\" style=\"font-size:1rem;\"></i>\r\n                                        </button>\r\n                                    </td>\r\n                                </tr>\r\n");
                }
                WriteLiteral("                        </tbody>\r\n                    </table>\r\n                    <button type=\"button\"\r\n                            class=\"btn btn-primary btn-sm rounded-circle d-flex align-items-center justify-content-center mb-4\"\r\n                            style=\"width:2rem; height:2rem; padding:0;\"\r\n                            title=\"Add Account\"");
                BeginWriteAttribute("onclick", "\r\n                            onclick=\"", 7682, "\"", 7764, 3);
                WriteAttributeValue("", 7721, "showAddAccountModal('", 7721, 21, true);
                WriteAttributeValue("", 7742, EncodeJs(Model.DomainGroupId), 7742, 20, false);
                WriteAttributeValue("", 7762, "')", 7762, 2, true);
                EndWriteAttribute();
                WriteLiteral(">\r\n                        <i class=\"bi bi-plus\" style=\"font-size:1rem;\"></i>\r\n                    </button>\r\n                </div>\r\n");
            }
            else
            {
                // Empty-state markup for accounts. It keeps the add button so the first account
                // can be created.
                WriteLiteral("                <div class=\"text-muted text-start\">No accounts</div>\r\n                <div class=\"text-start\">\r\n                    <button type=\"button\"\r\n                            class=\"btn btn-primary btn-sm rounded-circle d-flex align-items-center justify-content-center mt-4\"\r\n                            style=\"width:2rem; height:2rem; padding:0;\"\r\n                            title=\"Add Account\"");
                BeginWriteAttribute("onclick", "\r\n                            onclick=\"", 8355, "\"", 8437, 3);
                WriteAttributeValue("", 8394, "showAddAccountModal('", 8394, 21, true);
                WriteAttributeValue("", 8415, EncodeJs(Model.DomainGroupId), 8415, 20, false);
                WriteAttributeValue("", 8435, "')", 8435, 2, true);
                EndWriteAttribute();
                WriteLiteral(">\r\n                        <i class=\"bi bi-plus\" style=\"font-size:1rem;\"></i>\r\n                    </button>\r\n                </div>\r\n");
            }

            // These four closers end, in order, the accounts column, the row, the body container
            // and the outer card opened at the top.
            WriteLiteral("        </div>\r\n</div>\r\n</div>\r\n</div>\r\n\r\n");
        }

        /// <summary>
        /// Display text for an account's logins. A single login is returned unchanged, and an empty
        /// login list gives an empty string.
        /// </summary>
        public string GenerateLogins(Account account)
        {
            return string.Join(", ", account.Logins);
        }

        /// <summary>
        /// Flags the account when its login list contains a value equal to
        /// Model.catchAllAccountName. The comparison uses the collection's own Contains, so only an
        /// equal entry counts, not a partial match.
        /// </summary>
        public bool IsCatchAllAccount(Account account)
        {
            return account.Logins.Contains(Model.catchAllAccountName);
        }

        /// <summary>
        /// Turns any value into text that can sit inside a single-quoted JavaScript string in an
        /// onclick attribute.
        /// </summary>
        private static string EncodeJs(object value)
        {
            // Convert.ToString yields an empty string for a null value, and the ?? covers a
            // ToString that returns null. Either way the handler receives '' rather than failing.
            // The current culture decides how numbers and dates are written before
            // JavaScriptEncoder.Default escapes quotes and other sensitive characters.
            return JavaScriptEncoder.Default.Encode(Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty);
        }
    }
}
