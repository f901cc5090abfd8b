/*
 * Produces a short, fixed help fragment for the live log screen, stating that it shows the server
 * log in real time for monitoring, troubleshooting and auditing. ExecuteAsync drops the layout and
 * emits the whole fragment in a single literal write, with no dependence on the model or request.
 */
#pragma warning disable 1591

namespace qualetro.Pages.auth.help
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/auth/help/LiveLogHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_help_LiveLogHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// No await occurs, so the method completes synchronously; warning 1998 is silenced around
        /// it for that reason.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            #nullable restore
#line (5,2)-(6,1) 1 ""
Layout = null;

#line default
#line hidden
#nullable disable
            // A single escaped string holds the complete div, with \r\n giving CRLF breaks and no
            // trailing newline after the closing tag.
            WriteLiteral("<div class=\"help-content\">\r\n    <h5 class=\"text-info\">Live Log</h5>\r\n    <h6 class=\"fw-bold\">What is the Live Log Page?</h6>\r\n    <p>\r\n        The Live Log page allows you to view the contents of server log in real-time directly from the web interface. This is useful for monitoring system activity, troubleshooting issues, and auditing events as they happen.\r\n    </p>\r\n</div>");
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_help_LiveLogHelp> Html { get; private set; }
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_LiveLogHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_LiveLogHelp>)PageContext?.ViewData;
        /// <summary>
        /// Model is typed as the page class itself and is read through ViewData, so it is available
        /// only once PageContext has been assigned.
        /// </summary>
        public Pages_auth_help_LiveLogHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
