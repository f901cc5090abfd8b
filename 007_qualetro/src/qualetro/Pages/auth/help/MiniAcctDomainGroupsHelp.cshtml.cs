/*
 * Produces a help fragment explaining domain groups: every account in a group is reachable through
 * each of the group's domains. The login form depends on the group, with bare usernames for the
 * _default group and full addresses elsewhere. ExecuteAsync disables the layout and writes both
 * paragraphs in one literal call.
 */
#pragma warning disable 1591

namespace qualetro.Pages.auth.help
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/auth/help/MiniAcctDomainGroupsHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_help_MiniAcctDomainGroupsHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // A null layout returns the bare fragment, and its pt-3 wrapper supplies top padding
            // where it is inserted.
            Layout = null;
            // The sample domains and the _default group name appear here only as literal text.
            // Nothing in this method looks them up, so the wording stays as written whatever the
            // login rules are.
            WriteLiteral(@"<div class=""help-content pt-3"">
    <p>
        A Domain Group is a shared space for multiple domains. All accounts in the group are accessible from any domain within that group. For example, if the group includes
        <strong>sample.com</strong> and <strong>sample.ca</strong>, and there is an account named <strong>peter</strong>, both <strong>peter@sample.com</strong> and <strong>peter@sample.ca</strong> refer to the same mailbox.
    </p>
    <p>
        Users in the <strong>_default</strong> domain group can authenticate using just their username. Users in other domain groups must use their full email address (e.g., <strong>peter@sample.com</strong>) to log in.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_help_MiniAcctDomainGroupsHelp> Html { get; private set; }
        /// <summary>
        /// Typed view data is obtained by casting PageContext.ViewData, giving null when no context
        /// is set. Model then depends on that value being non-null.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniAcctDomainGroupsHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniAcctDomainGroupsHelp>)PageContext?.ViewData;
        public Pages_auth_help_MiniAcctDomainGroupsHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
