/*
 * Produces a fixed help fragment for the server overview screen. It covers server information
 * counts, SMTP, IMAP and POP connection statistics, per-service spam statistics, and the update
 * and reset buttons. ExecuteAsync clears the layout and then writes four raw HTML chunks in
 * sequence, which together form one help-content div. It reads no model, view data or request
 * values, so every request receives identical output.
 */
#pragma warning disable 1591

namespace qualetro.Pages.auth.help
{
    /// <summary>
    /// The Identifier metadata ties the class to the /Pages/auth/help/IndexHelp.cshtml path that
    /// the Razor runtime uses to find it. CreateNewOnMetadataUpdate makes hot reload build a
    /// replacement type instead of editing this one.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/auth/help/IndexHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_help_IndexHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Declared async with no await, which is why warning 1998 is suppressed. The body finishes
        /// synchronously and returns an already completed task.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            #nullable restore
#line (5,2)-(6,1) 1 ""
// With a null layout the response carries only this fragment and no shared page shell. The
// Bootstrap and Bootstrap Icons classes below therefore style it only where the receiving document
// already loads them. The #line directives map this statement back to the .cshtml markup for error
// reporting.
Layout = null;

#line default
#line hidden
#nullable disable
            // WriteLiteral writes the text without HTML encoding, so the tags arrive as markup.
            // The four chunks split at arbitrary points, here between "for " and "SMTP", so edits
            // must keep them contiguous and in order.
            WriteLiteral("<div class=\"help-content\">\r\n    <h5 class=\"text-info\">Server Overview Page</h5>\r\n    <p>\r\n        This page provides a summary of your mail server\'s current status, connection activity, and spam filtering performance. Use this guide to understand each section and available actions.\r\n    </p>\r\n    <ul>\r\n        <li>\r\n            <strong>Server Information:</strong>\r\n            <ul>\r\n                <li><b>Server Version</b>: Displays the current software version and build date.</li>\r\n                <li><b>Started</b>: Shows the last time the server was started.</li>\r\n                <li><b>Uptime</b>: Indicates how long the server has been running since the last start.</li>\r\n                <li><b>Domain Groups, Domains, Accounts, Logins</b>: Provides counts for each category managed by the server.</li>\r\n            </ul>\r\n        </li>\r\n        <li>\r\n            <strong>Connection Statistics:</strong>\r\n            <ul>\r\n                <li>Shows the number of connection requests and allowed connections for ");
            WriteLiteral("SMTP, IMAP, and POP services.</li>\r\n                <li><b>Update</b> <span class=\"text-primary\"><i class=\"bi bi-arrow-repeat\"></i></span>: Refreshes the connection statistics to show the latest data.</li>\r\n                <li><b>Reset</b> <span class=\"text-danger\"><i class=\"bi bi-arrow-clockwise\"></i></span>: Resets all connection statistics to zero. Use with caution.</li>\r\n                <li>The \"Last reset\" date indicates when the statistics were last cleared.</li>\r\n            </ul>\r\n        </li>\r\n        <li>\r\n            <strong>Spam Statistics:</strong>\r\n            <ul>\r\n                <li>Displays spam filtering results for each configured service (e.g., SpamAssassin, OpenAI, AbuseIPDb, AutoLockout).</li>\r\n                <li>For each service, you can see the number of processed, passed, failed, and error messages since the last reset.</li>\r\n                <li><b>Update</b> <span class=\"text-primary\"><i class=\"bi bi-arrow-repeat\"></i></span>: Refreshes statistics for the selected service.</li>\r\n ");
            // This chunk ends inside an attribute name that the next call completes: "<p cl"
            // followed by "ass=" yields the class attribute of the tip paragraph.
            WriteLiteral("               <li><b>Reset</b> <span class=\"text-danger\"><i class=\"bi bi-arrow-clockwise\"></i></span>: Resets statistics for the selected service only.</li>\r\n                <li>Click the service name to view or configure its specific settings.</li>\r\n            </ul>\r\n        </li>\r\n        <li>\r\n            <strong>Actions and Buttons:</strong>\r\n            <ul>\r\n                <li>Use the <span class=\"text-primary\"><i class=\"bi bi-arrow-repeat\"></i></span> button to update statistics and view the latest data.</li>\r\n                <li>Use the <span class=\"text-danger\"><i class=\"bi bi-arrow-clockwise\"></i></span> button to reset statistics. Confirmation dialogs help prevent accidental resets.</li>\r\n            </ul>\r\n        </li>\r\n        <li>\r\n            <strong>Navigation:</strong>\r\n            <ul>\r\n                <li>Click on service names in the Spam Statistics table to navigate to their configuration pages for more details and settings.</li>\r\n            </ul>\r\n        </li>\r\n    </ul>\r\n    <p cl");
            WriteLiteral("ass=\"mt-3\">\r\n        <b>Tip:</b> Regularly review connection and spam statistics to monitor server health and detect unusual activity. Use the reset functions to start new monitoring periods as needed.\r\n    </p>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected properties have private setters and are assigned by the Razor runtime from
        /// dependency injection when the page is activated. Until then each holds null.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_help_IndexHelp> Html { get; private set; }
        /// <summary>
        /// Casts the context's view data to the typed dictionary. The null-conditional gives null
        /// when PageContext is unset, and Model, typed as this page class, then throws on access.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_IndexHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_IndexHelp>)PageContext?.ViewData;
        public Pages_auth_help_IndexHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
