/*
 * Sets up Web API routing and lets the JSON formatter answer requests that accept text/html.
 */
using System.Web.Http;

namespace epswebapp
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // API URLs need a literal .aspx after the controller, as in api/Reports.aspx/3, and
            // the id is optional.
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}.aspx/{id}", new { id = RouteParameter.Optional });
            // With text/html among the JSON formatter's media types, a browser's Accept header
            // selects JSON instead of XML.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new System.Net.Http.Headers.MediaTypeHeaderValue("text/html"));
        }
    }
}
