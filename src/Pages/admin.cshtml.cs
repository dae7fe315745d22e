/*
 * Razor page model for the admin page; GET renders it with no data.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace MyFFJob.Pages
{
    public class adminModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
