using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

using qualetro.data;

namespace qualetro.Pages.auth;
[Authorize(Roles ="Administrator")]
[ValidateAntiForgeryToken]

public class AutoLockoutModel : AdminModel {
    public AutoLockoutModel(AuthDbContext context, QualetroMailConfigProvider qualetroMailConfigProvider) :
            base(context: context, qualetroMailConfigProvider: qualetroMailConfigProvider) { }

    public IActionResult OnPost() {
        return Page();
    }
}
