/*
 * Web API endpoint that passes a PM server id from the request body to the database helper, which
 * updates that server's patch download status. A failure is logged and rethrown, so the caller
 * gets an error response instead of success.
 */
using epswebapp.DBHelpers;
using epswebapp.Filters;
using System;
using System.Web.Http;

namespace epswebapp.Controllers
{
    public class ChangePatchDownloadStatusApiController : ApiController
    {
        public void Post([FromBody] string pmServerId)
        {
            try
            {
                Log.Debug("ChangePatchDownloadStatusApiController: pmServerId=" + pmServerId);

                ApiDbHelper.UpdatePatchDownloadStatus(pmServerId);

                Log.Info("ChangePatchDownloadStatusApiController -> (API: ChangePatchDownloadStatusApiController): Download status updated successfully.");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
        }

        public string Get()
        {
            return "Hello Alex";
        }
    }
}
