using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;

namespace epswebapp.Filters
{
    /// <summary>
    /// Writes each call of a controller's actions to the text log. It works on MVC controllers and,
    /// as a Web API action filter, on API controllers and their actions.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class EPSTextLogAttribute : System.Web.Mvc.ActionFilterAttribute, System.Web.Http.Filters.IActionFilter
    {
        public override void OnActionExecuting(System.Web.Mvc.ActionExecutingContext filterContext)
        {
            Log.Info("Action: " + filterContext.ActionDescriptor.ControllerDescriptor.ControllerName + "/" + filterContext.ActionDescriptor.ActionName);
        }

        public Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            Log.Info("Api: " + actionContext.ControllerContext.ControllerDescriptor.ControllerName + "/" + actionContext.ActionDescriptor.ActionName);
            return continuation();
        }
    }
}
