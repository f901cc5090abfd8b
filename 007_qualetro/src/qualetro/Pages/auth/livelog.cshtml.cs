/*
 * Admin-only page model whose GET handler loads no data.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace qualetro.Pages.auth
{
    [Authorize(Roles = "Admin")]
    public class LiveLogModel : PageModel
    {
        public void OnGet() { }
    }
}
