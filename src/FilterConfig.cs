/*
 * Registers MVC's HandleErrorAttribute as a global filter, so every controller action gets it.
 */
using System.Web;
using System.Web.Mvc;

namespace FrameworkManager
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
