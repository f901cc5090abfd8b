/*
 * Produces a one-paragraph help fragment stating that each domain name in a group maps to all
 * accounts in that group, so one account answers at every domain in it. A worked address example
 * illustrates this. ExecuteAsync drops the layout and writes the paragraph in one literal call.
 */
#pragma warning disable 1591

namespace qualetro.Pages.auth.help
{
    /// <summary>
    /// The Identifier path links this class to /Pages/auth/help/MiniAcctDomainsHelp.cshtml.
    /// CreateNewOnMetadataUpdate has hot reload produce a fresh type on change.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/auth/help/MiniAcctDomainsHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_help_MiniAcctDomainsHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            Layout = null;
            // Written unencoded as raw HTML. The strong tags mark the example names, and the
            // verbatim string's line breaks follow the source file's line endings.
            WriteLiteral(@"<div class=""help-content pt-3"">
    <p>
        Each domain name in the group is associated with all accounts in that group. For example, if the group includes <strong>example.com</strong> and <strong>example.org</strong>, and there is an account
        named <strong>alice</strong>, both <strong>alice@example.com</strong> and <strong>alice@example.org</strong> refer to the same mailbox.
    </p>
</div>");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_help_MiniAcctDomainsHelp> Html { get; private set; }
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniAcctDomainsHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniAcctDomainsHelp>)PageContext?.ViewData;
        /// <summary>
        /// Reads the model through ViewData, so it requires PageContext to be assigned first.
        /// </summary>
        public Pages_auth_help_MiniAcctDomainsHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
