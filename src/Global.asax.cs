/*
 * Starts the web application by registering the Web API routes and the global filters, and then
 * the default MVC route.
 */
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace FrameworkManager
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            // A request with no path goes to the Index action of the Index controller, and the id
            // segment may be left out.
            RouteTable.Routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Index", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
