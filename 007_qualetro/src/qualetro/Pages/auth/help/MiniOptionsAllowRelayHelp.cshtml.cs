/*
 * Produces a short help fragment for the allow-relay option. It states that when the option is
 * enabled, authenticated users may send mail to external addresses, and when disabled, delivery is
 * limited to local accounts. ExecuteAsync disables the layout and writes both paragraphs in one
 * literal call.
 */
#pragma warning disable 1591

namespace qualetro.Pages.auth.help
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/auth/help/MiniOptionsAllowRelayHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_help_MiniOptionsAllowRelayHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // A null layout means only this fragment is rendered, without a shared page shell
            // around it.
            Layout = null;
            // The verbatim string ends with a newline after the closing div, so the emitted
            // fragment carries one trailing line break.
            WriteLiteral(@"<div class=""help-content pt-3"">
    <p>
        If enabled, the server will allow authenticated users to send (relay) email to external addresses. If disabled, mail delivery is restricted to local accounts hosted on this server only.
    </p>
    <p>
        <strong>Note:</strong> Relaying is required for users who need to send email outside your domain.
    </p>
</div>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected by the Razor runtime at activation; the private setter blocks assignment from
        /// outside the class.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_help_MiniOptionsAllowRelayHelp> Html { get; private set; }
        /// <summary>
        /// Casting the context's view data yields null when PageContext is absent, and Model reads
        /// through that result.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniOptionsAllowRelayHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniOptionsAllowRelayHelp>)PageContext?.ViewData;
        public Pages_auth_help_MiniOptionsAllowRelayHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
