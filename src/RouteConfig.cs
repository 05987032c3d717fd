/*
 * Registers MVC routes, which are tried in the order they are added, so the first route that
 * matches wins.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace epswebapp
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Requests for .axd handler paths skip MVC routing and go straight to their handlers.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // The literal path "default" always opens Home/Dashboard.
            routes.MapRoute(
                        "HomeIndex",
                        "default",
                         new { controller = "Home", action = "Dashboard" }
                    );

            // Needs a literal .aspx after the controller, so Reports.aspx/ClientReport/5 gives
            // controller Reports, action ClientReport and id 5.
            routes.MapRoute(
                name: "Default",
                url: "{controller}.aspx/{action}/{id}",
                defaults: new { controller = "Reports", action = "ClientReport", id = UrlParameter.Optional }


            );
        }
    }
}
