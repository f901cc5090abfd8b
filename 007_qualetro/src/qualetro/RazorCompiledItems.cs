// The generated help pages and _DomainGroupViewPartial are compiler output without the assembly-level
// RazorCompiledItemAttribute that makes ASP.NET Core serve them: one line per generated class.
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.help.Pages_auth_help_IndexHelp), "mvc.1.0.razor-page", "/Pages/auth/help/IndexHelp.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.help.Pages_auth_help_IpFiltersHelp), "mvc.1.0.razor-page", "/Pages/auth/help/IpFiltersHelp.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.help.Pages_auth_help_LiveLogHelp), "mvc.1.0.razor-page", "/Pages/auth/help/LiveLogHelp.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.help.Pages_auth_help_MailbagsHelp), "mvc.1.0.razor-page", "/Pages/auth/help/MailbagsHelp.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.help.Pages_auth_help_MiniAcctAccountsHelp), "mvc.1.0.razor-page", "/Pages/auth/help/MiniAcctAccountsHelp.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.help.Pages_auth_help_MiniAcctDomainGroupsHelp), "mvc.1.0.razor-page", "/Pages/auth/help/MiniAcctDomainGroupsHelp.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.help.Pages_auth_help_MiniAcctDomainsHelp), "mvc.1.0.razor-page", "/Pages/auth/help/MiniAcctDomainsHelp.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.help.Pages_auth_help_MiniLoginOptions2FAHelp), "mvc.1.0.razor-page", "/Pages/auth/help/MiniLoginOptions2FAHelp.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.help.Pages_auth_help_MiniOptionsAllowRelayHelp), "mvc.1.0.razor-page", "/Pages/auth/help/MiniOptionsAllowRelayHelp.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.Pages_auth__DomainGroupViewPartial), "mvc.1.0.view", "/Pages/auth/_DomainGroupViewPartial.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(qualetro.Pages.auth.Pages_auth_AutoLockoutDb), "mvc.1.0.razor-page", "/Pages/auth/AutoLockoutDb.cshtml")]
