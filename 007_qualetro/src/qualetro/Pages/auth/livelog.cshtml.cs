using Microsoft.AspNetCore.Mvc.RazorPages;

namespace qualetro.Pages.auth
{
    public class LiveLogModel : PageModel
    {
        public void OnGet() { }
    }
}
