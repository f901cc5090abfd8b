/*
 * Produces a one-paragraph help fragment explaining that an account can carry several login names,
 * all of which open the same mailbox, illustrated with example aliases. ExecuteAsync clears the
 * layout and writes the paragraph in one literal call.
 */
#pragma warning disable 1591

namespace qualetro.Pages.auth.help
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/auth/help/MiniAcctAccountsHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_help_MiniAcctAccountsHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // A null layout limits output to this fragment. The pt-3 class on the wrapper adds top
            // padding, spacing the block from whatever it is placed under.
            Layout = null;
            // The verbatim string keeps the source file's line endings and closes the div with no
            // trailing newline.
            WriteLiteral(@"<div class=""help-content pt-3"">
    <p>
        Each account can have multiple login names (aliases). For example, an account named <strong>john</strong> can have login names such as <strong>john.doe</strong>,
        and <strong>j.doe</strong>. All these login names will access the same mailbox.
    </p>
</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Assigned from dependency injection by the Razor runtime at activation, through the
        /// private setter.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_help_MiniAcctAccountsHelp> Html { get; private set; }
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniAcctAccountsHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniAcctAccountsHelp>)PageContext?.ViewData;
        public Pages_auth_help_MiniAcctAccountsHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
