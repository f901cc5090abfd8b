/*
 * Produces a help fragment about two-factor authentication with an authenticator app. It explains
 * that enabling it yields a secret key and QR code, that each login then needs a time-based code
 * besides the password, and that disabling asks for confirmation. ExecuteAsync disables the layout
 * and writes the text in two verbatim literal chunks that join into one help-content div.
 */
#pragma warning disable 1591

namespace qualetro.Pages.auth.help
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/auth/help/MiniLoginOptions2FAHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_help_MiniLoginOptions2FAHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Runs synchronously despite the async modifier, since no await appears; the order of the
        /// two writes is the order of the output.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            Layout = null;
            // The text refers to a checkbox above it, so it reads as intended only when placed
            // beneath that control. This chunk breaks off at "box above" and the next call starts
            // with the sentence's full stop, so the two must remain adjacent.
            WriteLiteral(@"<div class=""help-content pt-3"">
    <p>
        Two-Factor Authentication (2FA) adds an extra layer of security to your account by requiring a second form of verification during login.
        This typically involves using an <strong>authenticator app on your mobile device</strong> to generate time-based one-time passwords (TOTPs).
    </p>
    <p>
        To enable 2FA, check the box above. You will be provided with a secret key and a QR code to scan with your authenticator app
        (e.g., <i>Google Authenticator, Authy, Microsoft Authenticator</i>). Follow the instructions in your chosen app to add a new account
        using the provided secret key or by scanning the QR code.
    </p>
    <p>
        Once 2FA is enabled, you will need to enter a code from your authenticator app each time you log in, in addition to your
        regular password. This helps protect your account even if your password is compromised.
    </p>
    <p>
        If you decide to disable 2FA, uncheck the box above");
            // Finishes the disable paragraph, adds the closing reminder and ends the div with no
            // trailing newline.
            WriteLiteral(@". You will be prompted to confirm this action, as it will remove the
        additional security layer from your account.
    </p>
    <p>
        Please ensure you have access to your authenticator app before enabling 2FA, as you will need it for future logins.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_help_MiniLoginOptions2FAHelp> Html { get; private set; }
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniLoginOptions2FAHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_help_MiniLoginOptions2FAHelp>)PageContext?.ViewData;
        /// <summary>
        /// The model type is the page class itself; accessing it goes through ViewData and needs a
        /// set PageContext.
        /// </summary>
        public Pages_auth_help_MiniLoginOptions2FAHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
