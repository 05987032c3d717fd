/*
 * Registers HandleErrorAttribute globally, so unhandled MVC action exceptions go through its
 * error-view handling.
 */
using System.Web;
using System.Web.Mvc;

namespace epswebapp
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
