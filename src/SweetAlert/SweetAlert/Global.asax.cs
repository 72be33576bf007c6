/*
 * Registers the global MVC filters, then maps one default route, so a request to the bare site
 * root reaches the Home controller's Index action with no id.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace ver3
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteTable.Routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
