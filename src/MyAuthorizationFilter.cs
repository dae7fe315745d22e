using Hangfire.Dashboard;

namespace MyFFJob
{
    public class MyAuthorizationFilter : IDashboardAuthorizationFilter
    {
        /// <summary>
        /// Returns true for every context, so any request can open the dashboard.
        /// </summary>
        public bool Authorize(DashboardContext context)
        {
            // In case you need to protect it.
            return true;
        }
    }
}
