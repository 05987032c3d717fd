/*
 * Web API endpoint that hands a posted policy object to the database helper to update the client
 * policy. Any exception is logged and rethrown to the caller.
 */
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.Util;
using System;
using System.Web.Http;

namespace epswebapp.Controllers
{
    [EPSTextLog]
    public class PolicyApiController : ApiController
    {
        public void Post([FromBody] epswebapp.Models.Policy policy)
        {
            try
            {
                ApiDbHelper.UpdateClientPolicy(policy);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
        }
    }
}
