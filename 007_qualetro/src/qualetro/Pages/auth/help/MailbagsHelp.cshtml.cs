/*
 * Produces a fixed help fragment for the mailbags screen. It describes a mailbag's domains,
 * destination server and port, accept-if-down option and valid-users restriction, plus the add,
 * edit and delete actions and practice tips. ExecuteAsync disables the layout and writes two
 * verbatim literal chunks whose concatenation yields one help-content div.
 */
#pragma warning disable 1591

namespace qualetro.Pages.auth.help
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/auth/help/MailbagsHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_help_MailbagsHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            #nullable restore
#line (5,2)-(6,1) 1 ""
// Setting Layout to null before any write means the output is only this fragment. The #line
// markers tie the statement to its .cshtml position for diagnostics.
Layout = null;

#line default
#line hidden
#nullable disable
            // Verbatim string with doubled quotes for attribute values. It stops inside a tag at
            // "<strong", and the next call supplies the closing ">" of that Add label, so the two
            // calls must stay adjacent.
            WriteLiteral(@"<div class=""help-content"">
    <h5 class=""text-info"">Mailbags</h5>
    <h6 class=""fw-bold"">What are Mailbags?</h6>
    <p>
        Mailbags are logical groupings of domains and delivery settings used to route and manage email delivery within your system.
        Each Mailbag can specify one or more domains, a destination server, port, and user restrictions.
    </p>
    <h6>Features</h6>
    <ul>
        <li><strong>Domains:</strong> Comma-separated list of domains managed by this Mailbag.</li>
        <li><strong>Destination Server:</strong> The server to which emails for these domains are delivered.</li>
        <li><strong>Destination Port:</strong> The port used for delivery.</li>
        <li><strong>Accept If Down:</strong> Optionally accept mail only when the destination server is down.</li>
        <li><strong>Valid Users:</strong> Restrict delivery to specific users (leave blank to allow any user).</li>
    </ul>
    <h6>Managing Mailbags</h6>
    <ul>
        <li><strong>Add:</strong");
            // Completes the Add item, lists the remaining management actions and tips, and closes
            // the div followed by a trailing newline.
            WriteLiteral(@"> Use the <i class=""bi bi-plus""></i> button to create a new Mailbag.</li>
        <li><strong>Edit:</strong> Select a Mailbag ID to view and update its settings.</li>
        <li><strong>Delete:</strong> Use the <i class=""bi bi-trash""></i> button to remove a Mailbag.</li>
    </ul>
    <h6>Best Practices</h6>
    <ul>
        <li>Group domains with similar delivery requirements together.</li>
        <li>Use user restrictions for sensitive domains.</li>
        <li>Regularly review Mailbag settings to ensure correct routing.</li>
    </ul>
</div>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject properties are set from dependency injection when the page is activated and
        /// stay null before that.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_help_MailbagsHelp> Html { get; private set; }
        /// <summary>
        /// When PageContext is null, the null-conditional short-circuits, so the cast receives null
        /// and returns null rather than throwing.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MailbagsHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MailbagsHelp>)PageContext?.ViewData;
        public Pages_auth_help_MailbagsHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
