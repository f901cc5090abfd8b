/*
 * Produces a fixed help fragment for the IP filter screen, explaining trusted and banned lists of
 * addresses, CIDR ranges and domain names, the add and delete buttons, and usage tips.
 * ExecuteAsync sets Layout to null and writes the markup in two literal chunks whose concatenation
 * forms one help-content div. Nothing in it depends on request data.
 */
#pragma warning disable 1591

namespace qualetro.Pages.auth.help
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/auth/help/IpFiltersHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_help_IpFiltersHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            #nullable restore
#line (5,2)-(6,1) 1 ""
// A null layout keeps the shared page shell out, so the response is just the fragment below.
// Without this line, a default layout, if one is configured, would wrap it.
Layout = null;

#line default
#line hidden
#nullable disable
            // The first chunk is an escaped string with explicit \r\n breaks. It stops mid-word at
            // "addre", which the next call completes as "address", so joining or reordering chunks
            // must keep that seam intact.
            WriteLiteral("<div class=\"help-content\">\r\n    <h5 class=\"text-info\">IP Filters</h5>\r\n    <h6 class=\"fw-bold\">What are IP Filters?</h6>\r\n    <p>\r\n        IP Filters allow you to manage access to your system by specifying trusted and banned IP addresses, CIDR ranges, or domain names. Trusted addresses are allowed access, while banned addresses are blocked.\r\n    </p>\r\n    <h6 class=\"fw-bold\">How to Use This Page</h6>\r\n    <ul>\r\n        <li>\r\n            <b>Trusted Addresses:</b> View and manage IPs, CIDR ranges, or domains that are explicitly allowed.\r\n        </li>\r\n        <li>\r\n            <b>Banned Addresses:</b> View and manage IPs, CIDR ranges, or domains that are blocked from accessing the system.\r\n        </li>\r\n        <li>\r\n            <b>Add Entry:</b> Click the <i class=\"bi bi-plus\"></i> button to add a new trusted or banned address. You can enter an IP address, CIDR notation, or domain name.\r\n        </li>\r\n        <li>\r\n            <b>Delete Entry:</b> Use the <i class=\"bi bi-dash\"></i> button to remove an addre");
            // This chunk is a verbatim string, so its doubled quotes become single quotes. Its
            // line breaks are whatever line endings the source file has, unlike the explicit CRLF
            // of the previous chunk. It ends with a trailing newline after the closing div.
            WriteLiteral(@"ss from the list.
        </li>
    </ul>
    <h6 class=""fw-bold"">Tips</h6>
    <ul>
        <li>
            Use CIDR notation to block or trust entire IP ranges efficiently.
        </li>
        <li>
            Domain names can be used to match dynamic IPs associated with a host.
        </li>
        <li>
            Changes take effect immediately after adding or deleting entries.
        </li>
        <li>
            Always review your filters to avoid accidentally blocking legitimate users.
        </li>
    </ul>
    <div class=""alert alert-info mt-3"">
        For more information, contact your system administrator or refer to the documentation.
    </div>
</div>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Assigned by the Razor runtime from dependency injection during page activation, through
        /// the private setter.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_help_IpFiltersHelp> Html { get; private set; }
        /// <summary>
        /// Typed view data comes from the page context through a cast that assumes the dictionary
        /// was built for this page type. Model reads from it without its own null guard.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_IpFiltersHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_IpFiltersHelp>)PageContext?.ViewData;
        public Pages_auth_help_IpFiltersHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
